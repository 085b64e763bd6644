/*
 * Makes the device's button list an interlock list, reads its current selection and passes mode
 * changes to it, logging to the console when a handler is attached.
 */
using SOLNOTEC.SDK;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Overrides the base factory so this device's list is always built as an interlock list.
        /// </summary>
        protected override SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(  "{0} create sig list (interlock) for '{1}', {2}", Device.Name, item, number));

            return new SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock(Owner, Device.coverType, 100, item, number);
        }

        public string Current
        {
            get
            {
                // Returns an empty string, never null, when _list is not an interlock list or has
                // no current value.
                return (_list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        /// <summary>
        /// If _list is not an interlock list, only the log line is written.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke("setMode(mode) " + Device.Name + " mode=" + mode);

            (_list as SOLNOTEC.SDK.Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);

        }
    }
}
