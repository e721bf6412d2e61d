/*
 * Base for addressable devices. It holds identity and status properties, each of which raises
 * PropertyChanged only when its value actually changes, plus the SendData delegate that subclasses
 * transmit frames through. Subclasses implement the abstract send and parse methods. The owner
 * sets SendData, calls the Read methods to poll, and passes each received frame to CommandParsing.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace NORROTIA.T38TagLibrary
{
    public abstract partial class BaseDevice : INotifyPropertyChanged
    {
        #region 属性
        /// <summary>
        /// 设备类型
        /// </summary>
        public abstract DeviceType DeviceModel { get; }

        private string _ControllerInfo = "未配置";
        /// <summary>
        /// 控制器信息
        /// </summary>
        public string ControllerInfo
        {
            get { return _ControllerInfo; }
            set
            {
                if (value != _ControllerInfo)
                {
                    _ControllerInfo = value;
                    PropertyChangedEvent("ControllerInfo");
                }
            }
        }

        private string _ControllerGuid;
        /// <summary>
        /// 控制器guid
        /// </summary>
        public string ControllerGuid
        {
            get { return _ControllerGuid; }
            set
            {
                if (value != _ControllerGuid)
                {
                    _ControllerGuid = value;
                    PropertyChangedEvent("ControllerGuid");
                }
            }
        }
        private string _DeviceGuid;
        /// <summary>
        /// 设备guid
        /// </summary>
        public string Guid
        {
            get { return _DeviceGuid; }
            set
            {
                if (value != _DeviceGuid)
                {
                    _DeviceGuid = value;
                    PropertyChangedEvent("Guid");
                }
            }
        }

        /// <summary>
        /// AlramLightInfo writes this value big-endian into bytes 1 to 4 of each frame it sends.
        /// </summary>
        private UInt32 _Address;
        /// <summary>
        /// 二维码地址
        /// </summary>
        public UInt32 Address
        {
            get { return _Address; }
            set
            {
                if (value != _Address)
                {
                    _Address = value;
                    PropertyChangedEvent("Address");
                }
            }
        }

        /// <summary>
        /// 设备连接状态
        /// </summary>
        private bool _OnLineState = false;
        /// <summary>
        /// Virtual so a subclass can override it. A change raises PropertyChanged synchronously and
        /// OnConnectState later on the thread pool, so OnConnectState handlers may run after the
        /// caller has moved on.
        /// </summary>
        public virtual bool OnLineState
        {
            get { return _OnLineState; }
            set
            {
                if (value != _OnLineState)
                {
                    _OnLineState = value;
                    PropertyChangedEvent("OnLineState");
                    Task.Run(() => OnConnectState?.Invoke(this, value));
                }
            }
        }

        private string _ShelfName = "未定义";
        /// <summary>
        /// 货架名称
        /// </summary>
        public string ShelfName
        {
            get { return _ShelfName; }
            set
            {
                if (value != _ShelfName)
                {
                    _ShelfName = value;
                    PropertyChangedEvent("ShelfName");
                }
            }
        }

        /// <summary>
        /// Starts as 未知. A change raises PropertyChanged at once and OnVersionState with the new
        /// text on the thread pool.
        /// </summary>
        private string _CurrentVersion = "未知";
        /// <summary>
        /// 当前设备的版本
        /// </summary>
        public string CurrentVersion
        {
            get { return _CurrentVersion; }
            set
            {
                if (value != _CurrentVersion)
                {
                    _CurrentVersion = value;
                    PropertyChangedEvent("CurrentVersion");
                    Task.Run(() => OnVersionState?.Invoke(this, value));
                }
            }
        }

        /// <summary>
        /// 当前连接状态下正常数据通信的标识
        /// </summary>
        private bool _HeartbeatState = false;
        /// <summary>
        /// As with OnLineState, a change notifies PropertyChanged synchronously and
        /// OnHeartbeatState later on the thread pool.
        /// </summary>
        public bool HeartbeatState
        {
            get { return _HeartbeatState; }
            set
            {
                if (value != _HeartbeatState)
                {
                    _HeartbeatState = value;
                    PropertyChangedEvent("HeartbeatState");
                    Task.Run(() => OnHeartbeatState?.Invoke(this, value));
                }
            }
        }

        /// <summary>
        /// 读取设备次数
        /// </summary>
        public int ReadDeviceCount = 0;

        /// <summary>
        /// Set by the owner to transmit one frame. The send methods in AlramLightInfo send nothing
        /// while it is null.
        /// </summary>
        public Func<Byte[], bool> SendData;

        #region  下发与接收数据处理模块

        /// <summary>
        /// 设置设备的连接状态
        /// </summary>
        /// <param name="connectstate"></param>
        public abstract void SetConnectState(bool connectstate);

        /// <summary>
        /// 接收到数据的处理方式
        /// </summary>
        /// <param name="recvbuffer"></param>
        public abstract void CommandParsing(byte[] recvbuffer);

        /// <summary>
        /// 读设备状态
        /// </summary>
        public abstract void ReadDeviceState();

        /// <summary>
        /// 读传感器状态
        /// </summary>
        public abstract void ReadSensorState();
        /// <summary>
        /// Requests the device version. In AlramLightInfo the reply sets CurrentVersion.
        /// </summary>
        public abstract void ReadCurrentVersion();

        /// <summary>
        /// 更新设备显示状态
        /// </summary>
        public abstract void WriteDeviceDisplayState();

        #endregion

        #endregion
        #region 属性变更事件
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged synchronously on the caller's thread. The name must match the
        /// property name exactly for listeners that filter by name.
        /// </summary>
        public void PropertyChangedEvent(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

    }
}
