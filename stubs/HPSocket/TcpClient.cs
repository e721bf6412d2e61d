// Stand-in for HPSocket's TCP client, which no registry here serves: a small replacement over
// System.Net.Sockets with only the members that NORROTIA.T38TagLibrary calls.
using System;
using System.Net.Sockets;
using System.Threading;

namespace HPSocket
{
    /// <summary>
    /// The client that raised an event.
    /// </summary>
    public interface IClient
    {
    }

    /// <summary>
    /// What an event handler returns.
    /// </summary>
    public enum HandleResult
    {
        Ok
    }

    /// <summary>
    /// What the connection was doing when it closed.
    /// </summary>
    public enum SocketOperation
    {
        Connect,
        Receive,
        Close
    }
}

namespace HPSocket.Tcp
{
    /// <summary>
    /// A TCP client whose connection runs on a background thread. The same object can connect
    /// again after a close, but not after Dispose.
    /// </summary>
    public class TcpClient : IClient, IDisposable
    {
        private Socket _Socket;
        private bool _Disposed;

        public event Func<IClient, HandleResult> OnConnect;
        public event Func<IClient, SocketOperation, int, HandleResult> OnClose;
        public event Func<IClient, byte[], HandleResult> OnReceive;
        public event Func<IClient, byte[], HandleResult> OnSend;

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Returns at once. A connection raises OnConnect, then OnReceive for each chunk read;
        /// a failed connect, the peer closing or Stop raises OnClose.
        /// </summary>
        public void Connect(string ip, ushort port)
        {
            if (_Disposed) throw new ObjectDisposedException(nameof(TcpClient));
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _Socket = socket;
            new Thread(() => Run(socket, ip, port)) { IsBackground = true }.Start();
        }

        private void Run(Socket socket, string ip, ushort port)
        {
            var operation = SocketOperation.Connect;
            int errorCode = 0;
            try
            {
                socket.Connect(ip, port);
                IsConnected = true;
                OnConnect?.Invoke(this);
                operation = SocketOperation.Receive;
                var buffer = new byte[4096];
                int count;
                while ((count = socket.Receive(buffer)) > 0)
                {
                    var data = new byte[count];
                    Array.Copy(buffer, data, count);
                    OnReceive?.Invoke(this, data);
                }
            }
            catch (Exception ex)
            {
                errorCode = (ex as SocketException)?.ErrorCode ?? 0;
            }
            if (_Socket == socket) IsConnected = false;
            socket.Close();
            OnClose?.Invoke(this, operation, errorCode);
        }

        /// <summary>
        /// Writes the first length bytes and raises OnSend. False when not connected or the write
        /// fails.
        /// </summary>
        public bool Send(byte[] data, int length)
        {
            var socket = _Socket;
            if (!IsConnected || socket == null) return false;
            try
            {
                lock (socket) socket.Send(data, 0, length, SocketFlags.None);
            }
            catch (Exception)
            {
                return false;
            }
            var sent = new byte[length];
            Array.Copy(data, sent, length);
            OnSend?.Invoke(this, sent);
            return true;
        }

        /// <summary>
        /// Closes the connection; its thread then raises OnClose.
        /// </summary>
        public void Stop()
        {
            var socket = _Socket;
            if (socket == null) return;
            IsConnected = false;
            try { socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            socket.Close();
        }

        public void Dispose()
        {
            Stop();
            _Disposed = true;
        }
    }
}
