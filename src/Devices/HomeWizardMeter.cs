/*
 * Represents one HomeWizard unit as a sensor device, and its role decides which measurements it
 * exposes and how JSON readings map onto them. The constructor copies identity from the unit,
 * builds the ID from the serial and the role, and turns on either the water or the power
 * capabilities. UpdateFromMeasurement branches on Role. Water and external roles pass cumulative
 * totals through ApplyWaterUsage to the unit's owner, which returns today's and this month's
 * totals. Other roles read the power fields and fall back to summing per-phase values when no
 * total field is present.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class HomeWizardMeter : SOLNOTECSensorDevice
    {
        /// <summary>
        /// Multiplier from cubic metres to US gallons, applied to the usage totals returned by the
        /// owner.
        /// </summary>
        public const double cGallonsPerM3 = 264.172052;
        /// <summary>
        /// Divisor that turns the flow reading into gallons; for example 10 becomes 10 /
        /// 3.785411784 = 2.64 after rounding.
        /// </summary>
        public const double cLitresPerGallon = 3.785411784;

        private HomeWizardUnit _Unit;
        private HomeWizardRole _Role;
        private string _ExternalId = string.Empty;

        internal HomeWizardMeter(HomeWizardUnit unit, HomeWizardRole role, string externalId = "")
        {
            Unit = unit;
            Role = role;
            // A null external id is stored as empty, so the ID concatenation and
            // MatchesExternalMeter always work on a string.
            ExternalId = externalId ?? string.Empty;

            hasTransition = false;
            hasPolling = false;
            isReadOnly = true;
            Manufacturer = "HomeWizard";
            Model = unit.ProductType;
            FirmwareVersion = unit.Firmware;
            SerialNumber = unit.Serial;
            MAC = unit.Serial.ToUpperInvariant();
            Address = unit.Address;

            // IDs keep the serial as the base so several meters from one unit stay distinct: an
            // external meter with id abc on serial X gets X-EXTabc, and roles other than readings
            // and external use the bare serial.
            switch (role)
            {
                case HomeWizardRole.readings:
                    ID = unit.Serial + "-MET";
                    Name = unit.Name + " - Meter";
                    break;
                case HomeWizardRole.external:
                    ID = unit.Serial + "-EXT" + ExternalId;
                    Name = unit.Name + " - External Meter";
                    break;
                default:
                    ID = unit.Serial;
                    Name = unit.Name;
                    break;
            }

            // Water and external roles expose only water fields, and only the water role has a
            // flow rate. Every other role exposes the power set, with battery level only for the
            // battery role.
            if (role == HomeWizardRole.water || role == HomeWizardRole.external)
            {
                waterMeter.hasFlowRate = role == HomeWizardRole.water;
                waterMeter.hasUsageToday = true;
                waterMeter.hasUsageMonth = true;
            }
            else
            {
                powerMeter.hasPower = true;
                powerMeter.hasEnergy = true;
                powerMeter.hasVoltage = true;
                powerMeter.hasAmperage = true;
                powerMeter.hasFrequency = true;
                hasBatteryLevel = role == HomeWizardRole.battery;
            }

            isInitialized = true;
        }

        public HomeWizardUnit Unit
        {
            get { return _Unit; }
            private set { _Unit = value; }
        }

        public HomeWizardRole Role
        {
            get { return _Role; }
            private set { _Role = value; }
        }

        public string ExternalId
        {
            get { return _ExternalId; }
            private set { _ExternalId = value; }
        }

        public override string ToString()
        {
            return string.Format("DeviceID:{0}, Name:{1}, Role:{2}, Power:{3}W, Energy:{4}kWh, Voltage:{5}V, Amperage:{6}A, Frequency:{7}Hz, Battery:{8}%, Flow:{9}gal/min, Usage Today:{10}gal, Usage Month:{11}gal, Available:{12}", ID, Name, Role, powerMeter.power, powerMeter.energy, powerMeter.voltage, powerMeter.amperage, powerMeter.frequency, batteryLevel, waterMeter.flowRate, waterMeter.usageToday, waterMeter.usageMonth, isAvailable);
        }

        public static bool measuresPower(JObject data)
        {
            return ReadNumber(data, new string[] { "power_w", "power_w_sum" }).HasValue;
        }

        /// <summary>
        /// Each branch overwrites a field only when its JSON value is numeric, so missing keys keep
        /// the previous reading. Any exception is reported through onException with the method name
        /// and ID rather than propagating.
        /// </summary>
        internal void UpdateFromMeasurement(JObject data)
        {
            onConsole?.Invoke("UpdateFromMeasurement " + ID);
            // A null payload is still logged but changes nothing, not even lastSeen.
            if (data == null) return;

            try
            {
                lastSeen = DateTime.Now;
                FirmwareVersion = Unit.Firmware;

                switch (Role)
                {
                    case HomeWizardRole.water:
                        var liters = ReadNumber(data, new string[] { "active_liter_lpm" });
                        if (liters.HasValue)
                        {
                            waterMeter.flowRate = Math.Round(liters.Value / cLitresPerGallon, 2);
                        }
                        var totalCubicMetres = ReadNumber(data, new string[] { "total_liter_m3" });
                        if (totalCubicMetres.HasValue)
                        {
                            ApplyWaterUsage(totalCubicMetres.Value);
                        }
                        break;

                    case HomeWizardRole.external:
                        // Picks the first object in the external array whose unique_id equals
                        // ExternalId. A missing or non-array external key gives an empty array, so
                        // the early return covers both cases.
                        var externalMeter = ((data["external"] as JArray) ?? new JArray()).OfType<JObject>().FirstOrDefault(MatchesExternalMeter);
                        if (externalMeter == null) return;
                        var total = ReadNumber(externalMeter, new string[] { "value" });
                        // A missing unit is treated as m3, and only l is scaled, by 1000, so 2500
                        // l becomes 2.5 before ApplyWaterUsage.
                        var measuredUnit = (externalMeter.Value<string>("unit") ?? "m3").Trim().ToLowerInvariant();
                        if (!total.HasValue) return;
                        ApplyWaterUsage(measuredUnit == "l" ? total.Value / 1000.0 : total.Value);
                        break;

                    default:
                        var power = ReadNumber(data, new string[] { "power_w", "power_w_sum" });
                        if (power.HasValue)
                        {
                            powerMeter.power = Math.Round(power.Value, 1);
                        }

                        var imports = ReadNumber(data, new string[] { "energy_import_kwh", "energy_import_kwh_sum" });
                        // The per-phase sum is used only when neither total key is numeric.
                        var energy = imports ?? ResolveEnergyFromPhases(data);

                        if (energy.HasValue)
                        {
                            powerMeter.energy = Math.Round(energy.Value, 3);
                        }

                        // The first numeric key wins in list order, so the sag and swell values
                        // are used only when voltage_v is absent or not a number.
                        var voltage = ReadNumber(data, new string[] { "voltage_v", "voltage_sag_v", "voltage_swell_v", "voltage_v_avg" });
                        if (voltage.HasValue)
                        {
                            powerMeter.voltage = Math.Round(voltage.Value, 1);
                        }

                        var current = ReadNumber(data, new string[] { "current_a", "current_a_sum" });
                        var amperage = current ?? ResolveAmperageFromPhases(data);

                        if (amperage.HasValue)
                        {
                            powerMeter.amperage = Math.Round(amperage.Value, 2);
                        }

                        var frequency = ReadNumber(data, new string[] { "frequency_hz", "frequency_hz_avg" });
                        if (frequency.HasValue)
                        {
                            powerMeter.frequency = Math.Round(frequency.Value, 2);
                        }

                        var battery = ReadNumber(data, new string[] { "battery_level" });
                        if (battery.HasValue && hasBatteryLevel)
                        {
                            // Rounded and then clamped to 0..100, so 104.6 becomes 100 and -3
                            // becomes 0. Math.Round rounds halves to even, so 50.5 becomes 50. The
                            // reading is ignored unless the meter has the battery role.
                            batteryLevel = (long)Math.Max(0, Math.Min(100, Math.Round(battery.Value)));
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("UpdateFromMeasurement " + ID, ex);
            }
        }

        /// <summary>
        /// Hands the numeric total, keyed by ID, to the unit's owner, which returns today's and
        /// this month's usage. Both are scaled by cGallonsPerM3 and rounded to one decimal, so 0.25
        /// gives 66.0.
        /// </summary>
        private void ApplyWaterUsage(double cubicMetres)
        {
            onConsole?.Invoke(string.Format("ApplyWaterUsage {0}: liters={1}", ID, cubicMetres));
            double usageToday;
            double usageMonth;

            Unit.Owner.energy(ID, cubicMetres, out usageToday, out usageMonth);

            waterMeter.usageToday = Math.Round(usageToday * cGallonsPerM3, 1);
            waterMeter.usageMonth = Math.Round(usageMonth * cGallonsPerM3, 1);
        }

        /// <summary>
        /// Tries the names in order and returns the first token typed Integer or Float as a double.
        /// Strings, nulls and other types are skipped, so with power_w null and power_w_sum 120 the
        /// result is 120. Null data or no match yields null.
        /// </summary>
        internal static double? ReadNumber(JObject data, string[] names)
        {
            if (data == null) return null;

            for (int i = 0; i < names.Length; i++)
            {
                var value = data[names[i]];
                if (value != null)
                {
                    if (value.Type == JTokenType.Integer || value.Type == JTokenType.Float)
                    {
                        return value.Value<double>();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sums phases 1 to 4, each taken from its own key or its _sum variant; for example l1 1.5
        /// and l3 2.0 give 3.5. It returns null rather than zero when no phase is numeric, so
        /// energy keeps its previous value.
        /// </summary>
        private static double? ResolveEnergyFromPhases(JObject data)
        {
            double? total = null;
            for (int index = 1; index <= 4; index++)
            {
                var phaseEnergy = ReadNumber(data, new string[] { "energy_import_kwh_l" + index, "energy_import_kwh_l" + index + "_sum" });
                if (phaseEnergy.HasValue)
                {
                    total = (total ?? 0.0) + phaseEnergy.Value;
                }
            }
            return total;
        }

        /// <summary>
        /// Sums the absolute currents of phases 1 to 3 so that negative phase readings add rather
        /// than cancel: l1 -2 and l2 3 give 5. Returns null when no phase is present.
        /// </summary>
        private static double? ResolveAmperageFromPhases(JObject data)
        {
            double? total = null;
            for (int index = 1; index <= 3; index++)
            {
                var phaseCurrent = ReadNumber(data, new string[] { "current_a_l" + index, "current_a_l" + index + "_sum" });
                if (phaseCurrent.HasValue)
                {
                    total = (total ?? 0.0) + Math.Abs(phaseCurrent.Value);
                }
            }
            return total;
        }

        private bool MatchesExternalMeter(JObject item)
        {
            // An item without unique_id yields null, which never equals ExternalId, because the
            // constructor stores an empty string in place of null.
            return item.Value<string>("unique_id") == ExternalId;
        }
    }
}
