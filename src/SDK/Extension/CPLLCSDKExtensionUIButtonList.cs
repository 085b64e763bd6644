/*
 * A UI list of number buttons for item, of the given type, whose joins start at first.
 */
namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner owner;
        protected readonly string type;
        protected readonly int first;
        protected readonly string item;
        protected readonly int number;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string type, int first, string item, int number)
        {
            this.owner = owner;
            this.type = type;
            this.first = first;
            this.item = item;
            this.number = number;
        }
    }
}
