/*
 * Drives one alarm lamp module with three lamp channels and a buzzer, using a 13-byte frame
 * protocol sent through SendData. Every outgoing frame is 0x88, the big-endian address, a command
 * byte at offset 5, the device model at offset 6 and six payload bytes. ReadDeviceState sends a
 * state request and counts polls that get no answer. CommandParsing handles each reply: it resets
 * that count, copies the reported channel states into the Current properties and resends the Task
 * targets through WriteDeviceDisplayState while they differ. SetDeviceDisplay sets those targets,
 * so a requested lamp change is resent on each state reply until the module reports it.
 */
using System;
using System.Threading.Tasks;

namespace NORROTIA.T38TagLibrary
{
    /// <summary>
    /// 灯具功能模块
    /// </summary>
    public partial class AlramLightInfo : BaseDevice , IAlramLightUserCmd
    {
        /// <summary>
        /// Set once by the constructor and written as byte 6 of every frame this class sends.
        /// </summary>
        private DeviceType _DeviceModel;
        public override DeviceType DeviceModel => _DeviceModel;

        /// <summary>
        /// 设备连接状态改变
        /// </summary>
        public event Action<AlramLightInfo, bool> OnConnectState;
        /// <summary>
        /// 设备状态改变
        /// </summary>
        public event Action<AlramLightInfo> OnDeviceStateModify;

        #region 模块属性

        /// <summary>
        /// 模块当前通道一的状态
        /// </summary>
        private AlramLithtOnType _CurrentLed1State = AlramLithtOnType.熄灭;
        /// <summary>
        /// Like the other Current properties, this holds what the module last reported, not what
        /// was requested. CommandParsing and the offline reset in ReadDeviceState write it, and
        /// PropertyChanged fires synchronously and only on an actual change.
        /// </summary>
        public AlramLithtOnType CurrentLed1State
        {
            get { return _CurrentLed1State; }
            set
            {
                if (value != _CurrentLed1State)
                {
                    _CurrentLed1State = value;
                    PropertyChangedEvent("CurrentLed1State");
                }
            }
        }

        /// <summary>
        /// 模块当前通道二的状态
        /// </summary>
        private AlramLithtOnType _CurrentLed2State = AlramLithtOnType.熄灭;
        public AlramLithtOnType CurrentLed2State
        {
            get { return _CurrentLed2State; }
            set
            {
                if (value != _CurrentLed2State)
                {
                    _CurrentLed2State = value;
                    PropertyChangedEvent("CurrentLed2State");
                }
            }
        }

        /// <summary>
        /// 模块当前通道三的状态
        /// </summary>
        private AlramLithtOnType _CurrentLed3State = AlramLithtOnType.熄灭;
        public AlramLithtOnType CurrentLed3State
        {
            get { return _CurrentLed3State; }
            set
            {
                if (value != _CurrentLed3State)
                {
                    _CurrentLed3State = value;
                    PropertyChangedEvent("CurrentLed3State");
                }
            }
        }

        /// <summary>
        /// 当前蜂鸣器的状态
        /// </summary>
        private BuzzerOnType _CurrentBuzzerState = BuzzerOnType.关闭;
        public BuzzerOnType CurrentBuzzerState
        {
            get { return _CurrentBuzzerState; }
            set
            {
                if (value != _CurrentBuzzerState)
                {
                    _CurrentBuzzerState = value;
                    PropertyChangedEvent("CurrentBuzzerState");
                }
            }
        }

        /// <summary>
        /// 期望探灯一的状态
        /// </summary>
        public AlramLithtOnType TaskLed1State { get; set; } = AlramLithtOnType.熄灭;
        /// <summary>
        /// 期望探灯二的状态
        /// </summary>
        public AlramLithtOnType TaskLed2State { get; set; } = AlramLithtOnType.熄灭;
        /// <summary>
        /// 期望探灯三的状态
        /// </summary>
        public AlramLithtOnType TaskLed3State { get; set; } = AlramLithtOnType.熄灭;
        /// <summary>
        /// 期望蜂鸣器的状态
        /// </summary>
        public BuzzerOnType TaskBuzzerState { get; set; } = BuzzerOnType.关闭;
               
        #endregion

        /// <summary>
        /// Each instance gets a fresh Guid string, so two objects built for the same address still
        /// differ by Guid. The device starts offline with every Current and Task state at its
        /// initial value (熄灭 or 关闭).
        /// </summary>
        public AlramLightInfo(DeviceType deviceType, UInt32 address, string shelfname = "未设置")
        {
            _DeviceModel = deviceType;
            Address = address;
            ShelfName = shelfname;
            Guid = System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// 设置设备连接状态改变通知
        /// </summary>
        /// <param name="connectstate"></param>
        public override void SetConnectState(bool connectstate)
        {
            // The OnLineState setter notifies its own listeners only when the value changes. The
            // OnConnectState event declared in this class is raised on every call, even when the
            // state is unchanged.
            OnLineState = connectstate;
            // Task.Run runs the handlers asynchronously, so subscribers must not assume they are
            // on the caller's thread.
            Task.Run(() => OnConnectState?.Invoke(this, connectstate));
        }

        /// <summary>
        /// 处理一个接收到数据的消息
        /// </summary>
        /// <param name="Recvbuffer"></param>
        public override void CommandParsing(byte[] Recvbuffer)
        {
            // Any received frame counts as a sign of life: the unanswered-poll count restarts and
            // an offline device is brought online before the payload is read.
            ReadDeviceCount = 0;
            if (!OnLineState) SetConnectState(true);

            // Only the high nibble of each byte is used: 0x00 maps to 0, 0x10 to 16 and any other
            // nibble to 37, so a byte of 0x25 decodes as 37. The buffer must hold at least 11
            // bytes here, or indexing throws IndexOutOfRangeException.
            AlramLithtOnType tempsta1 = (AlramLithtOnType)((Recvbuffer[7] & 0xf0) == 0x00 ? 0 : (Recvbuffer[7] & 0xf0) == 0x10 ? 16 : 37);       //获取当前灯具一的状态   0/16/37
            AlramLithtOnType tempsta2 = (AlramLithtOnType)((Recvbuffer[8] & 0xf0) == 0x00 ? 0 : (Recvbuffer[8] & 0xf0) == 0x10 ? 16 : 37);       //获取当前灯具二的状态   0/16/37
            AlramLithtOnType tempsta3 = (AlramLithtOnType)((Recvbuffer[9] & 0xf0) == 0x00 ? 0 : (Recvbuffer[9] & 0xf0) == 0x10 ? 16 : 37);       //获取当前灯具三的状态   0/16/37
            BuzzerOnType tempBuzz = (BuzzerOnType)((Recvbuffer[10] & 0xf0) == 0x00 ? 0 : (Recvbuffer[10] & 0xf0) == 0x10 ? 16 : 37);            //获取当前蜂鸣器的状态   0/16/37

            // Version and heartbeat replies carry other data in these bytes, so only the other
            // replies change the state. The change event fires only when at least one of the four
            // channels differs, and all four are copied together so listeners see a consistent
            // snapshot.
            bool statereply = Recvbuffer[5] != 0x8f && Recvbuffer[5] != 0x81;
            if (statereply && (CurrentLed1State != tempsta1 || CurrentLed2State != tempsta2 || CurrentLed3State != tempsta3 ||  CurrentBuzzerState != tempBuzz))
            {
                CurrentLed1State = tempsta1;
                CurrentLed2State = tempsta2;
                CurrentLed3State = tempsta3;
                CurrentBuzzerState = tempBuzz;
                // Raised on the thread pool after all four properties have been updated, so
                // handlers read the new values. PropertyChanged for each changed channel has
                // already fired synchronously above.
                Task.Run(() => OnDeviceStateModify?.Invoke(this));
            }
            //如果当前状态值与目标状态不一样时，自动下发命令修正
            if (statereply && (CurrentLed1State != TaskLed1State || CurrentLed2State != TaskLed2State || CurrentLed3State != TaskLed3State ||  CurrentBuzzerState != TaskBuzzerState))
                WriteDeviceDisplayState();

            // The command code sits at offset 5 of the reply. The lamp decoding above runs before
            // this switch.
            switch (Recvbuffer[5])
            {
                case 0x8b:      //读取 当前模块各通道状态
                    break;
                case 0x8f:      //读取 当前版本
                    // Bytes 8 to 12 become a ten-digit hex string with the spaces removed, so 01
                    // 02 0A 00 FF gives "01020A00FF"; this case needs a 13-byte buffer. While
                    // CurrentVersion is non-empty, ReadDeviceState does not request the version.
                    CurrentVersion = (DataConvert.ByteArrayToHexStr(new byte[] { Recvbuffer[8], Recvbuffer[9], Recvbuffer[10], Recvbuffer[11], Recvbuffer[12] }) ?? "").Replace(" ", "");
                    break;
                case 0x81:      //心跳时长应答
                    // Bytes 7 to 10 are read as a big-endian signed integer. For example, 00 00 00
                    // 1E gives 30 and sets HeartbeatState true. Zero, or a value with the top bit
                    // set (which comes out negative), sets it false.
                    int heartbeattime = DataConvert.BytesToInt32(new byte[] { Recvbuffer[7], Recvbuffer[8], Recvbuffer[9], Recvbuffer[10] });
                    if (heartbeattime > 0) HeartbeatState = true;
                    else HeartbeatState = false;
                    break;
            }
        }

        /// <summary>
        /// Does nothing while the device is offline, so targets passed then are not kept. Otherwise
        /// the targets are stored before writing, because CommandParsing compares each state reply
        /// against them. Omitted channels fall back to 熄灭 and 关闭, so naming only led1 also resets
        /// the others.
        /// </summary>
        public void SetDeviceDisplay(AlramLithtOnType led1, AlramLithtOnType led2 = AlramLithtOnType.熄灭, AlramLithtOnType led3 = AlramLithtOnType.熄灭, BuzzerOnType buzzer = BuzzerOnType.关闭)
        {
            if (OnLineState == false) return;
            TaskLed1State = led1;
            TaskLed2State = led2;
            TaskLed3State = led3;
            TaskBuzzerState = buzzer;
            WriteDeviceDisplayState();
        }

        /// <summary>
        /// Returns this same instance, not a copy, so changes made through the result affect the
        /// device.
        /// </summary>
        public AlramLightInfo GetDeviceInfo()
        {
            return this;
        }

        /// <summary>
        /// Sends command 0x01 with the heartbeat time as four big-endian payload bytes; for
        /// example, 30 is sent as 00 00 00 1E. With heartbeatstate false the time bytes are zero
        /// and heartbeattime is ignored. The 0x81 reply is what updates HeartbeatState in
        /// CommandParsing.
        /// </summary>
        public void SetDeviceHeartbeat(UInt32 heartbeattime, bool heartbeatstate)
        {
            if (SendData != null)
            {
                var tempbyte1 = DataConvert.UInt32ToBytes(Address);
                if (heartbeatstate)
                {
                    var tempbyte2 = DataConvert.UInt32ToBytes(heartbeattime);
                    SendData(new byte[] { 0x88, tempbyte1[0], tempbyte1[1], tempbyte1[2], tempbyte1[3], 0x01, (byte)DeviceModel, tempbyte2[0], tempbyte2[1], tempbyte2[2], tempbyte2[3], 0x00, 0x00 });
                }
                else
                {
                    SendData(new byte[] { 0x88, tempbyte1[0], tempbyte1[1], tempbyte1[2], tempbyte1[3], 0x01, (byte)DeviceModel, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                }
            }
        }

        /// <summary>
        /// 设置和回读设备状态
        /// </summary>
        public override void ReadDeviceState()
        {
            if (SendData != null)
            {
                // When CurrentVersion is the empty string, a 0x0f version request is queued on the
                // thread pool alongside this poll.
                if (CurrentVersion == "") Task.Run(() => ReadCurrentVersion());
                var tempbyte1 = DataConvert.UInt32ToBytes(Address);
                var senddata = new byte[] { 0x88, tempbyte1[0], tempbyte1[1], tempbyte1[2], tempbyte1[3], 0x0b, (byte)DeviceModel, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

                SendData(senddata);

                // Each poll counts as unanswered until CommandParsing resets the counter. After
                // more than OffLineTime polls with no reply (11 by default), the lamps are shown
                // as off and the device is marked offline.
                ReadDeviceCount++;
                if (ReadDeviceCount > OffLineTime)
                {
                    ReadDeviceCount = 0;
                    if (OnLineState)
                    {
                        // These direct assignments make PropertyChanged fire for each changed
                        // channel, but OnDeviceStateModify is not raised. The device then stays
                        // offline until any frame reaches CommandParsing.
                        CurrentLed1State = AlramLithtOnType.熄灭;
                        CurrentLed2State = AlramLithtOnType.熄灭;
                        CurrentLed3State = AlramLithtOnType.熄灭;
                        CurrentBuzzerState = BuzzerOnType.关闭;
                        SetConnectState(false);
                    }
                }
            }
        }

        public override void ReadSensorState()
        {
        }
        /// <summary>
        /// Sends command 0x0f with an all-zero payload; the reply is handled by the 0x8f case in
        /// CommandParsing.
        /// </summary>
        public override void ReadCurrentVersion()
        {
            if (SendData != null)
            {
                var tempbyte1 = DataConvert.UInt32ToBytes(Address);
                var senddata = new byte[] { 0x88, tempbyte1[0], tempbyte1[1], tempbyte1[2], tempbyte1[3], 0x0f, (byte)DeviceModel, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                SendData(senddata);
            }
        }

        public override void WriteDeviceDisplayState()
        {
            if (SendData != null)
            {
                var tempbyte1 = DataConvert.UInt32ToBytes(Address);
                // Command 0x0d carries the four target states in bytes 7 to 10, each the enum
                // value cast to a byte. These are the same positions CommandParsing decodes from a
                // state reply.
                var senddata = new byte[] { 0x88, tempbyte1[0], tempbyte1[1], tempbyte1[2], tempbyte1[3], 0x0d, (byte)DeviceModel, (byte)TaskLed1State, (byte)TaskLed2State, (byte)TaskLed3State, (byte)TaskBuzzerState, 0x00, 0x00 };
                SendData(senddata);
            }
        }

    }
}
