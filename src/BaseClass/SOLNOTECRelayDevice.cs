/*
 * A device that switches: isOn and state follow the subclass's status updates, and setClose and
 * setOpen are the host's commands, which the subclass sends to its hardware.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECMoveState
    {
        isOpen,
        isClosed
    }

    public abstract class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; protected set; }
        public SOLNOTECMoveState state { get; protected set; }

        public abstract void setClose();
        public abstract void setOpen();
    }
}
