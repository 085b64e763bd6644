/*
 * Represents a HomeWizard unit's switchable socket as a relay device identified by the unit's
 * serial. Status arrives through UpdateSwitchState, which applies the on state and the lock state
 * independently. setClose and setOpen send true and false to the unit's setV1Api without
 * changing local state here, so isOn follows only the next status update.
 */
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class HomeWizardSocket : SOLNOTECRelayDevice
    {
        private HomeWizardUnit _Unit;
        private bool _isLocked;

        internal HomeWizardSocket(HomeWizardUnit unit)
        {
            Unit = unit;
            ID = unit.Serial;
            Name = unit.Name;
            hasTransition = false;
            hasPolling = false;
            Manufacturer = "HomeWizard";
            Model = unit.ProductType;
            FirmwareVersion = unit.Firmware;
            SerialNumber = unit.Serial;
            MAC = unit.Serial.ToUpperInvariant();
            Address = unit.Address;
            isInitialized = true;
        }

        public HomeWizardUnit Unit
        {
            get { return _Unit; }
            private set { _Unit = value; }
        }

        public bool isLocked
        {
            get { return _isLocked; }
            private set { _isLocked = value; }
        }

        public override string ToString()
        {
            return string.Format("DeviceID:{0}, Name:{1}, On:{2}, Locked:{3}, Available:{4}", ID, Name, isOn, isLocked, isAvailable);
        }

        /// <summary>
        /// A null argument means the reading lacked that field. The lock state is applied on its
        /// own, and a null on state returns early, so isOn and state keep their previous values.
        /// </summary>
        internal void UpdateSwitchState(bool? isOnState, bool? lockState)
        {
            onConsole?.Invoke(string.Format("UpdateSwitchState {0}: on={1}, locked={2}", ID, isOnState, lockState));
            FirmwareVersion = Unit.Firmware;
            if (lockState.HasValue)
            {
                isLocked = lockState.Value;
            }

            if (!isOnState.HasValue) return;

            isOn = isOnState.Value;
            // The move state is set only here, from isOn, which keeps the two in step.
            state = isOn ? SOLNOTECMoveState.isClosed : SOLNOTECMoveState.isOpen;
        }

        public override void setClose()
        {
            onConsole?.Invoke("setClose " + ID);
            Unit.setV1Api(true);
        }
        public override void setOpen()
        {
            onConsole?.Invoke("setOpen " + ID);
            Unit.setV1Api(false);
        }

    }
}
