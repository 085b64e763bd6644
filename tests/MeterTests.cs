/*
 * A meter's readings as the driver reports them: per-phase fallbacks, the battery clamp, an
 * external meter on a P1 meter, and water usage for the day and the month.
 */
using HomeWizardStandIn;
using Xunit;

namespace HomeWizard.Tests
{
    public class MeterTests : UnitTests
    {
        [Fact]
        public void readingsFallBackToPhasesClampTheBatteryAndScaleExternalLitres()
        {
            unit("127.0.0.61", "3c39e7000061", "HWE-BAT", "{\"power_w\": -300, \"battery_level\": 104.6, \"energy_import_kwh_l1\": 1.5, \"energy_import_kwh_l2\": 2, \"current_a_l1\": -2, \"current_a_l2\": 3}");
            // The driver takes a product type that starts with SDM for a P1 meter.
            StandInUnit p1 = unit("127.0.0.62", "3c39e7000062", "SDM630-wifi", "{\"power_w\": 1, \"external_devices\": [{\"model_name\": \"p1_meter\", \"serial\": \"AA01\"}], \"external\": [{\"unique_id\": \"AA01\", \"value\": 2500, \"unit\": \"l\"}]}");
            Driver d = driver();

            d.driver.Link(new[] { "127.0.0.61", "127.0.0.62" });

            Assert.Contains(d.added, x => x.StartsWith("DeviceID:3c39e7000061,") && x.Contains("Energy:3.5kWh") && x.Contains("Amperage:5A") && x.Contains("Battery:100%"));
            Assert.Contains(d.added, x => x.StartsWith("DeviceID:3c39e7000062-EXTAA01,") && x.Contains("Usage Today:0gal"));

            p1.command("state {\"power_w\": 1, \"external_devices\": [{\"model_name\": \"p1_meter\", \"serial\": \"AA01\"}], \"external\": [{\"unique_id\": \"AA01\", \"value\": 2750, \"unit\": \"l\"}]}");
            d.driver.Refresh();
            waitFor(() => d.has(d.updated, "Usage Today:66gal"));
            Assert.Single(d.added, x => x.StartsWith("DeviceID:3c39e7000062-EXTAA01,"));
        }

        [Fact]
        public void waterUsageCountsFromBaselinesThatAreKept()
        {
            StandInUnit u = unit("127.0.0.71", "3c39e7000071", "HWE-WTR", "{\"active_liter_lpm\": 7.5708, \"total_liter_m3\": 10}");
            Driver d = driver(pollingSeconds: 1);
            d.driver.Link(new[] { "127.0.0.71" });
            Assert.Contains("3c39e7000071=", d.baselines);
            Assert.Contains(d.added, x => x.Contains("Flow:2gal/min"));

            // The periodic poll picks up the new total without a Refresh.
            u.command("state {\"total_liter_m3\": 10.25}");
            waitFor(() => d.has(d.updated, "Usage Today:66gal, Usage Month:66gal"));

            // A total that goes back rebases both periods.
            u.command("state {\"total_liter_m3\": 5}");
            waitFor(() => d.has(d.updated, "Usage Today:0gal, Usage Month:0gal"));
            string kept = d.baselines;
            d.Dispose();

            u.command("state {\"total_liter_m3\": 5.5}");
            Driver again = driver(baselines: kept);
            again.driver.Link(new[] { "127.0.0.71" });
            Assert.Contains(again.added, x => x.Contains("Usage Today:132.1gal, Usage Month:132.1gal"));
        }
    }
}
