/*
 * An interlock list: one selection at a time. setMode makes a mode the selected one and Current
 * returns it, empty before any.
 */
namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        string current = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string type, int first, string item, int number) : base(owner, type, first, item, number)
        {
        }

        public string Current
        {
            get
            {
                return current;
            }
        }

        public void setMode(string mode)
        {
            current = mode ?? string.Empty;
        }
    }
}
