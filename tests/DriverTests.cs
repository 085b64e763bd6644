/*
 * The driver's jobs against stand-in units: linking static addresses, finding a unit by mDNS,
 * pairing, losing a token, and switching a socket.
 */
using System.Linq;

using HomeWizardStandIn;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace HomeWizard.Tests
{
    /// <summary>
    /// Each test starts its own units on distinct loopback addresses. Dispose on UnitTests stops
    /// them in reverse order.
    /// </summary>
    public class DriverTests : UnitTests
    {
        const string cSocket = "HWE-SKT";

        [Fact]
        public void linkReportsDevicesOnceAndUnitsNotFound()
        {
            StandInUnit u = unit("127.0.0.11", "3c39e7000011", cSocket, "{\"power_w\": 12.5}");
            Driver d = driver();

            d.driver.Link(new[] { "127.0.0.11:80", "127.0.0.12", "127.0.0.256", "127.0.0.12:0", "127.0.0.12:65536", "unit.local" });

            Assert.Equal(4, d.invalidIP);
            // One socket unit yields two devices: the socket under its serial and its meter under
            // the serial plus "-MET".
            Assert.Equal(2, d.added.Count);
            Assert.Contains(d.added, x => x.StartsWith("DeviceID:3c39e7000011,"));
            Assert.Contains(d.added, x => x.StartsWith("DeviceID:3c39e7000011-MET,") && x.Contains("Power:12.5W"));
            Assert.Contains(d.errors, x => x.Contains("not found: HomeWizard 127.0.0.12."));

            u.command("state {\"power_w\": 99}");
            d.driver.Refresh();
            // Refresh reports through onUpdate without the test knowing when, so the test waits
            // for the new power instead of asserting at once.
            waitFor(() => d.has(d.updated, "Power:99W"));
            // A second pass finds the same units again rather than adding them.
            Assert.Equal(2, d.driver.Units.Count);
            Assert.Equal(2, d.added.Count);
        }

        [Fact]
        public void mdnsFindsAnAdvertisedUnit()
        {
            unit("127.0.0.21", "3c39e7000021", "HWE-WTR", "{}", true);
            Driver d = driver();

            d.driver.Link();

            HomeWizardUnit found = d.driver.Units.Single();
            Assert.Equal("3c39e7000021", found.Serial);
            Assert.Equal("127.0.0.21", found.Address);
            Assert.Contains(d.added, x => x.StartsWith("DeviceID:3c39e7000021,"));
        }

        /// <summary>
        /// The press makes the unit accept pairing during this Link. The token comes back through
        /// onTokens later, so the helper blocks until tokens is filled.
        /// </summary>
        static Driver paired(Driver d, StandInUnit u, string address)
        {
            u.command("press");
            d.driver.Link(new[] { address });
            waitFor(() => d.tokens != string.Empty);
            return d;
        }

        [Fact]
        public void pairingKeepsATokenThatANewDriverReadsWith()
        {
            StandInUnit u = unit("127.0.0.31", "3c39e7000031", cSocket, "{\"power_w\": 5}");
            Driver first = paired(driver(), u, "127.0.0.31");
            Assert.Contains("3c39e7000031=", first.tokens);
            // The first driver is disposed so that only the second one talks to the unit
            // afterwards.
            first.Dispose();

            // With v1 off and the button not pressed again, only v2 with the kept token reads.
            u.command("v1 off");
            u.command("state {\"power_w\": 7}");
            // The second driver gets the first driver's token string. Its Units entry must
            // therefore show isPaired, and it reads 7W even though v1 is switched off.
            Driver second = driver(first.tokens);
            second.driver.Link(new[] { "127.0.0.31" });

            Assert.True(second.driver.Units.Single().isPaired);
            Assert.Contains(second.added, x => x.StartsWith("DeviceID:3c39e7000031-MET,") && x.Contains("Power:7W"));
        }

        [Fact]
        public void aRevokedTokenFallsBackToV1AndAsksForThePress()
        {
            StandInUnit u = unit("127.0.0.41", "3c39e7000041", cSocket, "{\"power_w\": 5}");
            Driver d = paired(driver(), u, "127.0.0.41");

            u.command("revoke");
            u.command("state {\"power_w\": 8}");
            // After revoke the kept token stops working. The Refresh must still deliver 8W, report
            // the press error, count one invalid token, clear tokens through onTokens, and leave
            // the unit unpaired.
            d.driver.Refresh();

            waitFor(() => d.has(d.updated, "Power:8W"));
            Assert.Contains(d.errors, x => x.Contains("requires physical button press"));
            Assert.Equal(1, d.invalidToken);
            Assert.Equal(string.Empty, d.tokens);
            Assert.False(d.driver.Units.Single().isPaired);
        }

        [Fact]
        public void socketSwitchesAndReportsARefusedSwitchOff()
        {
            StandInUnit u = unit("127.0.0.51", "3c39e7000051", cSocket);
            Driver d = driver();
            d.driver.Link(new[] { "127.0.0.51" });
            HomeWizardSocket socket = d.driver.Units.Single().Socket;

            // For the socket, setClose means switching on, and state becomes isClosed.
            socket.setClose();
            Assert.True(socket.isOn);
            Assert.Equal(SOLNOTECMoveState.isClosed, socket.state);
            Assert.Contains(d.updated, x => x.StartsWith("DeviceID:3c39e7000051,") && x.Contains("On:True"));

            u.command("lock on");
            // With the lock on, the unit refuses the switch-off. isOn stays true and the refusal
            // surfaces as an error, not an exception.
            socket.setOpen();
            Assert.True(socket.isOn);
            Assert.Contains(d.errors, x => x.Contains("API v1 OFF failed: the unit refused"));

            u.command("lock off");
            socket.setOpen();
            Assert.False(socket.isOn);
        }
    }
}
