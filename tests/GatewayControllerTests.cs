/*
 * Tests GatewayController against a loopback Peer. The tests cover connecting and reconnecting
 * after the peer drops the socket, retrying a gateway that was down, and stopping on DisConnect.
 * They also cover polling each device, putting together replies that are split across reads or
 * preceded by stray bytes, routing those replies by address and model, and the device list with
 * its lookups. The controller works on its own threads, so each test waits on event collections or
 * on Until, and each wait is bounded by Peer.Timeout.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using static NORROTIA.T38TagLibrary.Tests.Peer;

namespace NORROTIA.T38TagLibrary.Tests
{
    public class GatewayControllerTests
    {
        [Fact]
        public void ConnectsMarksDevicesOfflineOnADropReconnectsAndStopsOnDisConnectTillConnectedAgain()
        {
            var tag = new T38TagInfo(DeviceType.LEAN_T38_D0, 1);
            var states = new BlockingCollection<bool>();
            using (var peer = new Peer(tag))
            {
                peer.Gateway.OnConnectStateEventHandler += (g, connected) => states.Add(connected);
                peer.Connect();
                Assert.True(Take(states, "connect"));
                peer.Send(Frame(1, 0x8B, 0x10));
                Until(() => tag.OnLineState, "the tag online");

                // Closing the peer's socket makes the controller report disconnected and mark the
                // tag offline. The controller then connects again on its own, and Accept waits for
                // that.
                peer.Drop();
                Assert.False(Take(states, "drop"));
                Assert.False(tag.OnLineState);
                peer.Accept();
                Assert.True(Take(states, "reconnect"));
                peer.Send(Frame(1, 0x8B, 0x10));
                Until(() => tag.OnLineState, "the tag online again");

                peer.Next(1, 0x0B);
                // The 2.5 s pause lets the scan loop of this connection run for a while before
                // DisConnect.
                Thread.Sleep(2500);
                peer.Gateway.DisConnect();
                Assert.False(Take(states, "DisConnect"));
                Assert.False(tag.OnLineState);
                Assert.False(peer.Gateway.IsConnected);
                peer.Connect();
                Assert.True(Take(states, "Connect after DisConnect"));
                peer.Next(1, 0x0B);
                // No frame at all may arrive within 4 s after the poll, so one poll cycle takes
                // longer than that here; a loop left over from the earlier connection would show
                // up as an extra frame.
                Assert.False(peer.Frames.TryTake(out _, 4000), "the scan loop of the earlier connection still polls");

                peer.Gateway.DisConnect();
                // Closed is set once the peer's read thread sees the socket close.
                Assert.True(peer.Closed.Wait(Peer.Timeout));
                Thread.Sleep(4000);
                // Nothing is pending after 4 s, which shows that DisConnect also stops reconnect
                // attempts.
                Assert.False(peer.Listener.Pending());
            }
        }

        [Fact]
        public void ConnectsToAGatewayThatWasDownAtTheStart()
        {
            var states = new BlockingCollection<bool>();
            using (var peer = new Peer())
            {
                var port = ((IPEndPoint)peer.Listener.LocalEndpoint).Port;
                // With the listener stopped, the port refuses connections, so the first attempt
                // fails and reports false.
                peer.Listener.Stop();
                peer.Gateway.OnConnectStateEventHandler += (g, connected) => states.Add(connected);
                peer.Gateway.Connect();
                Assert.False(Take(states, "the failed connect"));
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                // Retries may report false several more times before the new listener accepts, so
                // states are taken until one is true.
                while (!Take(states, "the retry")) { }
                listener.Stop();
            }
        }

        [Fact]
        public void PollsEachDeviceAndRoutesReassembledRepliesByAddressAndModel()
        {
            var d0 = new T38TagInfo(DeviceType.LEAN_T38_D0, 1);
            var d5 = new T38TagInfo(DeviceType.LEAN_T38_D5, 2);
            var received = new BlockingCollection<byte[]>();
            var sent = new BlockingCollection<byte[]>();
            using (var peer = new Peer(d0, d5))
            {
                peer.Gateway.OnReceiveEventHandler += (g, frame) => received.Add(frame);
                peer.Gateway.OnSendEventHandler += (g, frame) => sent.Add(frame);
                peer.Connect();
                Assert.Equal(Frame(1, 0x0B, 0x10), peer.Next(1, 0x0B));
                // Each device gets its own poll carrying its model byte: 0x10 for the D0 and 0x50
                // for the D5.
                Assert.Equal(Frame(2, 0x0B, 0x50), peer.Next(2, 0x0B));
                Assert.Equal(0x0B, Take(sent, "OnSendEventHandler")[5]);

                var reply = Frame(1, 0x8B, 0x10, 0, 0, 0, 0x31, 0, 0x55);
                // This reply for address 2 carries device byte 0x10, which does not match the D5's
                // model, so it is not applied and d5 stays offline.
                peer.Send(Frame(2, 0x8B, 0x10, 0, 0, 0, 0x31));
                // Two stray bytes come first, then the first 5 bytes of the real reply; the other
                // 8 bytes follow 100 ms later in a separate write. The controller has to skip to
                // the frame start and join the pieces.
                peer.Send(new byte[] { 0x00, 0x01 }.Concat(reply.Take(5)).ToArray());
                Thread.Sleep(100);
                peer.Send(reply.Skip(5).ToArray());
                Until(() => d0.CurrentLedColor == T38TgBtLedColor.绿色 && d0.CurrentLedState == T38TgBtLedState.常亮, "the reply parsed");
                Assert.False(d5.OnLineState);
                Until(() => received.Any(frame => frame.SequenceEqual(reply)), "OnReceiveEventHandler");
                Thread.Sleep(200);
                // After a further 200 ms the reply still appears only once, so the joined frame
                // raises OnReceiveEventHandler a single time.
                Assert.Single(received.Where(frame => frame.SequenceEqual(reply)));
            }
        }

        [Fact]
        public void AddingDevicesWiresThemReplacesAnEarlierAddressAndListsThem()
        {
            var first = new T38TagInfo(DeviceType.LEAN_T38_D0, 1);
            var d3 = new T38TagInfo(DeviceType.LEAN_T38_D3, 2);
            var alarm = new AlramLightInfo(3);
            var d5 = new T38TagInfo(DeviceType.LEAN_T38_D5, 1);
            using (var peer = new Peer(first, d3, alarm, d5).Connect())
            {
                var gateway = peer.Gateway;
                // d5 at address 1 replaced first, and the replacement goes at the end of the list:
                // d3, alarm, d5.
                Assert.Equal(new BaseDevice[] { d3, alarm, d5 }, gateway.Devices);
                // ControllerInfo is "ip:port", and ControllerGuid is the gateway's Guid.
                Assert.Equal("127.0.0.1:" + ((IPEndPoint)peer.Listener.LocalEndpoint).Port, d5.ControllerInfo);
                Assert.Equal(gateway.Guid, d5.ControllerGuid);
                Assert.Same(d5, gateway.GetIT38TagUserCmd(1));
                // Lookups by address return null when the address holds a device of the other
                // kind.
                Assert.Null(gateway.GetIT38TagUserCmd(3));
                Assert.Same(alarm, gateway.GetIAlramLightUserCmd(3));
                Assert.Null(gateway.GetIAlramLightUserCmd(1));
                // The tag lists come back in address order here, d5 at 1 then d3 at 2, not in the
                // order of Devices.
                Assert.Equal(new[] { d5, d3 }, gateway.GetAllT38TagInfos());
                Assert.Equal(new[] { alarm }, gateway.GetAllAlarmlights());
                Assert.Equal(new IT38TagUserCmd[] { d5, d3 }, gateway.GetAllIT38TagUserCmd());
                Assert.Equal(new IAlramLightUserCmd[] { alarm }, gateway.GetAllIAlramLightUserCmd());

                // The device's SendData, set when it was added, writes through the gateway's
                // connection and returns true when the write succeeds.
                Assert.True(d5.SendData(Frame(1, 0x0E, 0x50)));
                Assert.Equal(Frame(1, 0x0E, 0x50), peer.Next(1, 0x0E));
                // The gateway sends a frame to address 5 even though no device is listed there.
                Assert.True(gateway.SendData(Frame(5, 0x07, 0x10, 1, 2, 3)));
                Assert.Equal(Frame(5, 0x07, 0x10, 1, 2, 3), peer.Next(5, 0x07));
            }
        }
    }
}
