using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Tests run one at a time: under Mono here, a run whose classes started together once failed
// every test with "Method has zero rva".
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NORROTIA.T38TagLibrary.Tests
{
    /// <summary>
    /// A gateway on loopback for a GatewayController with the given devices: it records each frame
    /// the library sends and sends back the bytes a test chooses.
    /// </summary>
    sealed class Peer : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        public readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly BlockingCollection<byte[]> Frames = new BlockingCollection<byte[]>();
        public readonly ManualResetEventSlim Closed = new ManualResetEventSlim();
        public readonly GatewayController Gateway;
        TcpClient Client;

        public Peer(params BaseDevice[] devices)
        {
            Listener.Start();
            Gateway = new GatewayController("127.0.0.1", (ushort)((IPEndPoint)Listener.LocalEndpoint).Port);
            foreach (var device in devices) Gateway.Devices.Add(device);
        }

        public Peer Connect()
        {
            Gateway.Connect();
            Accept();
            Until(() => Gateway.IsConnected, "the library's side of the connection");
            return this;
        }

        public void Accept()
        {
            var accept = Listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(Timeout), "the library did not connect");
            Client = accept.Result;
            Closed.Reset();
            while (Frames.TryTake(out _)) { }
            var stream = Client.GetStream();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var frame = new byte[13];
                        for (int read = 0, count; read < 13; read += count)
                            if ((count = stream.Read(frame, read, 13 - read)) == 0) return;
                        Frames.Add(frame);
                    }
                }
                catch (Exception) { }
                finally { Closed.Set(); }
            }) { IsBackground = true }.Start();
        }

        public void Send(params byte[] bytes) => Client.GetStream().Write(bytes, 0, bytes.Length);

        public void Drop() => Client.Close();

        /// <summary>
        /// The next frame sent to this address with this function code; other frames, such as polls,
        /// are passed over.
        /// </summary>
        public byte[] Next(uint address, byte code)
        {
            for (var end = DateTime.Now + Timeout; DateTime.Now < end;)
                if (Frames.TryTake(out byte[] frame, 100) && frame[5] == code && DataConvert.BytesToInt32(frame.Skip(1).Take(4).ToArray()) == address) return frame;
            throw new TimeoutException("no frame with code " + code.ToString("X2") + " to " + address);
        }

        /// <summary>
        /// True when no frame with this code comes within a second.
        /// </summary>
        public bool Quiet(byte code)
        {
            while (Frames.TryTake(out byte[] frame, 1000))
                if (frame[5] == code) return false;
            return true;
        }

        public void Dispose()
        {
            Gateway.DisConnect();
            Client?.Close();
            Listener.Stop();
        }

        /// <summary>
        /// A 13-byte frame from the device at this address: function code, device byte, then data.
        /// </summary>
        public static byte[] Frame(uint address, byte code, byte device, params byte[] data)
        {
            var frame = new byte[13];
            frame[0] = 0x88;
            DataConvert.UInt32ToBytes(address).CopyTo(frame, 1);
            frame[5] = code;
            frame[6] = device;
            data.CopyTo(frame, 7);
            return frame;
        }

        public static void Until(Func<bool> condition, string what)
        {
            var end = DateTime.Now + Timeout;
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        public static T Take<T>(BlockingCollection<T> events, string what)
        {
            Assert.True(events.TryTake(out T item, Timeout), "timed out waiting for " + what);
            return item;
        }
    }
}
