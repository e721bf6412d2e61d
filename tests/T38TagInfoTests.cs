/*
 * Tests T38TagInfo against a Peer that stands in for the bus, covering D0, D3 and D5 tags. Each
 * test sends a frame or calls a tag method, then checks the exact bytes the tag writes, the events
 * it raises or the state it keeps. Events are collected in BlockingCollections so each step can
 * wait for the handler before it asserts.
 */
using System.Collections.Concurrent;
using System.Linq;
using Xunit;
using static NORROTIA.T38TagLibrary.Tests.Peer;

namespace NORROTIA.T38TagLibrary.Tests
{
    public class T38TagInfoTests
    {
        [Fact]
        public void TagWritesItsTaskInItsModelsFrameFollowsRepliesAndRewritesAMismatch()
        {
            var d0 = new T38TagInfo(DeviceType.LEAN_T38_D0, 1);
            var d3 = new T38TagInfo(DeviceType.LEAN_T38_D3, 2);
            // Both tags share one collection, so the two Take calls below need not know which tag
            // raised first.
            var modified = new BlockingCollection<T38TagInfo>();
            d0.OnDeviceStateModify += modified.Add;
            d3.OnDeviceStateModify += modified.Add;
            using (var peer = new Peer(d0, d3).Connect())
            {
                d0.SetDeviceDisplay(T38TgBtLedColor.蓝色, T38TgBtLedState.快闪);
                var frame0 = peer.Next(1, 0x0D);
                Assert.Equal(Frame(1, 0x0D, 0x10, 0, 0, 0, 0xA3), frame0);
                d3.SetDeviceDisplay(T38TgBtLedColor.绿色, T38TgBtLedState.常亮, "12345");
                var frame3 = peer.Next(2, 0x0D);
                Assert.Equal(Frame(2, 0x0D, 0x4D, 0xD3, 0x45, 0x04, 0xB1), frame3);

                // Index 5 of each written frame is set to 0x8D and the frame is sent back; the
                // waits below treat it as each tag's reply.
                frame0[5] = frame3[5] = 0x8D;
                peer.Send(frame0);
                peer.Send(frame3);
                Take(modified, "a state change");
                Take(modified, "a state change");
                Until(() => d0.CurrentLedColor == T38TgBtLedColor.蓝色 && d0.CurrentLedState == T38TgBtLedState.快闪, "the D0 reply");
                // The D3 reply reports "345", not the "12345" that was set, so CurrentDisplayText
                // follows the reply and not the task.
                Until(() => d3.CurrentDisplayText == "345" && d3.CurrentLedColor == T38TgBtLedColor.绿色 && d3.CurrentLedState == T38TgBtLedState.常亮, "the D3 reply");

                // This incoming frame makes d0 write its stored task again, byte for byte the same
                // as frame0.
                peer.Send(Frame(1, 0x8B, 0x10));
                Assert.Equal(Frame(1, 0x0D, 0x10, 0, 0, 0, 0xA3), peer.Next(1, 0x0D));
                // The task now equals the state the reply reported, so Quiet confirms that d3
                // writes no 0x0D frame.
                d3.SetDeviceDisplay(T38TgBtLedColor.绿色, T38TgBtLedState.常亮, "345");
                Assert.True(peer.Quiet(0x0D));

                // In these version replies the six payload bytes 0,1,2,0x31,4,5 become
                // "0102310405": the leading 0 is dropped and each remaining byte is two hex
                // digits, so 0x31 gives "31".
                peer.Send(Frame(1, 0x8F, 0x10, 0, 1, 2, 0x31, 4, 5));
                peer.Send(Frame(2, 0x8F, 0x40, 0, 1, 2, 0x31, 4, 5));
                Until(() => d0.CurrentVersion == "0102310405" && d3.CurrentVersion == "0102310405", "the versions");
                // After the version reply, d0's LED state reads 熄灭, while d3 keeps the text from
                // its earlier reply.
                Assert.Equal(T38TgBtLedState.熄灭, d0.CurrentLedState);
                Assert.Equal("345", d3.CurrentDisplayText);
            }
        }

        [Fact]
        public void D5ShowsADashedTextRightAlignedAndStopsWritingOnceItsReplyMatches()
        {
            var d5 = new T38TagInfo(DeviceType.LEAN_T38_D5, 3);
            using (var peer = new Peer(d5).Connect())
            {
                d5.SetDeviceDisplay(T38TgBtLedColor.绿色, T38TgBtLedState.常亮, "1B2");
                var frame = peer.Next(3, 0x0D);
                // The text "1B2" is sent in the same frame layout as digits, and the reply is read
                // back as "1-2".
                Assert.Equal(Frame(3, 0x0D, 0x5D, 0xD1, 0xB2, 0x04, 0xB1), frame);
                frame[5] = 0x8D;
                peer.Send(frame);
                Until(() => d5.CurrentDisplayText == "1-2", "the reply");
                // Once the reply matches the task, no further 0x0D frame follows.
                Assert.True(peer.Quiet(0x0D));
            }
        }

        [Fact]
        public void TagsReportButtonsAndSensors()
        {
            var d0 = new T38TagInfo(DeviceType.LEAN_T38_D0, 1);
            var d3 = new T38TagInfo(DeviceType.LEAN_T38_D3, 2);
            var d5 = new T38TagInfo(DeviceType.LEAN_T38_D5, 3);
            var clicks = new BlockingCollection<string>();
            var sensors = new BlockingCollection<string>();
            var secondClicks = new BlockingCollection<TagBtType>();
            // d0 gets a second click handler next to the loop's handler, and both must receive the
            // same press.
            d0.OnBtClick += (t, button) => secondClicks.Add(button);
            foreach (var tag in new[] { d0, d3, d5 })
            {
                tag.OnBtClick += (t, button) => clicks.Add(t.Address + " " + button);
                tag.OnSensorInputState += (t, state) => sensors.Add(t.Address + " " + state);
            }
            using (var peer = new Peer(d0, d3, d5).Connect())
            {
                d3.ReadSensorState();
                Assert.Equal(Frame(2, 0x0C, 0x40), peer.Next(2, 0x0C));

                peer.Send(Frame(1, 0x8E, 0x10));
                Assert.Equal("1 OK", Take(clicks, "the D0 press"));
                Assert.Equal(TagBtType.OK, Take(secondClicks, "the D0 press for the second handler"));
                // A D3 press comes as 0x8E with 1 in the last byte, while D5 presses come as 0x8C,
                // where 1 gives OK and 2 gives Up.
                peer.Send(Frame(2, 0x8E, 0x40, 0, 0, 0, 0, 0, 1));
                Assert.Equal("2 OK", Take(clicks, "the D3 press"));
                peer.Send(Frame(3, 0x8C, 0x50, 0, 0, 0, 0, 0, 1));
                Assert.Equal("3 OK", Take(clicks, "the D5 press"));
                peer.Send(Frame(3, 0x8C, 0x50, 0, 0, 0, 0, 0, 2));
                Assert.Equal("3 Up", Take(clicks, "the D5 up key"));

                // The same 0x8C command reports a D3 sensor as True when its last two bytes are
                // 2,1, while a bare 0x8A from D5 reports False.
                peer.Send(Frame(2, 0x8C, 0x40, 0, 0, 0, 0, 2, 1));
                Assert.Equal("2 True", Take(sensors, "the D3 sensor"));
                peer.Send(Frame(3, 0x8A, 0x50));
                Assert.Equal("3 False", Take(sensors, "the D5 sensor"));

                // A D0 sensor frame with 3,3 makes d0 write a new display frame at once.
                peer.Send(Frame(1, 0x8C, 0x10, 0, 0, 0, 0, 3, 3));
                Assert.Equal(Frame(1, 0x0D, 0x10, 0, 0, 0, 0xB1), peer.Next(1, 0x0D));
            }
        }

        [Theory]
        [InlineData(1, T38TgBtLedColor.黄色, T38TgBtLedState.常亮)]
        [InlineData(0, T38TgBtLedColor.红色, T38TgBtLedState.慢闪)]
        public void D0SensorReplyLightsItByHowManySensorsAreSet(byte sensors, T38TgBtLedColor color, T38TgBtLedState state)
        {
            // SendData is replaced with a stub that returns true, so CommandParsing can run
            // without a connected peer.
            var d0 = new T38TagInfo(DeviceType.LEAN_T38_D0, 1) { SendData = frame => true };
            // The last byte decides the task: 1 gives 黄色 with 常亮, and 0 gives 红色 with 慢闪.
            d0.CommandParsing(Frame(1, 0x8C, 0x10, 0, 0, 0, 0, 3, sensors));
            Assert.Equal(color, d0.TaskLedColor);
            Assert.Equal(state, d0.TaskLedState);
        }

        [Fact]
        public void TagGoesOnlineAtItsFirstReplyAndOfflineAfterMoreThanTenUnansweredPolls()
        {
            var tag = new T38TagInfo(DeviceType.LEAN_T38_D3, 2);
            // The tag is put in a controller's Devices list, but no peer is connected, so every
            // ReadDeviceState poll goes unanswered.
            new GatewayController("127.0.0.1", 1).Devices.Add(tag);
            var states = new BlockingCollection<bool>();
            tag.OnConnectState += (t, online) => states.Add(online);
            var reply = Frame(2, 0x8D, 0x40, 0x13, 0x45, 0, 0x31);

            tag.CommandParsing(reply);
            Assert.True(Take(states, "online"));
            Assert.Equal("345", tag.CurrentDisplayText);
            // Ten unanswered polls keep the tag online, and a reply resets the count. After
            // another ten polls it is still online, and only the eleventh raises offline.
            for (int i = 0; i < 10; i++) tag.ReadDeviceState();
            tag.CommandParsing(reply);
            for (int i = 0; i < 10; i++) tag.ReadDeviceState();
            Assert.True(tag.OnLineState);
            tag.ReadDeviceState();
            Assert.False(Take(states, "offline"));
            // Going offline clears the display text and sets the LED state to 熄灭.
            Assert.Equal("", tag.CurrentDisplayText);
            Assert.Equal(T38TgBtLedState.熄灭, tag.CurrentLedState);
        }

        [Fact]
        public void TagReportsVersionHeartbeatNewAddressAndDisplayEnd()
        {
            var d3 = new T38TagInfo(DeviceType.LEAN_T38_D3, 2);
            var d5 = new T38TagInfo(DeviceType.LEAN_T38_D5, 3);
            using (var peer = new Peer(d3, d5).Connect())
            {
                d3.ReadCurrentVersion();
                Assert.Equal(Frame(2, 0x0F, 0x40), peer.Next(2, 0x0F));
                peer.Send(Frame(2, 0x8F, 0x40, 0, 1, 2, 0, 4, 5));
                Until(() => d3.CurrentVersion == "0102000405", "the version");

                // The interval 256 is written as the payload 0,0,1,0. Turning the heartbeat off
                // sends no payload, and HeartbeatState follows the echoed reply.
                Assert.True(d3.SetDeviceHeartbeat(256, true));
                Assert.Equal(Frame(2, 0x01, 0x40, 0, 0, 1, 0), peer.Next(2, 0x01));
                peer.Send(Frame(2, 0x81, 0x40, 0, 0, 1, 0));
                Until(() => d3.HeartbeatState, "heartbeat on");
                Assert.True(d3.SetDeviceHeartbeat(256, false));
                Assert.Equal(Frame(2, 0x01, 0x40), peer.Next(2, 0x01));
                peer.Send(Frame(2, 0x81, 0x40));
                Until(() => !d3.HeartbeatState, "heartbeat off");

                // The new address 0x0700 goes out as 0,0,7,0, and Address changes only after the
                // tag echoes it back.
                d3.ModifyAddress(0x0700);
                Assert.Equal(Frame(2, 0x0A, 0x40, 0, 0, 7, 0), peer.Next(2, 0x0A));
                peer.Send(Frame(2, 0x8A, 0x40, 0, 0, 7, 0));
                Until(() => d3.Address == 0x0700, "the new address");

                d5.SetDeviceDisplay(T38TgBtLedColor.绿色, T38TgBtLedState.常亮, "12");
                // The first D5 display frame is read and dropped, so the next 0x0D frame can be
                // checked on its own.
                peer.Next(3, 0x0D);
                Assert.True(d5.SetDeviceDisplayEnd());
                Assert.Equal(Frame(3, 0x09, 0x50), peer.Next(3, 0x09));
                peer.Send(Frame(3, 0x89, 0x50));
                // After the display-end acknowledgement, d5 writes this fixed display frame.
                Assert.Equal(Frame(3, 0x0D, 0x5D, 0xDD, 0xDD, 0x0C, 0x80), peer.Next(3, 0x0D));
            }
        }
    }
}
