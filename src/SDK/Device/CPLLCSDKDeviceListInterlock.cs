/*
 * Wraps the button-list device so its list is an interlock list built from the device's cover
 * type, exposing that list's current value and mode.
 */
namespace SOLNOTEC.SDK.Device
{
    using BaseClass;
    using Extension;

    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }
        /// <summary>
        /// Logs the device name, item and count, then builds the interlock list with the device's
        /// cover type and a fixed 100.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("SDKEufyPlatform.TesterClass.newList.Device: {0} {1} {2}", baseDevice().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(listOwner(), buttonsDevice().coverType, 100, item, number);
        }
        /// <summary>
        /// Empty when _list is null or not an interlock list.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;       
        /// <summary>
        /// Only logs when _list is not an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke("SDKEufyPlatform.TesterClass.setMode.Device: " + baseDevice().Name + " " + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
