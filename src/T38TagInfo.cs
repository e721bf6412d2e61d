/*
 * Models an addressable shelf tag that is polled through a shared sender and driven toward a
 * wanted display. Every outgoing frame is 13 bytes: 0x88, the four address bytes, a command byte,
 * the model byte, then data. ReadDeviceState and ReadSensorState send polls and count the ones
 * left unanswered. CommandParsing resets that count on any reply and hands the frame to the parser
 * for the tag's model, which decodes the reply code in byte 5, the lamp color and state in byte
 * 10, and any digits in bytes 6 to 8. SetDeviceDisplay records and writes the wanted task color,
 * state and text, and each later state reply that differs from them makes the parser write them
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using HPSocket;
using HPSocket.Tcp;
using System.ComponentModel;


namespace NORROTIA.T38TagLibrary
{
    /// <summary>
    /// 设备类型标识
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// Model codes go out in byte 6 of every frame. Each has a zero low nibble, so
        /// WriteDeviceDisplayState can OR the first digit into that byte for D3 and D5 tags.
        /// </summary>
        LEAN_T38_D0 = 0x10,
        LEAN_TW_6L = 0x20,
        LEAN_T38_D3 = 0x40,
        LEAN_T38_D5 = 0x50
    }
    /// <summary>
    /// 按键类型
    /// </summary>
    public enum TagBtType
    {
        /// <summary>
        /// Of these, the parsers here raise only OK, Up and Down, and Up and Down come only from D5
        /// tags.
        /// </summary>
        Up = 0,
        Down = 1,
        Menu = 2,
        OK = 3
    }

    /// <summary>
    /// Tag按键灯颜色
    /// </summary>
    public enum T38TgBtLedColor
    {
        /// <summary>
        /// Color values fill the low nibble of the lamp byte (byte 10), which
        /// WriteDeviceDisplayState writes and the parsers read back.
        /// </summary>
        红色 = 0,
        绿色 = 1,
        黄色 = 2,
        蓝色 = 3,
        白色 = 4,
        紫色 = 5,
        青色 = 6,

    }
    /// <summary>
    /// Tag控制灯状态
    /// </summary>
    public enum T38TgBtLedState
    {
        /// <summary>
        /// State values sit in bits 4 to 6 of the same byte. For example, 快闪 (2) with 蓝色 (3) gives
        /// 0x80 | 3 | 0x20 = 0xA3.
        /// </summary>
        熄灭 = 0,
        慢闪 = 1,
        快闪 = 2,
        常亮 = 3,
    }
    /// <summary>
    /// 声光报警灯光状态
    /// </summary>
    public enum AlramLithtOnType
    {
        熄灭 = 0,
        常亮 = 0x10,
        闪烁 = 0x25
    }
    /// <summary>
    /// 蜂鸣器状态
    /// </summary>
    public enum BuzzerOnType
    {
        关闭 = 0,
        长鸣声 = 0x10,
        断续蜂鸣声 = 0x25
    }
    /// <summary>
    /// T38Tag设备
    /// </summary>
    public class T38TagInfo : BaseDevice, IT38TagUserCmd, INotifyPropertyChanged
    {
        /// <summary>
        /// Declared again with the tag as sender. SetConnectState raises this event, not the base
        /// class event of the same name.
        /// </summary>
        public event Action<T38TagInfo, bool> OnConnectState;
        public event Action<T38TagInfo, TagBtType> OnBtClick;
        /// <summary>
        /// Raised with true or false when a D3 0x8C reply or a D5 0x8A reply carries a sensor byte
        /// 12 of 1 or 0.
        /// </summary>
        public event Action<T38TagInfo, bool> OnSensorInputState;
        /// <summary>
        /// Raised after a state reply changes the cached color, state or text.
        /// </summary>
        public event Action<T38TagInfo> OnDeviceStateModify;

        /// <summary>
        /// T38tag控制器
        /// </summary>
        /// <param name="deviceType">驱动类型</param>
        /// <param name="address">Tag地址</param>
        /// <param name="shelfname">层架</param>
        public T38TagInfo(DeviceType deviceType,uint address, string shelfname="未设置",string binname= "未设置")
        {
            _DeviceModel = deviceType;
            Address = address;
            ShelfName = shelfname;
            BinName = binname;
            #region Guid赋值
            // Each instance gets its own random identifier, independent of the address.
            Guid = System.Guid.NewGuid().ToString();
            #endregion
        }
        /// <summary>
        /// 驱动类型
        /// </summary>
        private DeviceType _DeviceModel;
        /// <summary>
        /// Fixed at construction. It picks the parser in CommandParsing, the frame layout in
        /// WriteDeviceDisplayState and byte 6 of each request.
        /// </summary>
        public override DeviceType DeviceModel => _DeviceModel;
        /// <summary>
        /// 库位名称 
        /// </summary>
        private string _BinName = "";
        public string BinName
        {
            get
            {

                return _BinName;
            }
            set
            {
                // Setters in this class raise PropertyChangedEvent only when the value really
                // changes, so repeated identical replies cause no notifications.
                if (value != _BinName)
                {
                    _BinName = value;
                    this.PropertyChangedEvent("BinName");
                }
            }
        }
        /// <summary>
        /// 当前按键灯颜色
        /// </summary>
        private T38TgBtLedColor _CurrentLedColor;

        public T38TgBtLedColor CurrentLedColor
        {
            get { return _CurrentLedColor; }
            set
            {
                if (value != _CurrentLedColor)
                {
                    _CurrentLedColor = value;
                    this.PropertyChangedEvent("CurrentLedColor");
                }

            }
        }
        /// <summary>
        /// 当前按键灯状态
        /// </summary>
        private T38TgBtLedState _CurrentLedState;
        public T38TgBtLedState CurrentLedState
        {
            get { return _CurrentLedState; }
            set
            {
                if (value != _CurrentLedState)
                {
                    _CurrentLedState = value;
                    this.PropertyChangedEvent("CurrentLedState");
                }

            }
        }
        /// <summary>
        /// 当前灯光状态
        /// </summary>
        private string _CurrentColorState = "";

        public string CurrentColorState
        {
            // The getter ignores the stored field and rebuilds the text from the current color and
            // state names; for example, 绿色 and 常亮 give "绿色常亮". The setter only stores the value
            // and raises the change notification.
            get { return CurrentLedColor + CurrentLedState.ToString(); }
            set
            {
                if (value != _CurrentColorState)
                {
                    _CurrentColorState = value;
                    this.PropertyChangedEvent("CurrentColorState");
                }

            }
        }
        /// <summary>
        /// 当前显示信息
        /// </summary>
        private string _CurrentDisplayText = "";

        public string CurrentDisplayText
        {
            get { return _CurrentDisplayText; }
            set
            {
                if (value != _CurrentDisplayText)
                {
                    _CurrentDisplayText = value;
                    this.PropertyChangedEvent("CurrentDisplayText");
                }

            }
        }
        /// <summary>
        /// 电子标签任务编号
        /// </summary>
        private string _TaskOrder = "";
        public string TaskOrder
        {
            get { return _TaskOrder; }
            set
            {
                if (value != _TaskOrder)
                {
                    _TaskOrder = value;
                    this.PropertyChangedEvent("TaskOrder");
                }

            }
        }
        /// <summary>
        /// 任务按键灯颜色
        /// </summary>
        T38TgBtLedColor _TaskLedColor = T38TgBtLedColor.红色;
        /// <summary>
        /// Task fields hold the display the tag should show, while the Current fields hold what it
        /// last reported.
        /// </summary>
        public T38TgBtLedColor TaskLedColor
        {
            get { return _TaskLedColor; }
            set
            {
                if (value != _TaskLedColor)
                {
                    _TaskLedColor = value;
                    this.PropertyChangedEvent("TaskLedColor");
                }

            }
        }
        /// <summary>
        /// 任务灯光状态
        /// </summary>
        private T38TgBtLedState _TaskLedState = T38TgBtLedState.熄灭;

        public T38TgBtLedState TaskLedState
        {
            get { return _TaskLedState; }
            set
            {
                if (value != _TaskLedState)
                {
                    _TaskLedState = value;
                    this.PropertyChangedEvent("TaskLedState");
                }

            }
        }


        /// <summary>
        /// 任务显示文本
        /// </summary>
        private string _TaskDisplayText = "";
        public string TaskDisplayText
        {
            get { return _TaskDisplayText; }
            set
            {
                if (value != _TaskDisplayText)
                {
                    _TaskDisplayText = value;
                    this.PropertyChangedEvent("TaskDisplayText");
                }

            }
        }
        /// <summary>
        /// Raises the event on every call, even if the state was already the same. Callers in this
        /// class call it only when the state actually flips.
        /// </summary>
        public override void SetConnectState(bool connectstate)
        {
            this.OnLineState = connectstate;


            if (connectstate == true)
            {
                // Handlers run on a thread-pool thread, so they may run after this method returns
                // and in no fixed order relative to other events.
                Task.Run(() => OnConnectState?.Invoke(this, true));
            }
            else
            {
                Task.Run(() => OnConnectState?.Invoke(this, false));
            }
        }
       

       
       
        /// <summary>
        /// Polls the display state with command 0x0B, and the reply comes back through
        /// CommandParsing. While CurrentVersion is still empty, each poll also starts a version
        /// request.
        /// </summary>
        public override void ReadDeviceState()
        {
            if (SendData != null)
            {
               

                if (base.CurrentVersion == "")
                {
                    Task.Run(() => ReadCurrentVersion());
                }

                // Address bytes come in DataConvert.UInt32ToBytes order and fill bytes 1 to 4 of
                // every frame.
                byte[] address = DataConvert.UInt32ToBytes(Address);
                byte[] sendbuffer = { 0x88, address[0], address[1], address[2], address[3], 0x0B, (byte)DeviceModel, 0, 0, 0, 0, 0, 0 };
                SendData(sendbuffer);

                // ReadDeviceCount is shared with ReadSensorState and reset by CommandParsing, so
                // it counts polls sent since the last reply of any kind. On the 11th unanswered
                // poll (10 goes to 11) the count restarts, and an online tag is marked offline
                // with its cached text cleared and its lamp state set to off.
                ReadDeviceCount++;
                if (ReadDeviceCount > 10)
                {
                    ReadDeviceCount = 0;
                    if (OnLineState)
                    {
                        CurrentDisplayText = "";
                        CurrentLedState = T38TgBtLedState.熄灭;
                        SetConnectState(false);
                    }
                }
            }
        }
       
        /// <summary>
        /// Works like ReadDeviceState but sends command 0x0C. The parsers treat 0x8C replies as
        /// sensor or key reports.
        /// </summary>
        public override void ReadSensorState()
        {

           
            if (SendData != null)
            {
                if (base.CurrentVersion == "")
                {
                    Task.Run(() => ReadCurrentVersion());
                }
                byte[] address = DataConvert.UInt32ToBytes(Address);
                byte[] sendbuffer = { 0x88, address[0], address[1], address[2], address[3], 0x0C, (byte)DeviceModel, 0, 0, 0, 0, 0, 0 };
                SendData(sendbuffer);
                ReadDeviceCount++;
                if (ReadDeviceCount > 10)
                {
                    ReadDeviceCount = 0;
                    if (OnLineState)
                    {
                        CurrentDisplayText = "";
                        CurrentLedState = T38TgBtLedState.熄灭;
                        SetConnectState(false);
                    }
                }
            }
           

        }

        /// <summary>
        /// Sends command 0x0F. The parsers store bytes 8 to 12 of the 0x8F reply as CurrentVersion,
        /// and once that is non-empty the polls stop asking for it.
        /// </summary>
        public override void ReadCurrentVersion()
        {
            if (SendData != null)
            {
                byte[] address = DataConvert.UInt32ToBytes(Address);
                SendData(new byte[] { 0x88, address[0], address[1], address[2], address[3], 0x0F, (byte)DeviceModel, 0, 0, 0, 0, 0, 0 });
            }
        }
        /// <summary>
        /// Every reply, whatever its code, counts as a sign of life: it clears the unanswered-poll
        /// count and marks an offline tag online. LEAN_TW_6L frames reach no parser here.
        /// </summary>
        public override void CommandParsing(byte[] Recvbuffer)
        {
          
            ReadDeviceCount = 0;
            if (OnLineState == false) SetConnectState(true);
            if (DeviceModel == DeviceType.LEAN_T38_D0)
                CommandParsingT38d0(Recvbuffer);
            if (DeviceModel == DeviceType.LEAN_T38_D3)
                CommandParsingT38d3(Recvbuffer);
            if (DeviceModel == DeviceType.LEAN_T38_D5)
                CommandParsingT38d5(Recvbuffer);

        }
        private void  CommandParsingT38d0(byte[] Recvbuffer)
        {
          
            // Byte 10 holds the lamp, with the color in the low nibble and the state in bits 4 to
            // 6. For 0xB1, 0xB1 & 0x0F = 1 gives 绿色 and (0xB1 & 0x70) >> 4 = 3 gives 常亮.
            // Enum.ToObject accepts codes with no named member, so an unknown nibble becomes an
            // unnamed enum value rather than an error.
            T38TgBtLedColor ledcolor = (T38TgBtLedColor)Enum.ToObject(typeof(T38TgBtLedColor), Recvbuffer[10] & 0x0f);
            T38TgBtLedState ledstate = (T38TgBtLedState)Enum.ToObject(typeof(T38TgBtLedState), (Recvbuffer[10] & 0x70) >> 4);
            // Version and heartbeat replies carry other data in byte 10, so they change no state.
            bool statereply = Recvbuffer[5] != 0x8F && Recvbuffer[5] != 0x81;
            // Updates the cache and raises OnDeviceStateModify only when the reported lamp differs
            // from the cached one.
            if (statereply && (ledstate != CurrentLedState || ledcolor != CurrentLedColor))
            {
                CurrentLedColor = ledcolor;
                CurrentLedState = ledstate;
                this.CurrentColorState = ledcolor.ToString() + ledstate.ToString();
                Task.Run(() => OnDeviceStateModify?.Invoke(this)); 

            }
            // Resends the task display whenever the reported state differs from the wanted one.
            // The IsSettingTag check applies only to the color comparison, so a state mismatch
            // resends even while SetDeviceDisplay runs.
            if (statereply && (CurrentLedState != TaskLedState || (CurrentLedColor != TaskLedColor && IsSettingTag==false)))
            {
                Task.Run(() => WriteDeviceDisplayState());
            }
            switch (Recvbuffer[5])
            {
                case 0x8C:
                    // When byte 11 is 3, bits 0 and 1 of byte 12 are two sensor inputs and the
                    // lamp shows them. Both on gives steady green, one on (e.g. byte 12 = 0x01)
                    // gives steady yellow, and none gives slow red. Each goes through
                    // SetDeviceDisplay with an empty order, so TaskOrder is cleared, and nothing
                    // is written when the task display already matches.
                    if (Recvbuffer[11] == 3)
                    {
                        bool sensor1=DataConvert.GetBitValue(Recvbuffer[12], 0);
                        bool sensor2= DataConvert.GetBitValue(Recvbuffer[12], 1);
                        if(sensor1 && sensor2)
                        {
                            SetDeviceDisplay(T38TgBtLedColor.绿色, T38TgBtLedState.常亮, "", "");
                        }
                        else if((sensor1 == true && sensor2 == false) ||(sensor1 == false && sensor2 == true))
                        {
                            SetDeviceDisplay(T38TgBtLedColor.黄色, T38TgBtLedState.常亮, "", "");
                        }
                        else if(sensor1 == false && sensor2 == false)
                        {
                            SetDeviceDisplay(T38TgBtLedColor.红色, T38TgBtLedState.慢闪, "", "");
                        }
                    }
                    
                    break;
                case 0x8E:
                    Task.Run(() => OnBtClick?.Invoke(this, TagBtType.OK));
                    break;
                case 0x8D:
                    break;
                case 0x8A:
                    // Takes the tag's address from bytes 7 to 10 of this reply. This is how
                    // Address follows a ModifyAddress call for D0 and D3 tags.
                    Address = (uint)DataConvert.BytesToInt32(new byte[4] { Recvbuffer[7], Recvbuffer[8], Recvbuffer[9], Recvbuffer[10] });  
                    break;
                case 0x8F:                    
                   // Bytes 8 to 12 become hex text with spaces removed. A null from the converter
                   // becomes an empty string, which leaves the polls asking for the version again.
                   var versionstate=((DataConvert.ByteArrayToHexStr(new byte[5] { Recvbuffer[8],Recvbuffer[9] ,Recvbuffer[10] ,Recvbuffer[11],Recvbuffer[12] })) ?? "").Replace(" ", "");
                    CurrentVersion = versionstate;  
                    break;
                case 0x81:
                    // A positive value in bytes 7 to 10 means the heartbeat is on.
                    // SetDeviceHeartbeat sends the time when enabling and zeros when disabling.
                    int heartbeat = DataConvert.BytesToInt32(new byte[4] { Recvbuffer[7], Recvbuffer[8], Recvbuffer[9], Recvbuffer[10] });
                    if (heartbeat > 0)
                        HeartbeatState = true;
                    else HeartbeatState = false;
                    break;
            }
        }
        private void CommandParsingT38d3(byte[] Recvbuffer)
        {
            string text = "";
            // Only 0x8B and 0x8D replies carry digits, as three hex nibbles. For 0x8B they come
            // from the low nibble of byte 6 and both nibbles of byte 7; for 0x8D, from the low
            // nibble of byte 7 and both nibbles of byte 8. Nibble B shows as "-" and D as a blank,
            // and the blanks are dropped below. For example, byte 6 = 0x4D and byte 7 = 0xB5 give
            // "DB5", then " -5", then "-5".
            if (Recvbuffer[5] == 0x8B)
            {
                string Hex1 = ((Recvbuffer[6] & 0x0f)).ToString("X");
                string Hex2 = (((Recvbuffer[7] & 0xf0) >> 4)).ToString("X");
                string Hex3 = (((Recvbuffer[7] & 0x0f))).ToString("X");
                text = Hex1 + Hex2 + Hex3;
                text = text.Replace("B", "-");
                text = text.Replace("D", " ");
            }
            else if (Recvbuffer[5] == 0x8D)
            {
                string Hex1 = ((Recvbuffer[7] & 0x0f)).ToString("X");
                string Hex2 = (((Recvbuffer[8] & 0xf0) >> 4)).ToString("X");
                string Hex3 = (((Recvbuffer[8] & 0x0f))).ToString("X");
                text = Hex1 + Hex2 + Hex3;
                text = text.Replace("B", "-");
                text = text.Replace("D", " ");
            }
            T38TgBtLedColor ledcolor = (T38TgBtLedColor)Enum.ToObject(typeof(T38TgBtLedColor), Recvbuffer[10] & 0x0f);
            T38TgBtLedState ledstate = (T38TgBtLedState)Enum.ToObject(typeof(T38TgBtLedState), (Recvbuffer[10] & 0x70) >> 4);
            text = text.Replace(" ", "");
            // Only the 0x8B and 0x8D replies carry the text, so only they change the state.
            bool statereply = Recvbuffer[5] == 0x8B || Recvbuffer[5] == 0x8D;
            if (statereply && (CurrentLedColor != ledcolor || CurrentLedState != ledstate || CurrentDisplayText != text))
            {
                CurrentLedState = ledstate;
                CurrentLedColor = ledcolor;
                this.CurrentColorState = ledcolor.ToString() + ledstate.ToString();
                this.CurrentDisplayText = text;
                Task.Run(() => OnDeviceStateModify?.Invoke(this));

            }
            // Here IsSettingTag guards only the text comparison, so a color or state mismatch
            // resends regardless.
            if (statereply && (CurrentLedColor != TaskLedColor || CurrentLedState != TaskLedState || (CurrentDisplayText != TaskDisplayText && IsSettingTag == false)))
            {
                Task.Run(() => WriteDeviceDisplayState());
            }
            switch (Recvbuffer[5])
            {
                case 0x8C:
                   // A sensor report needs byte 11 equal to 2 and byte 12 of 1 or 0. Other values
                   // raise nothing.
                   if(  Recvbuffer[11]==2 && Recvbuffer[12]==1)
                    {
                        Task.Run(() => OnSensorInputState?.Invoke(this, true));
                    }
                   else if (Recvbuffer[11] == 2 && Recvbuffer[12] == 0)
                    {
                        Task.Run(() => OnSensorInputState?.Invoke(this, false));
                    }
                    break;
                case 0x8E:
                    // Both 0x8E and 0x8D count as an OK press, but only when byte 12 is 1.
                    if (Recvbuffer[12] == 1)
                        Task.Run(() => OnBtClick?.Invoke(this, TagBtType.OK));
                    break;
                case 0x8A:
                    Address = (uint)DataConvert.BytesToInt32(new byte[4] { Recvbuffer[7], Recvbuffer[8], Recvbuffer[9], Recvbuffer[10] });
                    break;
                case 0x8F:
                    var versionstate = ((DataConvert.ByteArrayToHexStr(new byte[5] { Recvbuffer[8], Recvbuffer[9], Recvbuffer[10], Recvbuffer[11], Recvbuffer[12] })) ?? "").Replace(" ", "");
                    CurrentVersion = versionstate;
                    break;
                case 0x81:
                    int heartbeat = DataConvert.BytesToInt32(new byte[4] { Recvbuffer[7], Recvbuffer[8], Recvbuffer[9], Recvbuffer[10] });
                    if (heartbeat > 0)
                        HeartbeatState = true;
                    else HeartbeatState = false;
                    break;
                case 0x8D:
                    if (Recvbuffer[12] == 1)
                        Task.Run(() => OnBtClick?.Invoke(this, TagBtType.OK));
                    break;
            }
          }
        private void CommandParsingT38d5(byte[] Recvbuffer)
        {
            // D5 tags carry five digits in every reply: the low nibble of byte 6, then both
            // nibbles of bytes 7 and 8, decoded as for D3. For bytes 0x51, 0x23 and 0x4D, the text
            // is "1234D", then "1234 ", then "1234".
            string Hex1 = ((Recvbuffer[6] & 0x0f)).ToString("X");
            string Hex2 = (((Recvbuffer[7] & 0xf0) >> 4)).ToString("X");
            string Hex3 = (((Recvbuffer[7] & 0x0f))).ToString("X");
            string Hex4 = (((Recvbuffer[8] & 0xf0) >> 4)).ToString("X");
            string Hex5 = (((Recvbuffer[8] & 0x0f))).ToString("X");
            string text = Hex1 + Hex2 + Hex3+ Hex4 + Hex5;
            text = text.Replace("B", "-");
            text = text.Replace("D", " ");

            T38TgBtLedColor ledcolor = (T38TgBtLedColor)Enum.ToObject(typeof(T38TgBtLedColor), Recvbuffer[10] & 0x0f);
            T38TgBtLedState ledstate = (T38TgBtLedState)Enum.ToObject(typeof(T38TgBtLedState), (Recvbuffer[10] & 0x70) >> 4);
            text = text.Replace(" ", "");
            // Version and heartbeat replies carry other data in the state bytes, so they change no
            // state.
            bool statereply = Recvbuffer[5] != 0x8F && Recvbuffer[5] != 0x81;
            if (statereply && (CurrentLedColor != ledcolor || CurrentLedState != ledstate || CurrentDisplayText != text))
            {
                CurrentLedColor = ledcolor;
                CurrentLedState = ledstate;
                this.CurrentColorState = ledcolor.ToString() + ledstate.ToString();
                this.CurrentDisplayText = text;
                Task.Run(() => OnDeviceStateModify?.Invoke(this));

            }
            // Here IsSettingTag blocks the whole resend, and 0x89 replies never resend. Their case
            // below instead clears the task display after two seconds.
            if(statereply && (CurrentLedColor != TaskLedColor || CurrentLedState != TaskLedState || CurrentDisplayText !=TaskDisplayText) && Recvbuffer[5] != 0x89 && IsSettingTag==false)
            {
                Task.Run(() => WriteDeviceDisplayState());
            }
            
                switch (Recvbuffer[5])
            {
                case 0x8C:
                    // Byte 12 is a key report: 1 is OK, 2 is Up and 4 is Down. Any other value,
                    // including combinations such as 3, raises nothing.
                    if (Recvbuffer[12] == 1)
                    {
                        Task.Run(() => OnBtClick?.Invoke(this, TagBtType.OK));
                    }
                    else if (Recvbuffer[12] == 2)
                        Task.Run(() => OnBtClick?.Invoke(this, TagBtType.Up));
                    else if (Recvbuffer[12] == 4)
                        Task.Run(() => OnBtClick?.Invoke(this, TagBtType.Down));
                    break;
                case 0x8A:
                    // For D5 tags, 0x8A is a sensor report rather than an address reply, so this
                    // parser never changes Address.
                    if (Recvbuffer[12] == 1)
                    {
                        Task.Run(() => OnSensorInputState?.Invoke(this, true));
                    }
                    else if (Recvbuffer[12] == 0)
                    {
                        Task.Run(() => OnSensorInputState?.Invoke(this, false));
                    }
                    break;
                case 0x8F:
                    var versionstate = ((DataConvert.ByteArrayToHexStr(new byte[5] { Recvbuffer[8], Recvbuffer[9], Recvbuffer[10], Recvbuffer[11], Recvbuffer[12] })) ?? "").Replace(" ", "");
                    CurrentVersion = versionstate;
                    break;
                case 0x81:
                    int heartbeat = DataConvert.BytesToInt32(new byte[4] { Recvbuffer[7], Recvbuffer[8], Recvbuffer[9], Recvbuffer[10] });
                    if (heartbeat > 0)
                        HeartbeatState = true;
                    else HeartbeatState = false;
                    break;
                case 0x89:
                    // After two seconds, on a thread-pool thread, SetDeviceDisplay writes red, off
                    // and empty text, so the tag goes dark and TaskOrder is cleared too.
                    Task.Delay(2000).ContinueWith(t =>
                    {
                        SetDeviceDisplay(T38TgBtLedColor.红色, T38TgBtLedState.熄灭, "", "");
                    });
                    break;               
            }
         
        }
      
        /// <summary>
        /// Builds the 0x0D write from the task fields. Byte 10 is 0x80 | color | state &lt;&lt; 4,
        /// the layout the parsers decode.
        /// </summary>
        public override void WriteDeviceDisplayState()
        {
            if (SendData != null)
            {

                byte[] address = DataConvert.UInt32ToBytes(Address);
            
                if(DeviceModel==DeviceType.LEAN_T38_D0)
                {
                byte showstate = (byte)(0x80 | (byte)TaskLedColor | ((byte)TaskLedState) << 4);
                    SendData(new byte[13] { 0x88, address[0], address[1], address[2], address[3], 0x0D, (byte)DeviceModel, 0, 0, 0, showstate, 0, 0 });

            }else if(DeviceModel == DeviceType.LEAN_T38_D3)
                    {
                        // D3 keeps only the last three characters; for example, "12345" becomes
                        // "345". This writes back to TaskDisplayText, so it raises a change
                        // notification and later comparisons in the D3 parser use the trimmed
                        // text.
                        TaskDisplayText = TaskDisplayText.Length > 3 ? TaskDisplayText.Remove(0, TaskDisplayText.Length - 3) : TaskDisplayText;

                        // Indexes 0 to 4 of the split are packed one digit per nibble. Byte 6
                        // carries the model in its high nibble and the first digit in its low
                        // nibble, and bytes 7 and 8 carry two digits each.
                        byte[] texttobcd = DataConvert.Intsplit(TaskDisplayText);
                        byte showpostion = 0x04;
                        // Byte 9 is 0x04 when there is text and 0x0C when the text is empty.
                        if (TaskDisplayText == "") showpostion = 0x0c;
                        byte showstate = (byte)(0x80 | (byte)TaskLedColor | ((byte)TaskLedState) << 4);
                        byte[] sendbuffer = new byte[13] { 0x88, address[0], address[1], address[2], address[3], 0x0D, (byte)((byte)DeviceType.LEAN_T38_D3 | texttobcd[0]), (byte)(texttobcd[1] << 4 | texttobcd[2]), (byte)(texttobcd[3] << 4 | texttobcd[4]), showpostion, showstate, 0x00, 0x00 };
                        SendData(sendbuffer);
                }else if(DeviceModel==DeviceType.LEAN_T38_D5)
                    {
                        // D5 sends the task text without trimming, since SetDeviceDisplay has
                        // already cut it to five characters.
                        byte[] texttobcd = DataConvert.Intsplit(TaskDisplayText);
                        byte showpostion = 0x04;
                        if (TaskDisplayText == "") showpostion = 0x0c;
                        byte showstate = (byte)(0x80 | (byte)TaskLedColor | ((byte)TaskLedState) << 4);

                        byte[] sendbuffer = new byte[13] { 0x88, address[0], address[1], address[2], address[3], 0x0D, (byte)((byte)DeviceType.LEAN_T38_D5 | texttobcd[0]), (byte)(texttobcd[1] << 4 | texttobcd[2]), (byte)(texttobcd[3] << 4 | texttobcd[4]), showpostion, showstate, 0x00, 0x00 };
                        SendData(sendbuffer);
                    }
            }
        }
        /// <summary>
        /// True only while SetDeviceDisplay updates the task fields and writes them. Parsers
        /// running on other threads read it before resending.
        /// </summary>
        private bool IsSettingTag = false;
        /// <summary>
        /// Records the order number, then normalizes the text and writes the new task display at
        /// once. The order number is stored even when the method returns early.
        /// </summary>
        public void SetDeviceDisplay(T38TgBtLedColor ledColor, T38TgBtLedState ledState, string text = "",string orderno="")
        {
            TaskOrder = orderno;
            // This skip test compares the text as passed, before normalizing. So text that
            // normalizing changes, e.g. "abc" stored as "A-C", never matches and is written again
            // on every call.
            if (TaskDisplayText == text && TaskLedColor == ledColor && TaskLedState == ledState) return;
            IsSettingTag = true;

            // Normalizing uppercases the text, keeps at most five characters, then shows B as "-"
            // and D as a blank. For example, "abdef" becomes "ABDEF", then "A-DEF", then "A- EF".
            text=text.ToUpper();

            if (text.Length > 5) text = text.Substring(0, 5);
            text = text.Replace("B", "-");
            text = text.Replace("D", " ");

            TaskDisplayText = text;
            TaskLedColor = ledColor;
            TaskLedState = ledState;
            // The display is sent right away rather than on the next reply, and the parsers resend
            // later if the tag reports a different state.
            WriteDeviceDisplayState();
            IsSettingTag = false;
           
        }

        /// <summary>
        /// Returns this same live instance, not a snapshot.
        /// </summary>
        public T38TagInfo GetDeviceInfo( )
        {
            return this;
        }

        /// <summary>
        /// Command 0x01 carries the heartbeat time in bytes 7 to 10 when enabling and zeros when
        /// disabling. Returns SendData's result, or false when no sender is set.
        /// </summary>
        public bool SetDeviceHeartbeat(uint heartbeattime,bool heartbeatstate)
        {
           
               
            if (SendData != null)
            {
                byte[] address = DataConvert.UInt32ToBytes(Address);
                if (heartbeatstate == true)
                {
                    byte[] time = DataConvert.UInt32ToBytes(heartbeattime);
                    return SendData(new byte[13] { 0x88, address[0], address[1], address[2], address[3], 0x01, (byte)DeviceModel, time[0], time[1], time[2], time[3], 0x00, 0x00 });

                }
                else
                    return SendData(new byte[13] { 0x88, address[0], address[1], address[2], address[3], 0x01, (byte)DeviceModel, 0, 0, 0, 0, 0, 0 });

            }
            else return false;

        }
        /// <summary>
        /// Sends command 0x09 and returns SendData's result, or false when there is no sender. The
        /// task fields are left unchanged.
        /// </summary>
        public bool SetDeviceDisplayEnd()
        {
            if (SendData != null)
            {
                byte[] address = DataConvert.UInt32ToBytes(Address);
                return SendData(new byte[13] { 0x88, address[0], address[1], address[2], address[3], 0x09, (byte)DeviceModel, 0, 0, 0, 0, 0, 0 });

            }
            else return false;
        }
        /// <summary>
        /// The frame is still addressed to the current address, with the new one in bytes 7 to 10.
        /// Address itself changes only when a D0 or D3 tag answers with a 0x8A reply.
        /// </summary>
        public void ModifyAddress(uint newaddress)
        {
            if (SendData != null)
            {
                byte[] address = DataConvert.UInt32ToBytes(Address);
                byte[] values = DataConvert.UInt32ToBytes(newaddress);
                SendData(new byte[13] { 0x88, address[0], address[1], address[2], address[3], 0x0A, (byte)DeviceModel, values[0], values[1], values[2], values[3], 0, 0 });
            }
        }
    }
  
    /// <summary>
    /// 声光报警器状态
    /// </summary>
    public enum WarningTyep
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Sound-and-light alarm made by address alone: its model is LEAN_TW_6L, by which the
    /// gateway tells alarms from tags.
    /// </summary>
    public partial class AlramLightInfo
    {
        public string BtText { get; set; }
        /// <summary>
        /// 声音灯光报警器
        /// </summary>
        /// <param name="address">设备地址</param>
        /// <param name="shelfname">所在区域名称</param>
        public AlramLightInfo( uint address,string shelfname = "未设置")
            : this(DeviceType.LEAN_TW_6L, address, shelfname)
        {
        }
    }
}
