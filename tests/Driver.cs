/*
 * Test helpers: starts stand-in units and drivers for one test, records what a driver reports, and
 * waits for a condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using HomeWizardStandIn;
using SOLNOTEC.Devices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HomeWizard.Tests
{
    /// <summary>
    /// Each Driver owns one SOLNOTECHomeWizard and turns its callbacks into lists and counters that
    /// tests can assert on. Disposing it disposes that driver.
    /// </summary>
    public class Driver : IDisposable
    {
        public readonly SOLNOTECHomeWizard driver = new SOLNOTECHomeWizard { discoverySeconds = 1 };
        /// <summary>
        /// Each entry is the ToString of a reported device, or an error message. Callbacks append
        /// under the list's lock and has reads under the same lock, because reports can arrive
        /// while a test is polling.
        /// </summary>
        public readonly List<string> added = new List<string>(), updated = new List<string>(), errors = new List<string>();
        /// <summary>
        /// These count calls to onInvalidIP and onInvalidToken. In
        /// linkReportsDevicesOnceAndUnitsNotFound, four of the six addresses passed to Link must
        /// land in invalidIP.
        /// </summary>
        public int invalidIP, invalidToken;
        /// <summary>
        /// These hold the last string the driver handed to onTokens or onBaselines. They start
        /// empty, so a test can wait for tokens to become non-empty, then pass the string to a new
        /// Driver to carry it over.
        /// </summary>
        public string tokens = string.Empty, baselines = string.Empty;

        /// <summary>
        /// The default of 600 polling seconds means tests get fresh readings only from Refresh.
        /// MeterTests passes 1 to exercise the periodic poll.
        /// </summary>
        public Driver(string tokens = "", string baselines = "", int pollingSeconds = 600)
        {
            driver.tokens = tokens;
            driver.baselines = baselines;
            driver.pollingSeconds = pollingSeconds;
            driver.onAdd = d => { lock (added) added.Add(d.ToString()); };
            driver.onUpdate = d => { lock (updated) updated.Add(d.ToString()); };
            driver.onError = m => { lock (errors) errors.Add(m); };
            driver.onInvalidIP = () => invalidIP++;
            driver.onInvalidToken = () => invalidToken++;
            driver.onTokens = t => this.tokens = t;
            driver.onBaselines = b => this.baselines = b;
        }

        /// <summary>
        /// This is a substring match over the entries. For example, "Power:99W" matches any device
        /// string that contains it.
        /// </summary>
        public bool has(List<string> list, string text)
        {
            lock (list) return list.Any(x => x.Contains(text));
        }

        public void Dispose()
        {
            driver.Dispose();
        }
    }

    public abstract class UnitTests : IDisposable
    {
        readonly List<IDisposable> started = new List<IDisposable>();

        protected StandInUnit unit(string address, string serial, string type, string state = "{}", bool advertise = false)
        {
            var u = new StandInUnit(address, serial, type, null, advertise);
            u.Start();
            started.Add(u);
            u.command("state " + state);
            return u;
        }

        protected Driver driver(string tokens = "", string baselines = "", int pollingSeconds = 600)
        {
            var d = new Driver(tokens, baselines, pollingSeconds);
            started.Add(d);
            return d;
        }

        protected static void waitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            started.Reverse();
            foreach (IDisposable d in started) d.Dispose();
        }
    }
}
