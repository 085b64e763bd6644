/*
 * Joins a list-buttons device to its UI button list. The list is built once, in the constructor,
 * through newList, which a subclass overrides to build another kind of list.
 */
using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected CPLLCSDKExtensionUIButtonList _list;
        readonly ICPLLCOwner owner;
        readonly SOLNOTECListButtonsDevice device;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            // Owner and device are stored before newList runs, because an override reads them.
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(owner, device.coverType, 1, item, number);
        }

        protected ICPLLCOwner Owner
        {
            get
            {
                return owner;
            }
        }

        protected SOLNOTECListButtonsDevice Device
        {
            get
            {
                return device;
            }
        }
    }
}
