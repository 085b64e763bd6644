/*
 * A device that reports readings: a power meter, a water meter and a battery level. Each reading
 * has a has-flag that the subclass sets for the readings it exposes.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPowerMeter powerMeter { get; } = new SOLNOTECPowerMeter();
        public SOLNOTECWaterMeter waterMeter { get; } = new SOLNOTECWaterMeter();

        public bool hasBatteryLevel { get; set; }
        public long batteryLevel { get; set; }
    }

    public class SOLNOTECPowerMeter
    {
        public bool hasPower { get; set; }
        public bool hasEnergy { get; set; }
        public bool hasVoltage { get; set; }
        public bool hasAmperage { get; set; }
        public bool hasFrequency { get; set; }

        public double power { get; set; }
        public double energy { get; set; }
        public double voltage { get; set; }
        public double amperage { get; set; }
        public double frequency { get; set; }
    }

    public class SOLNOTECWaterMeter
    {
        public bool hasFlowRate { get; set; }
        public bool hasUsageToday { get; set; }
        public bool hasUsageMonth { get; set; }

        public double flowRate { get; set; }
        public double usageToday { get; set; }
        public double usageMonth { get; set; }
    }
}
