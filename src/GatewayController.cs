/*
 * Keeps a TCP link to one gateway at Ip:Port and routes traffic between it and the CAN devices
 * held in Devices. Connect attaches the client's events and sets up a 3-second one-shot timer. On
 * connect, two background loops start: one drains queued 13-byte frames and hands each to the
 * device whose address and model match, and the other polls every device's state.
 * TcpClient_OnReceive splits incoming bytes into frames and queues them, so parsing runs off the
 * socket callback. On close, devices are marked offline and the timer keeps retrying while a ping
 * succeeds, until DisConnect stops it.
 */
using HPSocket;
using HPSocket.Tcp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace NORROTIA.T38TagLibrary
{
    /// <summary>
    /// All public events are raised through Task.Run, so subscribers run on pool threads rather
    /// than on the socket callback or the loop threads, and they may run in any order.
    /// </summary>
    public class GatewayController
    {

        #region 事件
        //连接状态
        public event Action<GatewayController, bool> OnConnectStateEventHandler;

        //接收数据
        public event Action<GatewayController, byte[]> OnReceiveEventHandler;

        //发送数据
        public event Action<GatewayController, byte[]> OnSendEventHandler;

        //异常
        public event Action<GatewayController, Exception> OnExceptionEventHandler;
        #endregion

        #region 属性
        //网关断开计时器
        private System.Timers.Timer DisConnectTimer { get; set; }

        //扫描取消令牌
        private CancellationTokenSource Scan_CTS { get; set; }

        //缓存取消令牌
        private CancellationTokenSource ReceiveBuffer_CTS { get; set; }

        //网关对象
        private TcpClient _TcpClient { get; set; }

        //网关guid
        public string Guid { get; set; }

        //网络状态
        public string NetWorkState { get; set; }

        //网关IP
        public string Ip { get; set; }

        //网关端口
        public ushort Port { get; set; }

        //是否连接
        public bool IsConnected { get; set; }

        //设备列表
        public BindingList<BaseDevice> Devices => m_CanDevices;
        #endregion

        #region 变量
        //缓存池
        readonly List<byte> ReceiveBuffer = new List<byte>();

        //缓存队列
        readonly ConcurrentQueue<byte[]> ReceiveBuffers = new ConcurrentQueue<byte[]>();

        //CAN设备列表
        private readonly BindingList<BaseDevice> m_CanDevices = new BindingList<BaseDevice>();
        #endregion

        #region 构造函数
        /// <summary>
        /// 网关控制器
        /// </summary>
        /// <param name="ip">网关IP</param>
        /// <param name="port">网关端口</param>
        public GatewayController(string ip, ushort port)
        {
            //初始化属性
            Guid = System.Guid.NewGuid().ToString();
            Ip = ip;
            Port = port;

            //初始化CAN设备集合事件
            m_CanDevices.ListChanged += CanDevices_ListChanged;

            // One client serves every connect and reconnect until DisConnect, which replaces it.
            _TcpClient = new TcpClient();

            // The timer is only created here; Connect gives it its handler, a 3000 ms interval and
            // one-shot mode, and only the close handler or its own retry starts it.
            DisConnectTimer = new System.Timers.Timer();
        }

        /// <summary>
        /// 网关控制器
        /// </summary>
        /// <param name="ip">网关IP</param>
        /// <param name="port">网关端口</param>
        public GatewayController(IPAddress ip, ushort port)
        {
            //初始化属性
            Guid = System.Guid.NewGuid().ToString();
            // A null ip throws here on ToString, before the device list, client or timer are set
            // up.
            Ip = ip.ToString();
            Port = port;

            //初始化CAN设备集合事件
            m_CanDevices.ListChanged += CanDevices_ListChanged;

            // Both overloads must do the same setup, because Connect and DisConnect use the client
            // and timer without creating them.
            _TcpClient = new TcpClient();

            DisConnectTimer = new System.Timers.Timer();
        }


        //CAN设备集合改变时
        private void CanDevices_ListChanged(object sender, ListChangedEventArgs e)
        {
            try
            {
                // Only additions are handled, so removals, including the duplicate removals below,
                // fall through the switch.
                switch (e.ListChangedType)
                {
                    //CAN设备列表添加时
                    case ListChangedType.ItemAdded:

                        //获取最后添加的CAN设备
                        var device = (sender as BindingList<BaseDevice>)[e.NewIndex];

                        //移除重复的设备
                        if (Devices.Count(p => p.Address == device.Address) > 1)
                        {
                            // Example: when a device with address 5 exists and a new one with
                            // address 5 is added, the count is 2 and the older one (different
                            // Guid) is removed, so the newest entry wins.
                            var list = Devices.Where(p => p.Address == device.Address && p.Guid != device.Guid).ToList();
                            for (int i = 0; i < list.Count; i++)
                                Devices.Remove(list[i]);
                        }

                        //设置CAN设备委托
                        device.ControllerInfo = string.Format("{0}:{1}", Ip, Port);
                        device.ControllerGuid = Guid;
                        // The delegate reads the _TcpClient field when it is called, so after
                        // DisConnect swaps in a new client, devices send through the new one.
                        device.SendData = p => _TcpClient.Send(p, p.Length);
                        break;
                }
            }
            catch (Exception ex)
            {
                Task.Run(() => OnExceptionEventHandler?.Invoke(this, ex));
            }
        }
        #endregion

        #region 方法
        /// <summary>
        /// 连接
        /// </summary>
        public void Connect()
        {
            try
            {
                // Handlers are attached before Connect is called, so a connection that completes
                // at once still reaches TcpClient_OnConnect.
                _TcpClient.OnConnect += TcpClient_OnConnect;
                _TcpClient.OnClose += TcpClient_OnClose;
                _TcpClient.OnReceive += TcpClient_OnReceive;
                _TcpClient.OnSend += _TcpClient_OnSend;

                DisConnectTimer.Elapsed += ConnectTimer_Elapsed;
                DisConnectTimer.Interval = 3000;
                // With AutoReset off, the timer fires once per Start, and ConnectTimer_Elapsed
                // starts it again only while the client is still unconnected.
                DisConnectTimer.AutoReset = false;

                // The ping result is stored here but does not gate this first attempt. Later
                // retries connect only when the result is the success string.
                NetWorkState = PingHostNetWork(Ip);
                _TcpClient.Connect(Ip, Port);
            }
            catch (Exception ex)
            {
                Task.Run(() => OnExceptionEventHandler?.Invoke(this, ex));
            }
        }


        /// <summary>
        /// 断开
        /// </summary>
        public void DisConnect()
        {
            try
            {
                // Stopping the timer first keeps a pending retry from reconnecting while the
                // client is being torn down.
                DisConnectTimer?.Stop();

                // Both loops see the cancellation at their next check; the scan loop can take
                // about a second to notice.
                Scan_CTS?.Cancel();

                ReceiveBuffer_CTS?.Cancel();

                _TcpClient.OnConnect -= TcpClient_OnConnect;
                _TcpClient.OnClose -= TcpClient_OnClose;
                _TcpClient.OnReceive -= TcpClient_OnReceive;
                _TcpClient.OnSend -= _TcpClient_OnSend;


                DisConnectTimer.Elapsed -= ConnectTimer_Elapsed;

                _TcpClient?.Stop();

                _TcpClient?.Dispose();

                // As the close above reaches no handler, its steps run here, and the reconnect
                // timer they start is stopped again. A new client serves the next Connect.
                if (IsConnected) TcpClient_OnClose(_TcpClient, SocketOperation.Close, 0);
                DisConnectTimer.Stop();
                _TcpClient = new TcpClient();
            }
            catch (Exception ex)
            {
                // An exception at any step skips the remaining steps, so a failure in Stop or
                // Dispose leaves the old client in the field.
                Task.Run(() => OnExceptionEventHandler?.Invoke(this, ex));
            }
        }

        //连接计时器
        private void ConnectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            DisConnectTimer.Stop();

            NetWorkState = PingHostNetWork(Ip);

            // Three cases: if the ping succeeds and the client is unconnected, it connects, and
            // OnConnect then stops the timer. If the ping fails, the timer restarts for another
            // try 3 s later. If the client is already connected, nothing restarts and the retry
            // cycle ends.
            if (NetWorkState == "网络正常" && !_TcpClient.IsConnected)
            {
                _TcpClient.Connect(Ip, Port);
            }
            else
            {
                if (!_TcpClient.IsConnected)
                {
                    DisConnectTimer.Start();
                }
            }
        }

        //判断IP地址是否有响应
        private string PingHostNetWork(string hostip, int outime = 1000)
        {
            try
            {
                using (Ping pingSender = new Ping())
                {
                    // TTL 64 with don't-fragment set, sending the fixed 32-byte payload with the
                    // default 1000 ms timeout.
                    PingOptions options = new PingOptions(64, true);
                    byte[] buffer = Encoding.ASCII.GetBytes("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa");
                    PingReply reply = pingSender.Send(hostip, outime, buffer, options);

                    // Any status other than success or timeout falls to the third string, for
                    // example an unreachable host. Only the success string lets the timer
                    // reconnect.
                    switch (reply.Status)
                    {
                        case IPStatus.Success:
                            return "网络正常";

                        case IPStatus.TimedOut:
                            return "网络超时";

                        default:
                            return "网络断线";
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception, such as a host name that cannot be resolved, is reported and
                // yields a fourth string. That string also blocks reconnecting but keeps the timer
                // cycling.
                Task.Run(() => OnExceptionEventHandler?.Invoke(this, ex));

                return "网络异常";
            }
        }

        /// <summary>
        /// 网关对象连接事件
        /// </summary>
        /// <param name="sender">网关对象</param>
        private HandleResult TcpClient_OnConnect(IClient sender)
        {
            // Stopping the timer ends the retry cycle once the connection is up.
            DisConnectTimer.Stop();

            IsConnected = true;

            Task.Run(() => OnConnectStateEventHandler?.Invoke(this, true));

            // Each connect starts fresh loops with new token sources, while OnClose cancels the
            // previous connection's loops.
            ReceiveDatasProcessing();

            ScanDevice();

            return HandleResult.Ok;
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        private HandleResult _TcpClient_OnSend(IClient sender, byte[] data)
        {
            // Subscribers get the sent bytes asynchronously, so a slow handler does not hold up
            // the send callback.
            Task.Run(() => OnSendEventHandler?.Invoke(this, data));

            return HandleResult.Ok;
        }

        /// <summary>
        /// 网关对象接收数据事件
        /// </summary>
        /// <param name="sender">网关对象</param>
        /// <param name="data">接收的数据</param>
        private HandleResult TcpClient_OnReceive(IClient sender, byte[] data)
        {
            // A received chunk that starts with 0xAA and ends with 0x55 is dropped whole and never
            // reaches the buffer.
            if (data[0] == 0xAA && data[data.Length - 1] == 0x55)
            {
                return HandleResult.Ok;
            }

            // Bytes build up across calls, because one frame can be split between receives and
            // several frames can arrive in one.
            ReceiveBuffer.AddRange(data);

            //数据不少于13字节
            while (!(ReceiveBuffer.Count < 13))
            {
                //匹配数据头
                if (ReceiveBuffer[0] == 0x88)
                {
                    // Example: 30 buffered bytes starting with 0x88 give one 13-byte frame and
                    // leave 17. A following non-0x88 byte is dropped one at a time until a 0x88
                    // leads or fewer than 13 bytes remain, which then wait for the next receive.
                    ReceiveBuffers.Enqueue(ReceiveBuffer.GetRange(0, 13).ToArray());

                    ReceiveBuffer.RemoveRange(0, 13);
                }
                else
                {
                    // Resync looks only at the 0x88 header byte, so the first 0x88 after the
                    // dropped bytes starts the next frame.
                    ReceiveBuffer.RemoveAt(0);
                }
            }
            return HandleResult.Ok;
        }

        /// <summary>
        /// 网关对象关闭事件
        /// </summary>
        /// <param name="sender">网关对象</param>
        private HandleResult TcpClient_OnClose(IClient sender, SocketOperation socketOperation, int errorCode)
        {
            // Both loops are cancelled first; they stop at their next token check.
            Scan_CTS?.Cancel();

            ReceiveBuffer_CTS?.Cancel();

            //设置所有设备状态
            for (int i = Devices.Count - 1; i >= 0; i--)
            {
                // Only devices that are online get SetConnectState(false), so a device that is
                // already offline gets no repeated state change.
                if (Devices[i].OnLineState)
                    Devices[i].SetConnectState(false);
            }

            IsConnected = false;

            Task.Run(() => OnConnectStateEventHandler?.Invoke(this, false));

            // This starts the 3000 ms retry cycle. DisConnect calls this handler directly and then
            // stops the timer again.
            DisConnectTimer.Start();

            return HandleResult.Ok;
        }

        /// <summary>
        /// 扫描设备
        /// </summary>
        private void ScanDevice()
        {
            // A new token source is created on every connect. Each task keeps its own token, so a
            // task from an earlier connection stops even after a reconnect has made a new source.
            Scan_CTS = new CancellationTokenSource();
            CancellationToken token = Scan_CTS.Token;

            // The token passed here only keeps the task from starting if it is cancelled first;
            // once running, the loop checks the token itself.
            Task.Factory.StartNew(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        //进行扫描操作
                        if (Devices.Count > 0)
                        {
                            // Devices.Count is read again on each step, so devices added or
                            // removed during a pass are seen. Example: 10 devices take about 600
                            // ms per pass, followed by a 5 s pause.
                            for (int j = 0; j < Devices.Count; j++)
                            {
                                //扫描设备状态
                                Devices[j].ReadDeviceState();

                                Thread.Sleep(60);
                            }

                            // Splitting the 5 s pause into one-second sleeps with checks between
                            // them lets cancellation end the loop within about a second.
                            Thread.Sleep(1000);

                            if (token.IsCancellationRequested)
                                return;

                            Thread.Sleep(1000);

                            if (token.IsCancellationRequested)
                                return;

                            Thread.Sleep(1000);

                            if (token.IsCancellationRequested)
                                return;

                            Thread.Sleep(1000);

                            if (token.IsCancellationRequested)
                                return;

                            Thread.Sleep(1000);
                        }
                        else
                            Thread.Sleep(1000);

                    }
                    catch (Exception)
                    {

                        // Any exception from polling is swallowed; the loop pauses 3 s and carries
                        // on until cancelled.
                        Thread.Sleep(3000);
                    }
                }
            }, token);
        }

        /// <summary>
        /// 处理接收到的数据
        /// </summary>
        private void ReceiveDatasProcessing()
        {
            ReceiveBuffer_CTS = new CancellationTokenSource();
            CancellationToken token = ReceiveBuffer_CTS.Token;

            Task.Factory.StartNew(() =>
            {
                // This loop is the only consumer of ReceiveBuffers, so frames are parsed in the
                // order they were queued.
                while (!token.IsCancellationRequested)
                {
                    if (ReceiveBuffers.Count > 0)
                    {
                        // TcpClient_OnReceive only queues 13-byte arrays that begin with 0x88, so
                        // the else branch discards only entries put in the queue some other way.
                        if (ReceiveBuffers.TryPeek(out byte[] buffers) && buffers[0] == 0x88 && buffers.Length >= 13)
                        {
                            if (ReceiveBuffers.TryDequeue(out byte[] buffer))
                            {
                                // The raw frame goes to subscribers asynchronously while parsing
                                // runs on this loop, so both can read the same array at the same
                                // time.
                                Task.Run(() => OnReceiveEventHandler?.Invoke(this, buffer));
                                ReceiveDataParsing(buffer);
                            }
                        }
                        else
                        {
                            ReceiveBuffers.TryDequeue(out byte[] removes);
                        }
                        // The loop sleeps 1 ms between frames and 100 ms when the queue is empty,
                        // so a burst of N frames takes at least N ms to drain.
                        Thread.Sleep(1);
                    }
                    else
                        Thread.Sleep(100);
                }

            }, token);
        }

        /// <summary>
        ///  解析接收到的数据
        /// </summary>
        private void ReceiveDataParsing(byte[] Recvbuffer)
        {
            try
            {
                // Bytes 1–4 carry the device address; their byte order is whatever
                // DataConvert.BytesToInt32 uses.
                int add = DataConvert.BytesToInt32(new byte[] { Recvbuffer[1], Recvbuffer[2], Recvbuffer[3], Recvbuffer[4] });

                // The model is matched on the high nibble of byte 6: for example 0x23 & 0xF0 =
                // 0x20, compared with the device model's byte value. Frames with no matching
                // device are dropped silently.
                var device = m_CanDevices.FirstOrDefault(p => p.Address == add && (byte)p.DeviceModel == (byte)(Recvbuffer[6] & 0xF0));

                if (device != null)
                    device.CommandParsing(Recvbuffer);
            }
            catch (Exception ex)
            {

                Task.Run(() => OnExceptionEventHandler?.Invoke(this, ex));
            }
        }
        #endregion

        #region 接口操作



        /// <summary>
        /// 获取所有的T38标签信息
        /// </summary>
        public List<T38TagInfo> GetAllT38TagInfos()
        {
            // Every non-LEAN_TW_6L device is cast with as, so one that is not a T38TagInfo adds a
            // null entry. The loop runs backwards, so the list comes out in reverse order of
            // Devices.
            List<T38TagInfo> tagInfos = new List<T38TagInfo>();

            for (int i = Devices.Count - 1; i >= 0; i--)
            {
                if (Devices[i].DeviceModel != DeviceType.LEAN_TW_6L)
                    tagInfos.Add(Devices[i] as T38TagInfo);
            }

            return tagInfos;
        }

        /// <summary>
        /// 获取所有的声光报警器
        /// </summary>
        public List<AlramLightInfo> GetAllAlarmlights()
        {
            List<AlramLightInfo> alarmlight = new List<AlramLightInfo>();

            for (int i = Devices.Count - 1; i >= 0; i--)
            {
                // Only LEAN_TW_6L devices are taken, in reverse order, and a failed cast adds
                // null.
                if (Devices[i].DeviceModel == DeviceType.LEAN_TW_6L)
                    alarmlight.Add(Devices[i] as AlramLightInfo);
            }

            return alarmlight;
        }

        /// <summary>
        /// 创建标签用户接口
        /// </summary>
        /// <param name="address">标签地址</param>
        public IT38TagUserCmd GetIT38TagUserCmd(uint address)
        {
            // Exists runs on a snapshot, then FirstOrDefault searches the live list again. The
            // result is null when no device matches or when the match does not implement
            // IT38TagUserCmd.
            if (Devices.ToList().Exists(p => p.DeviceModel != DeviceType.LEAN_TW_6L && p.Address == address))
                return Devices.FirstOrDefault(p => p.DeviceModel != DeviceType.LEAN_TW_6L && p.Address == address) as IT38TagUserCmd;
            else
                return null;
        }


        /// <summary>
        /// 创建声光报警器用户接口
        /// </summary>
        /// <param name="address">标签地址</param>
        public IAlramLightUserCmd GetIAlramLightUserCmd(uint address)
        {
            // Same two-step lookup restricted to LEAN_TW_6L, which returns null on no match or a
            // failed cast.
            if (Devices.ToList().Exists(p => p.DeviceModel == DeviceType.LEAN_TW_6L && p.Address == address))
                return Devices.FirstOrDefault(p => p.DeviceModel == DeviceType.LEAN_TW_6L && p.Address == address) as IAlramLightUserCmd;
            else
                return null;
        }

        /// <summary>
        /// 获取所有T38类型标签控制接口
        /// </summary>
        public List<IT38TagUserCmd> GetAllIT38TagUserCmd()
        {
            List<IT38TagUserCmd> tagUser = new List<IT38TagUserCmd>();

            for (int i = Devices.Count - 1; i >= 0; i--)
            {
                // Built in reverse order of Devices, and a device without the interface becomes a
                // null entry.
                if (Devices[i].DeviceModel != DeviceType.LEAN_TW_6L)
                    tagUser.Add(Devices[i] as IT38TagUserCmd);
            }

            return tagUser;
        }

        /// <summary>
        /// 获取所有的声光报警器控制接口
        /// </summary>
        public List<IAlramLightUserCmd> GetAllIAlramLightUserCmd()
        {
            List<IAlramLightUserCmd> alramlight = new List<IAlramLightUserCmd>();

            for (int i = Devices.Count - 1; i >= 0; i--)
            {
                // Same reverse walk, keeping only LEAN_TW_6L devices.
                if (Devices[i].DeviceModel == DeviceType.LEAN_TW_6L)
                    alramlight.Add(Devices[i] as IAlramLightUserCmd);
            }

            return alramlight;
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="datas">数据包</param>
        /// <param name="outtime">超时时间，默认20毫秒</param>
        public bool SendData(byte[] datas, int outtime = 20)
        {
            // A null datas throws here. The sleep runs whether or not the send succeeded, so
            // back-to-back calls are spaced at least outtime ms apart (20 by default).
            var result = _TcpClient.Send(datas, datas.Length);
            Thread.Sleep(outtime);
            return result;
        }
        #endregion
    }
}
