using System;
using System.Collections.Concurrent;
using HPSocket;
using HPSocket.Tcp;
using System.ComponentModel;


namespace NORROTIA.T38TagLibrary
{
    /// <summary>
    /// Shared base for polled devices. SendData must be set before any command is sent, and while
    /// it is null every send is silently skipped.
    /// </summary>
    public class BaseDevice
    {
       
        /// <summary>
        /// 调用上层模块进行数据发送
        /// </summary>
        public Func<byte[], bool> SendData { get; set; }
        
        /// <summary>
        /// Counts polls sent since the last reply. Subclasses reset it on every reply and compare
        /// it against their offline limit.
        /// </summary>
        protected int ReadDeviceCount = 0;
        /// <summary>
        /// 心跳检测计时
        /// </summary>
        protected int HeartbeatCount = 0;
        /// <summary>
        /// 设备外部型号
        /// </summary>
        public virtual DeviceType DeviceModel { get; }
        public string Guid { get; set; }
        /// <summary>
        /// 在线状态
        /// </summary>
        private bool _OnLineState = false;
        public bool OnLineState
        {
            get { return _OnLineState; }
            // Every assignment raises the event, even when the value is unchanged. The handler
            // runs on a thread-pool thread through BeginInvoke.
            set { _OnLineState = value; OnConnectState?.BeginInvoke(this, value,null,null); }
        }
      
        public event Action<BaseDevice,bool> OnConnectState;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void PropertyChangedEvent(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// 控制器地址
        /// </summary>
        public uint Address { get; set; }
       
      
        private string _CurrentVersion = "";
        /// <summary>
        /// 当前控制器版本
        /// </summary>
        public string CurrentVersion
        {
            get { return _CurrentVersion; }
            // Assigning the version raises OnVersionState even if the text is the same.
            set { _CurrentVersion = value;OnVersionState?.BeginInvoke(this,value,null,null); }
        }
       
        
        private bool _HeartbeatState = false;
        /// <summary>
        /// 通讯心跳状态
        /// </summary>
        public bool HeartbeatState
        {
            get { return _HeartbeatState; }
            set { _HeartbeatState = value;OnHeartbeatState?.BeginInvoke(this,value,null,null); }
        }
        public event Action<BaseDevice,bool> OnHeartbeatState;
        public event Action<BaseDevice,string> OnVersionState;
        /// <summary>
        /// 层架名称
        /// </summary>
        public string ShelfName { get; set; } = "";


        /// <summary>
        /// 库位通讯超时时间
        /// </summary>
        public int OffLineTime { get; set; } = 10;

        public virtual void SetConnectState(bool connectstate)
        {
            this.OnLineState = connectstate;
           

            // Going offline raises the event twice: once from the OnLineState setter and once
            // here.
            if (connectstate == false)
            {
                OnConnectState?.BeginInvoke(this, false, null, null);
            }
        }
        /// <summary>
        /// 读区控制器显示和按键等状态
        /// </summary>

        public virtual void ReadDeviceState()
        {
        }
        /// <summary>
        /// 查询传感器状态
        /// </summary>
        public virtual  void ReadSensorState()
        {
        }

        public virtual void ReadCurrentVersion()
        {
        }
        public virtual void CommandParsing(byte[] Recvbuffer)
        {

           
        }
        
        /// <summary>
        /// 设置灯光状态
        /// </summary>
        public virtual void WriteDeviceDisplayState()
        {
        }
    }
}
