using System.Collections.Concurrent;
using System.Collections.Generic;
using Xunit;
using static NORROTIA.T38TagLibrary.Tests.Peer;

namespace NORROTIA.T38TagLibrary.Tests
{
    public class AlramLightInfoTests
    {
        [Fact]
        public void AlarmShowsLampsAndBuzzerRewritesAMismatchAndReportsVersionAndHeartbeat()
        {
            var alarm = new AlramLightInfo(9);
            var modified = new BlockingCollection<AlramLightInfo>();
            // The same handler is added twice, and the test takes two modify events for one reply,
            // so each subscription is called.
            alarm.OnDeviceStateModify += modified.Add;
            alarm.OnDeviceStateModify += modified.Add;
            using (var peer = new Peer(alarm).Connect())
            {
                // A frame from address 9 with device byte 0x20 is what brings the alarm online;
                // before this, SetDeviceDisplay would send nothing.
                peer.Send(Frame(9, 0x8B, 0x20));
                Until(() => alarm.OnLineState, "the alarm online");
                alarm.SetDeviceDisplay(AlramLithtOnType.常亮, AlramLithtOnType.闪烁, AlramLithtOnType.熄灭, BuzzerOnType.断续蜂鸣声);
                var frame = peer.Next(9, 0x0D);
                // The whole frame is compared, so any change in how the lamp and buzzer values are
                // packed into bytes 7–10 breaks this assertion.
                Assert.Equal(Frame(9, 0x0D, 0x20, 0x10, 0x25, 0x00, 0x25), frame);
                // Echoing the written frame back with code 0x8D acts as the confirmation; the
                // Current* states are checked only after this echo is parsed.
                frame[5] = 0x8D;
                peer.Send(frame);
                Take(modified, "the new state");
                Take(modified, "the new state for the second handler");
                Assert.Equal(new object[] { AlramLithtOnType.常亮, AlramLithtOnType.闪烁, AlramLithtOnType.熄灭, BuzzerOnType.断续蜂鸣声 },
                    new object[] { alarm.CurrentLed1State, alarm.CurrentLed2State, alarm.CurrentLed3State, alarm.CurrentBuzzerState });
                // This frame's data is all zero, which differs from the confirmed display, and the
                // alarm answers by sending the same 0x0D frame again.
                peer.Send(Frame(9, 0x8B, 0x20));
                Assert.Equal(Frame(9, 0x0D, 0x20, 0x10, 0x25, 0x00, 0x25), peer.Next(9, 0x0D));

                alarm.ReadCurrentVersion();
                Assert.Equal(Frame(9, 0x0F, 0x20), peer.Next(9, 0x0F));
                // The version is read from bytes 8–12, with each byte written as two hex digits:
                // 1, 2, 3, 4, 5 becomes "0102030405".
                peer.Send(Frame(9, 0x8F, 0x20, 0x10, 1, 2, 3, 4, 5));
                Until(() => alarm.CurrentVersion == "0102030405", "the version");
                Assert.Equal(AlramLithtOnType.熄灭, alarm.CurrentLed1State);
                // The interval 256 shows up big-endian as 0, 0, 1, 0 in bytes 7–10 of the expected
                // frame.
                alarm.SetDeviceHeartbeat(256, true);
                Assert.Equal(Frame(9, 0x01, 0x20, 0, 0, 1, 0), peer.Next(9, 0x01));
                peer.Send(Frame(9, 0x81, 0x20, 0, 0, 1, 0));
                Until(() => alarm.HeartbeatState, "heartbeat on");
            }
        }

        [Fact]
        public void AlarmIgnoresDisplayWhileOfflineAndGoesOfflineAfterOffLineTimePolls()
        {
            var sent = new List<byte[]>();
            var alarm = new AlramLightInfo(9) { OffLineTime = 3, SendData = frame => { sent.Add(frame); return true; } };
            alarm.SetDeviceDisplay(AlramLithtOnType.常亮);
            Assert.Empty(sent);

            // A 0x8D frame parsed directly both brings the alarm online and sets lamp 1 from data
            // byte 0x10, the same byte that 常亮 produced in the first test.
            alarm.CommandParsing(Frame(9, 0x8D, 0x20, 0x10));
            Assert.True(alarm.OnLineState);
            Assert.Equal(AlramLithtOnType.常亮, alarm.CurrentLed1State);
            // With OffLineTime 3, three unanswered polls keep the alarm online and the fourth
            // takes it offline, which also sets lamp 1 back to 熄灭.
            for (int i = 0; i < 3; i++) alarm.ReadDeviceState();
            Assert.True(alarm.OnLineState);
            alarm.ReadDeviceState();
            Assert.False(alarm.OnLineState);
            Assert.Equal(AlramLithtOnType.熄灭, alarm.CurrentLed1State);
        }

        [Fact]
        public void DevicePropertiesNotifyUnderTheirOwnNamesAndRaiseTheBaseEvents()
        {
            BaseDevice device = new T38TagInfo(DeviceType.LEAN_T38_D0, 1);
            var names = new List<string>();
            var online = new BlockingCollection<bool>();
            var heartbeat = new BlockingCollection<bool>();
            var versions = new BlockingCollection<string>();
            device.PropertyChanged += (d, e) => names.Add(e.PropertyName);
            device.OnConnectState += (d, state) => online.Add(state);
            device.OnHeartbeatState += (d, state) => heartbeat.Add(state);
            device.OnVersionState += (d, version) => versions.Add(version);

            device.Guid = "g";
            device.Address = 2;
            device.ShelfName = "s";
            device.ControllerInfo = "c";
            device.ControllerGuid = "cg";
            device.OnLineState = true;
            device.HeartbeatState = true;
            device.CurrentVersion = "v1";
            // Setting OnLineState to true a second time adds no second name to the list, so an
            // unchanged value raises no PropertyChanged.
            device.OnLineState = true;
            Assert.Equal(new[] { "Guid", "Address", "ShelfName", "ControllerInfo", "ControllerGuid", "OnLineState", "HeartbeatState", "CurrentVersion" }, names);
            Assert.True(Take(online, "OnConnectState"));
            Assert.True(Take(heartbeat, "OnHeartbeatState"));
            Assert.Equal("v1", Take(versions, "OnVersionState"));
        }
    }
}
