/*
 * The roles a HomeWizardMeter plays: a unit's own meter, a socket's readings, a water meter, a
 * battery, or an external meter listed by a P1 meter.
 */
namespace SOLNOTEC.Devices
{
    public enum HomeWizardRole
    {
        meter,
        readings,
        water,
        battery,
        external
    }
}
