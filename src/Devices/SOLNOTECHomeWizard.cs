/*
 * Discovers energy units by browsing two mDNS service types and by scanning configured static
 * addresses, and keeps one HomeWizardUnit per serial or address. Link runs a first discovery and
 * device pass, then starts a periodic poll that repeats it and a shorter search poll that retries
 * pairing for units that are offline or unpaired. Pairing tokens and daily/monthly energy
 * baselines sit in maps under accessLock, and every change to them is published as a serialized
 * string through onTokens or onBaselines so the host can persist it and feed it back through the
 * setters. pollingLock serializes the discovery and device-refresh passes, and accessLock is taken
 * inside it for the shared collections. Child devices are reported once through onAdd and
 * afterwards through onUpdate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECHomeWizard : SOLNOTECBaseActions
    {
        public const string serviceV1 = "_hwenergy._tcp";
        public const string serviceV2 = "_homewizard._tcp";
        public const int cPairSeconds = 10;
        public const int cSearchMinutes = 10;
        public Action<string> onTokens;
        public Action<string> onBaselines;
        /// <summary>
        /// Volatile because the poll callbacks on other threads read it to stop work once Dispose
        /// has begun.
        /// </summary>
        private volatile bool disposing;
        /// <summary>
        /// Whether searchPoll is running, so startPolling only starts or stops it when the need
        /// changes.
        /// </summary>
        private bool searching;
        private int discoverySecondsValue = 3;
        private readonly object accessLock = new object();
        /// <summary>
        /// Guarded by accessLock; readers take a copy through Units.
        /// </summary>
        private readonly List<HomeWizardUnit> unitList = new List<HomeWizardUnit>();
        /// <summary>
        /// Tokens are keyed both by serial and by unit Key, compared case-insensitively, so a unit
        /// can be matched whichever one is known.
        /// </summary>
        private readonly Dictionary<string, string> tokenMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Baseline> baselineMap = new Dictionary<string, Baseline>(StringComparer.OrdinalIgnoreCase);
        private readonly List<SOLNOTECBaseDevice> childList = new List<SOLNOTECBaseDevice>();
        private List<string> staticAddresses = new List<string>();
        private readonly SOLNOTECPolling polling = new SOLNOTECPolling();
        private readonly SOLNOTECPolling searchPoll = new SOLNOTECPolling();
        /// <summary>
        /// Held for a whole discovery and device pass, so periodic polling, pairing and disposal
        /// never run a pass at the same time.
        /// </summary>
        private readonly object pollingLock = new object();
        /// <summary>
        /// End of the window after Link during which the search poll keeps running even if every
        /// unit is online.
        /// </summary>
        private DateTime searchUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Last error message built by startPolling, so an unchanged message is not reported on
        /// every poll.
        /// </summary>
        private string lastError = string.Empty;

        public SOLNOTECHomeWizard()
        {
            polling.onTimedout = onPollingTimedout;
            searchPoll.onTimedout = onSearchTimedout;
            searchPoll.minimum = cPairSeconds;
            searchPoll.lowPriority = false;
        }

        public List<HomeWizardUnit> Units
        {
            // Returns a copy, so callers can iterate and call into units without holding
            // accessLock.
            get { lock (accessLock) { return unitList.ToList(); } }
        }

        public int discoverySeconds
        {
            get { return discoverySecondsValue; }
            set { discoverySecondsValue = value; }
        }

        public override void Dispose()
        {
            onConsole?.Invoke("dispose");

            try
            {
                // Set first so that poll callbacks already running bail out at their next check.
                disposing = true;

                polling.Dispose();
                searchPoll.Dispose();

                // Taking pollingLock waits for any discovery or device pass in progress before its
                // units are disposed.
                lock (pollingLock)
                {
                    foreach (var u in Units)
                        u.Dispose();
                }
            }
            catch (Exception e) { onException?.Invoke("dispose", e); }
        }

        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("setConsole");

            polling.onConsole = console;
            searchPoll.onConsole = console;

            foreach (var u in Units)
                u.setConsole(console);
        }

        /// <summary>
        /// Serialized as key=token pairs joined by ';', the format the setter reads back.
        /// </summary>
        public string tokens
        {
            get
            {
                lock (accessLock)
                    return string.Join(";", tokenMap.Select(x => x.Key + "=" + x.Value));
            }

            set
            {
                lock (accessLock)
                {
                    tokenMap.Clear();

                    // Entries without '=', with '=' first, or with nothing after it are skipped;
                    // for example "A=x;=y;B=" keeps only A.
                    foreach (string p in (value ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int i = p.IndexOf('=');
                        if (i >= 1 && i != p.Length - 1)
                            tokenMap[p.Substring(0, i).Trim()] = p.Substring(i + 1).Trim();
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the token stored under the serial and falls back to the one stored under the
        /// unit Key; returns an empty string if neither exists.
        /// </summary>
        internal string getToken(HomeWizardUnit u)
        {
            lock (accessLock)
            {
                string token;
                if (u.Serial != string.Empty && tokenMap.TryGetValue(u.Serial, out token)) return token;
                if (tokenMap.TryGetValue(u.Key, out token)) return token;
                return string.Empty;
            }
        }

        internal void setToken(HomeWizardUnit u)
        {
            onConsole?.Invoke("setToken: " + u);

            lock (accessLock)
            {
                // When the serial already maps to a different token, every key holding that old
                // token is removed, so stale entries under old addresses do not survive a
                // re-pairing.
                if (u.Serial != string.Empty && tokenMap.TryGetValue(u.Serial, out string previous) && previous != u.Token)
                {
                    foreach (string k in tokenMap.Where(x => x.Value == previous).Select(x => x.Key).ToList())
                        tokenMap.Remove(k);
                }

                foreach (string k in new[] { u.Serial, u.Key }.Where(x => x != string.Empty))
                {
                    // An empty token removes both the serial and Key entries instead of storing an
                    // empty value.
                    if (u.Token == string.Empty)
                        tokenMap.Remove(k);
                    else
                        tokenMap[k] = u.Token;
                }
            }

            // The tokens string is built after accessLock is released, because the getter takes
            // the lock itself.
            onTokens?.Invoke(tokens);

            // An empty token means the unit must be paired again, so the search poll is restarted
            // to retry pairing every cPairSeconds.
            if (u.Token == string.Empty)
            {
                onInvalidToken?.Invoke();
                onError?.Invoke("performPairing " + u.Name + "[" + u.Key + "] requires physical button press");
                if (!disposing)
                    searchPoll.Start(cPairSeconds);
            }
        }

        /// <summary>
        /// Each entry is key=day:value:month:monthValue, with numbers in invariant culture so the
        /// string parses the same on any locale.
        /// </summary>
        public string baselines
        {
            get
            {
                lock (accessLock)
                    return string.Join(";", baselineMap.Select(x => x.Key + "=" + x.Value.day + ":" + x.Value.value.ToString(CultureInfo.InvariantCulture) + ":" + x.Value.month + ":" + x.Value.monthValue.ToString(CultureInfo.InvariantCulture)));
            }

            set
            {
                lock (accessLock)
                {
                    baselineMap.Clear();

                    foreach (string p in (value ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int i = p.IndexOf('=');
                        if (i < 1) continue;

                        string[] v = p.Substring(i + 1).Split(':');
                        // Entries that do not have exactly four fields, or whose two numbers fail
                        // to parse, are dropped.
                        if (v.Length == 4 && double.TryParse(v[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double day) && double.TryParse(v[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double month))
                            baselineMap[p.Substring(0, i).Trim()] = new Baseline { day = v[0], value = day, month = v[2], monthValue = month };
                    }
                }
            }
        }

        /// <summary>
        /// Turns a cumulative meter reading into usage since the start of the current day and
        /// month, rebasing when a new day or month begins.
        /// </summary>
        internal void energy(string id, double v, out double day, out double month)
        {
            onConsole?.Invoke("energyResetting: " + id + "[" + v + "]");

            DateTime now = DateTime.Now;
            string d = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string m = now.ToString("yyyyMM", CultureInfo.InvariantCulture);
            bool rebased = false;

            lock (accessLock)
            {
                if (!baselineMap.TryGetValue(id, out Baseline b))
                {
                    b = new Baseline();
                    baselineMap[id] = b;
                }

                // A reading below either stored baseline means the counter went backwards, so both
                // periods are cleared and rebased on this reading.
                if (v < b.value || v < b.monthValue)
                {
                    b.day = string.Empty;
                    b.month = string.Empty;
                }

                // Example: a stored value of 100 and monthValue of 80 for today with v=105 gives
                // day=5 and month=25; with v=50 both rebase and return 0.
                if (b.day != d)
                {
                    b.day = d;
                    b.value = v;
                    rebased = true;
                }

                if (b.month != m)
                {
                    b.month = m;
                    b.monthValue = v;
                    rebased = true;
                }

                day = v - b.value;
                month = v - b.monthValue;
            }

            // Baselines are published only when a day or month was rebased, not on every reading.
            if (!rebased) return;
            onBaselines?.Invoke(baselines);
        }

        public void Link(IEnumerable<string> addresses = null)
        {
            onConsole?.Invoke("Linking");
            if (disposing) return;

            try
            {
                onBegin?.Invoke();

                // Trims, drops empty entries and removes duplicates before the addresses are
                // validated.
                var addrs = (addresses ?? new string[0])
                    .Select(x => (x ?? string.Empty).Trim())
                    .Where(x => x != string.Empty)
                    .Distinct()
                    .ToList();

                foreach (var a in addrs.Where(x => !isValidAddress(x)))
                {
                    onConsole?.Invoke("Linking address [" + a + "] must be a valid IPv4 address .. ignored");
                    onInvalidIP?.Invoke();
                }

                // Only addresses that pass isValidAddress are kept; the rest were reported just
                // above.
                lock (accessLock) { staticAddresses = addrs.Where(isValidAddress).ToList(); }

                lock (pollingLock)
                {
                    if (disposing) return;
                    discoverUnits();
                    foreach (var u in Units)
                    {
                        if (disposing) break;
                        devices(u);
                    }
                }

                // Opens the search window, so the search poll keeps trying to find and pair units
                // for cSearchMinutes after linking.
                lock (accessLock) { searchUntilUtc = DateTime.UtcNow.AddMinutes(cSearchMinutes); }
                isLinked = true;
                isOnline = Units.Any(u => u.isOnline);
                if (disposing) return;
                // force makes startPolling report the current error even if it matches the last
                // one and start the search poll even if the flag says it is running.
                startPolling(true);
                polling.Start(pollingSeconds);
            }
            catch (Exception e) { onException?.Invoke("Linking", e); }
            finally { onEnd?.Invoke(); }
        }

        /// <summary>
        /// Reports missing units and starts or stops the search poll according to whether units are
        /// missing or the search window is still open.
        /// </summary>
        private void startPolling(bool force)
        {
            onConsole?.Invoke("startPolling [" + force + "]");

            var all = Units;
            var missing = all.Where(u => !u.isOnline).ToList();
            string message = string.Empty;

            if (all.Count == 0)
                message = "Linking no HomeWizard Devices found";
            else if (missing.Count > 0)
                message = "Linking HomeWizard Devices not found: " + string.Join(", ", missing.Select(x => x.Name)) + ".";

            bool report;
            lock (accessLock)
            {
                // lastError is overwritten even with an empty message, so an error that clears and
                // later comes back is reported again.
                report = message != string.Empty && (force || message != lastError);
                lastError = message;
            }
            if (report) onError?.Invoke(message);
            if (disposing) return;

            // The search continues while any unit is offline or the window after Link remains
            // open.
            bool search = missing.Count > 0 || searchRemains();
            bool start;
            bool stop;
            lock (accessLock)
            {
                start = search && (force || !searching);
                stop = !search && searching;
                searching = search;
            }
            if (start) searchPoll.Start(cPairSeconds);
            if (stop) searchPoll.Stop();
        }

        private bool searchRemains()
        {
            lock (accessLock) { return DateTime.UtcNow < searchUntilUtc; }
        }

        private void discoverUnits()
        {
            onConsole?.Invoke("discoverUnits");

            try
            {
                // Each service is browsed for at least one second, even if discoverySeconds is
                // zero or negative.
                foreach (string service in new[] { serviceV1, serviceV2 })
                {
                    List<SOLNOTECMdnsService> found;
                    using (var mdns = new SOLNOTECMdns { onConsole = onConsole, onException = onException })
                        found = mdns.Browse(service, Math.Max(1, discoverySeconds));

                    foreach (var s in found)
                    {
                        // The serial, product_type and product_name TXT values may be absent;
                        // missing ones become empty strings.
                        s.Txt.TryGetValue("serial", out string serial);
                        s.Txt.TryGetValue("product_type", out string productType);
                        s.Txt.TryGetValue("product_name", out string productName);

                        // v1 and v2 record which service type advertised the unit.
                        scanUnit(serial ?? string.Empty, s.Address ?? string.Empty, 0, productType ?? string.Empty, productName ?? string.Empty, service == serviceV1, service == serviceV2);
                    }
                }

                List<string> addresses;
                lock (accessLock) { addresses = staticAddresses.ToList(); }
                foreach (string item in addresses)
                {
                    // Static entries may be "address" or "address:port"; a port that fails to
                    // parse stays 0.
                    string[] p = item.Split(':');
                    int port = 0;
                    if (p.Length > 1) int.TryParse(p[1], out port);
                    scanUnit(string.Empty, p[0].Trim(), port, string.Empty, string.Empty, false, false);
                }
            }
            catch (Exception e) { onException?.Invoke("discoverUnits", e); }
        }
        /// <summary>
        /// Finds or creates the unit for an address, refreshes its details and, for an unpaired
        /// unit, loads any stored token.
        /// </summary>
        private void scanUnit(string serial, string address, int port, string productType, string productName, bool v1, bool v2)
        {
            onConsole?.Invoke("scanUnit: serial=[" + serial + "] address[" + address + "] port[" + port + "] product[" + productType + "] fallback[" + productName + "] v1[" + v1 + "] v2[" + v2 + "]");
            if (address == string.Empty) return;
            if (disposing) return;

            serial = HomeWizardUnit.cleanSerial(serial);
            // Ports 80, 443 and negative values become 0, so "host", "host:80" and "host:443"
            // match the same address:port key.
            if (port == 80 || port == 443 || port < 0) port = 0;

            HomeWizardUnit u;
            lock (accessLock)
            {
                // Matching by serial first lets a unit that moved to a new address keep its entry;
                // the address:port key is used only when the serial is empty or unknown.
                u = unitList.FirstOrDefault(x => x.Serial != string.Empty && x.Serial == serial);
                if (u == null)
                    u = unitList.FirstOrDefault(x => x.Key == (port > 0 ? address + ":" + port : address));
                if (u == null)
                {
                    u = new HomeWizardUnit(this, serial, address, port, productType, productName);
                    u.setConsole(onConsole);
                    unitList.Add(u);
                }
            }

            u.updateFromDiscovery(serial, address, port, productType, productName, v1, v2);

            if (!u.isPaired)
                u.setToken(getToken(u));
        }
        /// <summary>
        /// Asks the periodic poll to run now rather than running discovery on the calling thread.
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke("Refresh");
            polling.PollNow();
        }
        /// <summary>
        /// The periodic pass: rediscover, refresh every unit's devices, update online state, then
        /// let startPolling decide on errors and searching without forcing.
        /// </summary>
        private void onPollingTimedout()
        {
            onConsole?.Invoke("onPollingTimedout");

            try
            {
                lock (pollingLock)
                {
                    if (disposing) return;
                    discoverUnits();
                    foreach (var u in Units)
                    {
                        if (disposing) return;
                        devices(u);
                    }
                    isOnline = Units.Any(x => x.isOnline);
                    startPolling(false);
                }
            }
            catch (Exception e) { onException?.Invoke("onPollingTimedout", e); }
        }
        /// <summary>
        /// Runs every cPairSeconds while searching and tries to pair each unit that is offline or
        /// not yet paired.
        /// </summary>
        private void onSearchTimedout()
        {
            onConsole?.Invoke("onSearchTimedout");

            try
            {
                if (disposing) return;
                // Read before the pairing attempts, so the stop decision uses the window as it was
                // when this pass began.
                bool remaining = searchRemains();

                foreach (var u in Units.Where(x => !x.isOnline || !x.isPaired))
                {
                    if (disposing) return;
                    // Pairing runs outside pollingLock; the lock is taken only to store the token
                    // and refresh devices after a successful pairing.
                    if (!u.requestToken()) continue;

                    lock (pollingLock)
                    {
                        if (disposing) return;
                        setToken(u);
                        devices(u);
                    }
                }

                // The search stops only once its window is over and every unit is both online and
                // paired.
                if (!remaining && Units.All(x => x.isOnline && x.isPaired))
                {
                    lock (accessLock) { searching = false; }
                    searchPoll.Stop();
                }
            }
            catch (Exception e) { onException?.Invoke("onSearchTimedout", e); }
        }

        internal void pairUnit(HomeWizardUnit u)
        {
            onConsole?.Invoke("pairUnit: " + u);

            // Does not wait for a pass in progress; it requests an immediate poll instead, which
            // refreshes every unit's devices.
            if (!Monitor.TryEnter(pollingLock))
            {
                polling.PollNow();
                return;
            }

            try
            {
                if (!disposing) devices(u);
            }
            finally { Monitor.Exit(pollingLock); }
        }
        /// <summary>
        /// Refreshes the unit's devices, registers any new ones, then sends an update for each
        /// device returned.
        /// </summary>
        internal void devices(HomeWizardUnit u)
        {
            onConsole?.Invoke("devices: " + u);

            var all = u.poll();
            setDevices(u);
            // update only reports devices registered in childList, so devices not yet added are
            // skipped.
            foreach (var d in all) update(d);
        }
        private void setDevices(HomeWizardUnit u)
        {
            onConsole?.Invoke("setdevices: " + u);

            var all = u.Devices;
            List<SOLNOTECBaseDevice> added;

            lock (accessLock)
            {
                // New devices are added to childList under the lock, and onAdd is raised after the
                // lock is released.
                added = all.Where(isNew).ToList();
                childList.AddRange(added);
            }

            foreach (var d in added)
            {
                if (!disposing) onAdd?.Invoke(d);
            }
        }

        internal void update(SOLNOTECBaseDevice u)
        {
            onConsole?.Invoke("update: " + u);

            bool existing;
            lock (accessLock) { existing = childList.Contains(u); }

            if (existing && !disposing)
                onUpdate?.Invoke(u);
        }

        /// <summary>
        /// Reads childList without locking, so callers must hold accessLock.
        /// </summary>
        private bool isNew(SOLNOTECBaseDevice u)
        {
            return !childList.Contains(u);
        }

        /// <summary>
        /// value and monthValue are the meter readings at the start of the day and month named in
        /// day ("yyyyMMdd") and month ("yyyyMM").
        /// </summary>
        private sealed class Baseline
        {
            public double value;
            public double monthValue;
            public string day = string.Empty;
            public string month = string.Empty;
        }
    }
}
