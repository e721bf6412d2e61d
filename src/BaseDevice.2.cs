using System;
using System.Collections.Concurrent;
using HPSocket;
using HPSocket.Tcp;
using System.ComponentModel;


namespace NORROTIA.T38TagLibrary
{
    /// <summary>
    /// Shared base for polled devices: the events raised by the OnLineState, HeartbeatState and
    /// CurrentVersion setters, and the offline limit.
    /// </summary>
    public partial class BaseDevice
    {
        /// <summary>
        /// 心跳检测计时
        /// </summary>
        protected int HeartbeatCount = 0;

        public event Action<BaseDevice,bool> OnConnectState;

        public event Action<BaseDevice,bool> OnHeartbeatState;
        public event Action<BaseDevice,string> OnVersionState;

        /// <summary>
        /// 库位通讯超时时间
        /// </summary>
        public int OffLineTime { get; set; } = 10;
    }
}
