/*
 * Models one HomeWizard unit on the local network and keeps its live state current for the child
 * devices built from it. updateFromDiscovery takes in the address, the product and which API
 * answered. Each poll reads the v2 API with the stored token or falls back to v1, probes v2 once
 * while it is still unknown, creates the child devices once the serial is known, and hands them
 * the state. A token comes from requestToken, or from the owner once the serial is known, and is
 * dropped when v2 answers 401. One lock guards both connections and the device list, and setV1Api
 * writes the API switch over whichever connection applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

using Crestron.SimplSharp;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SOLNOTEC.Support;
using SOLNOTEC.License;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    // ── One HomeWizard unit.  Holds the addressing (IP:port), the discovered
    //    product identity, the token and the child devices.  The unit is read
    //    over two connections: a v1 one without authentication and a v2 one
    //    that carries the bearer token.
    public class HomeWizardUnit : IDisposable
    {
        /// <summary>
        /// Last fallback for the product part of Name, used when neither product name nor product
        /// type is known.
        /// </summary>
        public const string cMaker = "HomeWizard";
        /// <summary>
        /// Passed as the user argument to Link and to every post and put call on both connections.
        /// </summary>
        public const string cUser = "local/crestron-home";

        SOLNOTECHomeWizard owner;
        string serialValue = String.Empty, productTypeValue = String.Empty, productNameValue = String.Empty, firmwareValue = String.Empty;
        string addressValue = String.Empty, tokenValue = String.Empty;
        int portValue;
        /// <summary>
        /// online is rewritten on each poll: true only when a read counted as readable and also
        /// produced a state object.
        /// </summary>
        bool v1Answered, v2Answered, v1On, online;
        readonly object sync = new object();
        readonly List<SOLNOTECBaseDevice> devices = new List<SOLNOTECBaseDevice>();
        HomeWizardSocket socket;
        Action<string> log;
        SOLNOTECHttp httpV1;   // v1: no authentication
        SOLNOTECHttp httpV2;   // v2: carries the bearer token
        // The token last set on the v2 connection's authentication header — resend it only when that changes.
        string sentToken = String.Empty;
        // True once the tokenless probe of this unit brought any answer.
        bool probed;

        /// <summary>
        /// Owner is set before recreateConnections, which reads Owner.onException. Null product
        /// strings become empty so that later comparisons with string.Empty hold.
        /// </summary>
        internal HomeWizardUnit(SOLNOTECHomeWizard owner, string serial, string address, int port, string productType, string productName)
        {
            setOwner(owner);
            setSerial(cleanSerial(serial));
            setAddress(address);
            setPort(port);
            setProductType(productType ?? string.Empty);
            setProductName(productName ?? string.Empty);
            recreateConnections();
        }

        public SOLNOTECHomeWizard Owner
        {
            get
            {
                return owner;
            }
        }

        void setOwner(SOLNOTECHomeWizard value)
        {
            owner = value;
        }

        public string Serial
        {
            get
            {
                return serialValue;
            }
        }

        void setSerial(string value)
        {
            serialValue = value;
        }

        public string ProductType
        {
            get
            {
                return productTypeValue;
            }
        }

        void setProductType(string value)
        {
            productTypeValue = value;
        }

        public string ProductName
        {
            get
            {
                return productNameValue;
            }
        }

        void setProductName(string value)
        {
            productNameValue = value;
        }

        public string Firmware
        {
            get
            {
                return firmwareValue;
            }
        }

        void setFirmware(string value)
        {
            firmwareValue = value;
        }

        public string Address
        {
            get
            {
                return addressValue;
            }
        }

        void setAddress(string value)
        {
            addressValue = value;
        }

        public int Port
        {
            get
            {
                return portValue;
            }
        }

        void setPort(int value)
        {
            portValue = value;
        }

        /// <summary>
        /// Example: address "host" with port 8080 gives "host:8080"; a port of 0 or below gives
        /// just "host". Also used in log and error texts.
        /// </summary>
        public string Key
        {
            get
            {
                return Port > 0 ? $"{Address}:{Port}" : Address;
            }
        }

        public string Token
        {
            get
            {
                return tokenValue;
            }
        }

        internal void setToken(string token)
        {
            tokenValue = token;
        }

        // The unit answered on the v1 connection.
        public bool hasV1
        {
            get
            {
                return v1Answered;
            }
        }

        void setHasV1(bool value)
        {
            v1Answered = value;
        }

        // The unit answered on the v2 connection.
        public bool hasV2
        {
            get
            {
                return v2Answered;
            }
        }

        void setHasV2(bool value)
        {
            v2Answered = value;
        }

        // The v1 state request last answered with HTTP 200.
        public bool v1Enabled
        {
            get
            {
                return v1On;
            }
        }

        void setV1Enabled(bool value)
        {
            v1On = value;
        }

        /// <summary>
        /// Only a non-empty token counts, so setToken(string.Empty) is how a token is dropped.
        /// </summary>
        public bool isPaired
        {
            get
            {
                return Token != string.Empty;
            }
        }

        // At least one API answers for this unit: v2 with a token, or v1.
        public bool isReadable
        {
            get
            {
                return isPaired || v1Enabled;
            }
        }

        public bool isOnline
        {
            get
            {
                return online;
            }
        }

        void setOnline(bool value)
        {
            online = value;
        }

        public HomeWizardSocket Socket
        {
            get
            {
                return socket;
            }
        }

        void setSocket(HomeWizardSocket value)
        {
            socket = value;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can loop over it while ensureDevices
        /// adds to the list.
        /// </summary>
        public List<SOLNOTECBaseDevice> Devices
        {
            get
            {
                lock (sync) return devices.ToList();
            }
        }

        // Label for support signs: product and the last six serial digits.
        public string Name
        {
            get
            {
                // Example: ProductType "HWE-SKT", no product name and serial "3c39e7aabbcc" give
                // "HWE-SKT AABBCC". A serial shorter than six characters falls back to the
                // address.
                string product = ProductName != string.Empty ? ProductName
                               : ProductType != string.Empty ? ProductType
                               : cMaker;
                return Serial.Length >= 6 ? $"{product} {Serial.Substring(Serial.Length - 6).ToUpperInvariant()}"
                                          : $"{product} {Address}";
            }
        }

        public override string ToString()
        {
            return $"{Serial}  key {Key}  {ProductType}  v1 {hasV1}/{v1Enabled}  v2 {hasV2}  {(isPaired ? "paired" : "unpaired")}  {(isOnline ? "online" : "offline")}";
        }

        // Serial in lowercase hex, all other characters dropped.
        public static string cleanSerial(string serial)
        {
            // Example: "3C:39-E7 aa" becomes "3c39e7aa"; null gives an empty string.
            return new string(((serial ?? string.Empty).Where(Uri.IsHexDigit)).ToArray()).ToLowerInvariant();
        }

        public void Dispose()
        {
            log?.Invoke("HomeWizard Dispose " + Address);
            // With the connections nulled, later reads, probes, token requests and switches return
            // early instead of touching disposed objects.
            lock (sync)
            {
                httpV1?.Dispose();
                httpV2?.Dispose();
                httpV1 = null;
                httpV2 = null;
            }
        }

        /// <summary>
        /// Children created later get the action in ensureDevices, from the stored log field.
        /// </summary>
        internal void setConsole(Action<string> action)
        {
            log = action;
            lock (sync)
            {
                if (httpV1 != null) httpV1.onConsole = action;
                if (httpV2 != null) httpV2.onConsole = action;
                foreach (SOLNOTECBaseDevice d in devices) d.onConsole = action;
            }
        }

        // (Re)creates both connection objects against the current address and
        // port.  Reusing one SOLNOTECHttp across an address change would keep the
        // old host, so the objects are disposed first.
        void recreateConnections()
        {
            log?.Invoke("HomeWizard recreate connections " + Key);
            lock (sync)
            {
                httpV1?.Dispose();
                httpV2?.Dispose();
                httpV1 = new SOLNOTECHttp(false, true) { onConsole = log, onException = Owner.onException };
                httpV1.Link(Port > 0 ? $"http://{Address}:{Port}" : "http://" + Address + "/", 5, cUser);
                httpV2 = new SOLNOTECHttp(false, true) { onConsole = log, onException = Owner.onException };
                httpV2.Link(Port > 0 ? $"https://{Address}:{Port}" : "https://" + Address + "/", 5, cUser);
                httpV2.AddDefaultHeader("User-Agent", "Crestron");
                // The new v2 connection carries no bearer header yet. Clearing sentToken makes the
                // next v2 read or switch add the header again.
                sentToken = string.Empty;
            }
        }

        // ── Discovery / detection ───────────────────────────────────────────────
        internal void updateFromDiscovery(string serial, string address, int port, string productType, string productName, bool answeredV1, bool answeredV2)
        {
            log?.Invoke($"HomeWizard discovery {serial} {address}:{port} {productType} {productName} v1={answeredV1} v2={answeredV2}");
            // Serial and product name are filled only while empty, product type is replaced by any
            // non-empty value, and the v1/v2 flags are only ever raised here.
            if (Serial == string.Empty && serial != string.Empty) setSerial(serial);
            if (!string.IsNullOrEmpty(productType)) setProductType(productType);
            if (ProductName == string.Empty && !string.IsNullOrEmpty(productName)) setProductName(productName);
            if (answeredV1) setHasV1(true);
            if (answeredV2) setHasV2(true);
            // With an unchanged address and port, the existing connections stay. Otherwise both
            // are rebuilt, each child device gets the new address, and a paired unit is passed to
            // Owner.setToken.
            if (address == Address && port == Port) return;
            setAddress(address);
            setPort(port);
            recreateConnections();
            foreach (SOLNOTECBaseDevice d in Devices) d.Address = address;
            if (isPaired) Owner.setToken(this);
        }

        // ── Token ───────────────────────────────────────────────────────────────
        // Asks the unit for a token over the v2 connection, on a fresh connection
        // when a token was already sent on it.  True when a token came back; it
        // is then stored.
        internal bool requestToken()
        {
            log?.Invoke("HomeWizard bootstrap " + Address);
            try
            {
                string response;
                bool succeeded;
                lock (sync)
                {
                    if (httpV2 == null) return false;
                    // recreateConnections also clears sentToken, so a later v2 read puts the
                    // bearer header back on the new connection.
                    if (sentToken != string.Empty) recreateConnections();
                    response = httpV2.postString("/api/", new JObject { ["type"] = "ping" }.ToString(Formatting.None), null, cUser);
                    succeeded = httpV2.Succeeded;
                    // Any answer, even a refusal, marks the unit as speaking v2.
                    if (httpV2.Answered) setHasV2(true);
                }
                if (!succeeded || string.IsNullOrWhiteSpace(response)) return false;
                // The reply's "serial" field is stored as the token. JObject.Parse throws on text
                // that is not a JSON object; the catch reports it and returns false, leaving any
                // stored token untouched.
                string token = JObject.Parse(response).Value<string>("serial") ?? string.Empty;
                if (token == string.Empty) return false;
                setToken(token);
                return true;
            }
            catch (Exception x)
            {
                Owner.onException?.Invoke("HomeWizard bootstrap " + Address, x);
                return false;
            }
        }

        // ── Polling ─────────────────────────────────────────────────────────────
        // v2 with the stored token first, else v1.  Returns the child devices
        // whose display changed, for re-registration.
        internal List<SOLNOTECBaseDevice> poll()
        {
            log?.Invoke($"HomeWizard poll {this}");
            List<SOLNOTECBaseDevice> changed = new List<SOLNOTECBaseDevice>();
            try
            {
                // Snapshot of each child's text before the read; a child whose text differs
                // afterwards is returned. Children created during this poll are missing from the
                // snapshot, so they never appear in the result.
                Dictionary<SOLNOTECBaseDevice, string> before =
                    Devices.ToDictionary(d => d, d => d.ToString());

                JObject state = null;
                bool? powerOn = null, cycles = null;
                bool readable = false;
                if (isPaired)
                    readable = readV2(ref state, ref powerOn, ref cycles);
                // v1 is read when v2 gave no state and v1 has answered before, v2 has not, or the
                // serial is still unknown. Example: a paired unit that gets a 401 has no state, so
                // with hasV1 set it is read over v1 in the same poll.
                if (state == null && (hasV1 || !hasV2 || Serial == string.Empty))
                    readable = readV1(ref state, ref powerOn, ref cycles) || readable;
                // Until v2 is known, a readable or still unidentified unit is probed once it first answers.
                if (!hasV2 && !probed)
                {
                    if (readable || Serial == string.Empty) probe();
                }
                // readable alone is not enough: readV2 on a 401 or another non-200 status, and
                // readV1 with its API disabled, can return true without a state, which leaves the
                // unit offline.
                setOnline(readable && state != null);

                // ensureDevices receives the same state object. With no serial yet it creates
                // nothing, and the next online poll tries again.
                if (isOnline) ensureDevices(state);

                foreach (SOLNOTECBaseDevice d in Devices)
                {
                    // Offline children are only marked unavailable and are not handed the state.
                    d.isAvailable = isOnline;
                    if (!isOnline) continue;
                    (d as HomeWizardMeter)?.UpdateFromMeasurement(state);
                    // The socket gets the flags from the same read; either flag is null when no
                    // features reply came.
                    if (d == Socket) Socket.UpdateSwitchState(powerOn, cycles);
                }

                foreach (SOLNOTECBaseDevice d in Devices)
                    if (before.TryGetValue(d, out string previous) && previous != d.ToString())
                        changed.Add(d);
            }
            catch (Exception x)
            {
                // The exception is reported to the owner, and the method still returns the list,
                // which holds only what was added before the throw.
                Owner.onException?.Invoke("HomeWizard poll " + Address, x);
            }
            return changed;
        }

        // API v2 with the token: state, plus the flags of a socket.
        bool readV2(ref JObject state, ref bool? powerOn, ref bool? cycles)
        {
            log?.Invoke("HomeWizard v2 read " + Address);
            int status;
            JObject flags;
            string stateText = null, flagsText = null;
            bool answered;
            lock (sync)
            {
                if (httpV2 == null) return false;
                // The bearer header is set only when the token differs from the one last sent, for
                // example after a new token or after recreateConnections cleared sentToken.
                if (sentToken != Token)
                {
                    httpV2.AddBearerAuthentication(Token);
                    sentToken = Token;
                }
                // Device information is fetched only while the serial or the firmware is missing,
                // so a steady read is the state request plus, for a socket, the features request.
                if (Serial == string.Empty || Firmware == string.Empty)
                {
                    string device = httpV2.getString("/api/device", 1);
                    if (httpV2.Succeeded) applyDeviceInfo(parse(device));
                }
                stateText = httpV2.getString("/api/v2/state", 1);
                // Status and Answered are copied before the features request, which would
                // overwrite them.
                status = httpV2.Status;
                answered = httpV2.Answered;
                // The flags are only fetched while the state answers.
                if (answered && status == 200 && isSocket())
                    flagsText = httpV2.getString("/api/v2/features", 1);
            }
            // A 401 drops the token and hands the unit to Owner.setToken. The method returns true so
            // the unit counts as reachable, but without a state it stays offline unless v1
            // supplies one.
            if (status == 401)
            {
                log?.Invoke("HomeWizard v2 read " + Address + " token no longer valid");
                setToken(string.Empty);
                Owner.setToken(this);
                return true;
            }
            if (!answered) return false;
            setHasV2(true);
            // Any other status marks the unit reachable over v2 without giving a state.
            if (status != 200) return true;
            state = parse(stateText);
            // parse returns null for a missing or bad features reply, and the socket flags then
            // stay null.
            flags = parse(flagsText);
            if (flags != null)
            {
                powerOn = flags.Value<bool?>("power_on");
                cycles = flags.Value<bool?>("cycles");
            }
            return true;
        }

        // API v1: state plus the API's own enabled switch.
        bool readV1(ref JObject state, ref bool? powerOn, ref bool? cycles)
        {
            log?.Invoke("HomeWizard v1 read " + Address);
            string stateText = null, flagsText = null;
            int status = 0;
            bool answered;
            lock (sync)
            {
                if (httpV1 == null) return false;
                // While the identity is incomplete, a device request that gets no answer ends the
                // read at once with v1 marked disabled.
                if (Serial == string.Empty || Firmware == string.Empty)
                {
                    string device = httpV1.getString("/api/device", 1);
                    if (!httpV1.Answered)
                    {
                        setV1Enabled(false);
                        return false;
                    }
                    JObject info = httpV1.Succeeded ? parse(device) : null;
                    // Only a reply that carries a serial number marks v1 as answered here.
                    if (!string.IsNullOrEmpty(info?.Value<string>("serial_number")))
                    {
                        setHasV1(true);
                        applyDeviceInfo(info);
                    }
                }
                stateText = httpV1.getString("/api/v1/state", 1);
                status = httpV1.Status;
                answered = httpV1.Answered;
                // The flags are only fetched while the state answers.
                if (answered && status == 200 && isSocket())
                    flagsText = httpV1.getString("/api/v1/features", 1);
            }
            if (!answered)
            {
                setV1Enabled(false);
                return false;
            }
            // A 403 also counts as a v1 unit, one with its API switched off. Any other status
            // leaves hasV1 as it was.
            if (status == 200 || status == 403) setHasV1(true);
            setV1Enabled(status == 200);
            if (!v1Enabled)
            {
                log?.Invoke($"HomeWizard v1 read {Address} API 1 disabled ({status})");
                // Returning hasV1 keeps a known v1 unit with its API off readable, though it stays
                // offline because there is no state.
                return hasV1;
            }
            state = parse(stateText);
            JObject flags = parse(flagsText);
            if (flags != null)
            {
                powerOn = flags.Value<bool?>("power_on");
                cycles = flags.Value<bool?>("cycles");
            }
            return true;
        }

        // A tokenless device request on the v2 connection: any answer marks the
        // unit probed, 200 or 401 marks it as answering v2.
        void probe()
        {
            log?.Invoke("HomeWizard probe " + Key);
            lock (sync)
            {
                if (httpV2 == null) return;
                // The reply body is discarded; only Answered and Status are used.
                httpV2.getString("/api/device", 1);
                if (httpV2.Answered) probed = true;
                if (httpV2.Answered && (httpV2.Status == 401 || httpV2.Status == 200)) setHasV2(true);
            }
        }

        // Identity and firmware from a device information response.
        void applyDeviceInfo(JObject device)
        {
            log?.Invoke("HomeWizard device info " + Address);
            if (device == null) return;
            // The serial is filled only when unknown; the other fields are replaced by any
            // non-empty value.
            string serial = cleanSerial(device.Value<string>("serial_number"));
            if (Serial == string.Empty && serial != string.Empty) setSerial(serial);
            string productType = device.Value<string>("product_type") ?? string.Empty;
            if (productType != string.Empty) setProductType(productType);
            string productName = device.Value<string>("product_name") ?? string.Empty;
            if (productName != string.Empty) setProductName(productName);
            string firmware = device.Value<string>("firmware_version") ?? string.Empty;
            if (firmware != string.Empty) setFirmware(firmware);
            // Once the serial is known, the owner may hold a token for it.
            if (Serial != string.Empty && !isPaired) setToken(Owner.getToken(this));
        }

        JObject parse(string response)
        {
            log?.Invoke("HomeWizard parse " + Address);
            // Blank text and invalid JSON, including a JSON array, both give null, so callers
            // treat them alike as no data.
            if (string.IsNullOrWhiteSpace(response)) return null;
            try { return JObject.Parse(response); }
            catch (Exception x)
            {
                log?.Invoke("HomeWizard parse " + Address + " failed: " + x.Message);
                return null;
            }
        }

        // Product type prefixes.
        internal bool isSocket()
        {
            return ProductType.StartsWith("HWE-SKT", StringComparison.OrdinalIgnoreCase);
        }

        internal bool isWaterMeter()
        {
            return ProductType.StartsWith("HWE-WTR", StringComparison.OrdinalIgnoreCase);
        }

        internal bool isBattery()
        {
            return ProductType.StartsWith("HWE-BAT", StringComparison.OrdinalIgnoreCase);
        }

        internal bool wasProbed()
        {
            return probed;
        }

        internal bool isP1Meter()
        {
            return ProductType.StartsWith("SDM", StringComparison.OrdinalIgnoreCase);
        }

        // Creates the child devices the first time the identity is known.  A
        // P1 meter also gains one device per external P1 meter listed in the
        // state.
        void ensureDevices(JObject device)
        {
            log?.Invoke("HomeWizard ensure " + Address + " " + ProductType);
            if (Serial == string.Empty) return;
            lock (sync)
            {
                // Children are created only while the list is empty. A unit matching none of the
                // types keeps an empty list, so creation is retried on each online poll, for
                // example until measuresPower accepts the state.
                if (devices.Count == 0)
                {
                    if (isSocket())
                    {
                        setSocket(new HomeWizardSocket(this));
                        devices.Add(Socket);
                        // A socket yields two children: the switchable socket and a readings
                        // meter.
                        devices.Add(new HomeWizardMeter(this, HomeWizardRole.readings, string.Empty));
                    }
                    else if (isWaterMeter())
                    {
                        devices.Add(new HomeWizardMeter(this, HomeWizardRole.water, string.Empty));
                    }
                    else if (isBattery())
                    {
                        devices.Add(new HomeWizardMeter(this, HomeWizardRole.battery, string.Empty));
                    }
                    else if (isP1Meter() || HomeWizardMeter.measuresPower(device))
                    {
                        devices.Add(new HomeWizardMeter(this, HomeWizardRole.meter, string.Empty));
                    }
                    foreach (SOLNOTECBaseDevice d in devices) d.onConsole = log;
                }
                if (!isP1Meter()) return;
                // Runs on every online poll of a P1 meter, so external meters that appear later in
                // external_devices are added; an entry that disappears keeps its device.
                foreach (JObject externalMeter in (device?["external_devices"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    if (!String.Equals(externalMeter.Value<string>("model_name"), "p1_meter", StringComparison.OrdinalIgnoreCase)) continue;
                    string externalSerial = externalMeter.Value<string>("serial") ?? string.Empty;
                    if (externalSerial == string.Empty) continue;
                    // Skips an external meter already present for this serial, so repeated polls
                    // never add the same one twice.
                    if (devices.OfType<HomeWizardMeter>().Any(m => m.Role == HomeWizardRole.external && cleanSerial(m.ExternalId) == cleanSerial(externalSerial))) continue;
                    devices.Add(new HomeWizardMeter(this, HomeWizardRole.external, externalSerial) { onConsole = log });
                }
            }
        }

        // ── API switch ──────────────────────────────────────────────────────────
        // Sends the switch over v2 with the token when paired, else over v1.
        // Reports a failure to the owner; true when the request succeeded.
        internal bool setV1Api(bool enabled)
        {
            log?.Invoke($"HomeWizard v1 set {Address} {enabled}");
            string response;
            bool succeeded;
            int status;
            // Example: enabled false gives the body {"power_on":false}.
            string body = new JObject { ["power_on"] = enabled }.ToString(Formatting.None);
            lock (sync)
            {
                // A paired unit sends over v2, refreshing the token header as readV2 does,
                // otherwise the request goes over v1. With neither connection the method returns
                // false without reporting anything.
                if (isPaired && httpV2 != null)
                {
                    if (sentToken != Token) { httpV2.AddBearerAuthentication(Token); sentToken = Token; }
                    response = httpV2.putString("/api/v2/features", body, null, cUser);
                    succeeded = httpV2.Succeeded;
                    status = httpV2.Status;
                }
                else if (httpV1 != null)
                {
                    response = httpV1.putString("/api/v1/features", body, null, cUser);
                    succeeded = httpV1.Succeeded;
                    status = httpV1.Status;
                }
                else return false;
            }
            if (!succeeded)
            {
                // Example: turning the API off with HTTP 400 gives the refusal text, status 0
                // gives "unreachable", and 500 gives "HTTP 500".
                string reason = status == 400 && !enabled ? "the unit refused (its display exposure is on)"
                              : status == 0 ? "unreachable"
                              : $"HTTP {status}";
                Owner.onError?.Invoke("HomeWizard " + Name + " at " + Key + " API v1 " + (enabled ? "ON" : "OFF") + " failed: " + reason);
                log?.Invoke($"HomeWizard v1 set {Address} {status} {response}");
                if (Socket != null) Owner.update(Socket);
            }
            // Owner.pairUnit is called after every attempt that reached a connection, successful or
            // not.
            Owner.pairUnit(this);
            return succeeded;
        }
    }
}
