/*
 * A device that the host shows as a list of buttons; coverType names the list's type, handed to
 * the UI list.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType { get; set; } = string.Empty;
    }
}
