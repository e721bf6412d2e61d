// Example: drives a D0, a D3 and a D5 tag and an alarm through the gateway at the IP and port
// given as arguments (default 127.0.0.1:8899, the gateway stand-in's port in the README).
using System;
using NORROTIA.T38TagLibrary;

class Program
{
    static void Main(string[] args)
    {
        // The gateway's IP and port come from the first and second arguments when they are given.
        // ushort.Parse throws on text that is not a number from 0 to 65535, so a bad port stops
        // the program before anything connects.
        var gateway = new GatewayController(args.Length > 0 ? args[0] : "127.0.0.1", args.Length > 1 ? ushort.Parse(args[1]) : (ushort)8899);
        gateway.OnConnectStateEventHandler += (g, connected) => Console.WriteLine($"Gateway {g.Ip}:{g.Port} {(connected ? "connected" : "disconnected")}");
        gateway.OnExceptionEventHandler += (g, ex) => Console.WriteLine("Gateway error: " + ex.Message);

        foreach (var tag in new[] { new T38TagInfo(DeviceType.LEAN_T38_D0, 1, "A1"), new T38TagInfo(DeviceType.LEAN_T38_D3, 2, "A1"), new T38TagInfo(DeviceType.LEAN_T38_D5, 3, "A1") })
        {
            tag.OnDeviceStateModify += t => Console.WriteLine($"Tag {t.Address} shows {t.CurrentLedColor} {t.CurrentLedState} \"{t.CurrentDisplayText}\"");
            tag.OnBtClick += (t, button) => Console.WriteLine($"Tag {t.Address} button {button} pressed");
            // As the gateway tests show, adding to Devices also sets the device's ControllerInfo
            // and ControllerGuid. It also replaces any earlier device at the same address, so each
            // tag and the alarm need addresses of their own.
            gateway.Devices.Add(tag);
        }
        var alarm = new AlramLightInfo(9, "A1");
        alarm.OnDeviceStateModify += a => Console.WriteLine($"Alarm {a.Address} shows {a.CurrentLed1State} {a.CurrentLed2State} {a.CurrentLed3State}, buzzer {a.CurrentBuzzerState}");
        gateway.Devices.Add(alarm);

        // Each entry is taken as BaseDevice, so one pair of handlers serves the three tags and the
        // alarm.
        foreach (BaseDevice device in gateway.Devices)
        {
            device.OnVersionState += (d, version) => Console.WriteLine($"{d.DeviceModel} {d.Address} version {version}");
            device.OnConnectState += (d, online) =>
            {
                Console.WriteLine($"{d.DeviceModel} {d.Address} {(online ? "online" : "offline")}");
                // Commands are sent only once a device reports online; the alarm tests show that
                // SetDeviceDisplay sends nothing while the device is offline.
                if (!online) return;
                if (d.DeviceModel == DeviceType.LEAN_TW_6L)
                {
                    // GetIAlramLightUserCmd returns null for an address held by a tag, so the
                    // model check above keeps light from being null.
                    IAlramLightUserCmd light = gateway.GetIAlramLightUserCmd(d.Address);
                    light.GetDeviceInfo().ReadCurrentVersion();
                    light.SetDeviceDisplay(AlramLithtOnType.常亮, AlramLithtOnType.闪烁, AlramLithtOnType.熄灭, BuzzerOnType.断续蜂鸣声);
                }
                else
                {
                    IT38TagUserCmd tag = gateway.GetIT38TagUserCmd(d.Address);
                    tag.GetDeviceInfo().ReadCurrentVersion();
                    // The D0 gets an empty display string, while the D3 and D5 get "1B2"; the last
                    // argument is the same for every tag.
                    tag.SetDeviceDisplay(T38TgBtLedColor.绿色, T38TgBtLedState.常亮, d.DeviceModel == DeviceType.LEAN_T38_D0 ? "" : "1B2", "order-1");
                }
            };
        }

        // Connect returns before the link is up, and a gateway that is down is retried, so the
        // handlers above are where progress shows.
        gateway.Connect();
        Console.WriteLine("Press Enter to disconnect.");
        Console.ReadLine();
        // DisConnect marks the devices offline and stops both polling and reconnecting, as the
        // gateway tests check.
        gateway.DisConnect();
    }
}
