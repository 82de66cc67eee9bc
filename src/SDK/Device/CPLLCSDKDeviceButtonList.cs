using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device shown as a list of buttons: the list is made by newList and holds the device's
    /// buttons.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        protected readonly CPLLCSDKExtensionUIButtonList _list;
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
            foreach (string button in device.buttons)
            {
                _list.add(button);
            }
        }

        /// <summary>
        /// The owner's console, so it follows the owner's debug setting.
        /// </summary>
        protected Action<string> onConsole
        {
            get { return owner.onConsole; }
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(listOwner(), buttonsDevice().coverType, 100, item, number);
        }

        /// <summary>
        /// The device.
        /// </summary>
        protected SOLNOTECBaseDevice baseDevice()
        {
            return device;
        }

        /// <summary>
        /// The owner.
        /// </summary>
        protected ICPLLCOwner listOwner()
        {
            return owner;
        }

        /// <summary>
        /// The device as a list of buttons.
        /// </summary>
        protected SOLNOTECListButtonsDevice buttonsDevice()
        {
            return device;
        }
    }
}
