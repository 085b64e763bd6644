/*
 * The base of every device the driver hands to its host through onAdd and onUpdate: identity,
 * address, capability and state flags, and the console and exception callbacks. Devices override
 * ToString, which the driver compares to see a change.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string MAC { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;

        public bool hasTransition { get; set; }
        public bool hasPolling { get; set; }
        public bool isInitialized { get; set; }
        public bool isAvailable { get; set; }
        public bool isReadOnly { get; set; }

        public DateTime lastSeen { get; set; }
    }
}
