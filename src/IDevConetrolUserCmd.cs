/*
 * Declares the commands user code can send to two device kinds: a shelf tag can have its display
 * set or ended, its heartbeat set, its address changed and its info object fetched, and a
 * sound-and-light alarm has similar commands. Tag implementers must also raise property-change
 * notifications.
 */
using System.ComponentModel;

namespace NORROTIA.T38TagLibrary
{
    public interface IT38TagUserCmd:INotifyPropertyChanged
    {
        void SetDeviceDisplay(T38TgBtLedColor ledColor, T38TgBtLedState ledState, string text = "",string orderno="");
        bool SetDeviceDisplayEnd();
        T38TagInfo GetDeviceInfo();
        bool SetDeviceHeartbeat(uint heartbeattime, bool heartbeatstate);
        void ModifyAddress(uint newaddress);

    }
    public interface IAlramLightUserCmd
    {
        void SetDeviceDisplay(AlramLithtOnType led1, AlramLithtOnType led2 = AlramLithtOnType.熄灭, AlramLithtOnType led3 = AlramLithtOnType.熄灭, BuzzerOnType buzzer = BuzzerOnType.关闭);
       
        AlramLightInfo GetDeviceInfo();
        void SetDeviceHeartbeat(uint heartbeattime, bool heartbeatstate);

    }
}
