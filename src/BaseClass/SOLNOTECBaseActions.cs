/*
 * The base of a driver: the callbacks through which it reports to its host, its linked and online
 * state, its poll period, and the check of the static addresses that the host hands it.
 */
using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onBegin;
        public Action onEnd;
        public Action onInvalidIP;
        public Action onInvalidToken;

        public bool isLinked { get; protected set; }
        public bool isOnline { get; protected set; }
        public int pollingSeconds { get; set; } = 30;

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Example: "192.168.1.20" and "192.168.1.20:8080" are valid; "192.168.1.256",
        /// "192.168.1.20:0" and "unit.local" are not.
        /// </summary>
        public bool isValidAddress(string address)
        {
            Match m = Regex.Match(address ?? string.Empty, @"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})(?::(\d{1,5}))?$");
            if (!m.Success) return false;
            for (int i = 1; i <= 4; i++)
                if (int.Parse(m.Groups[i].Value) > 255) return false;
            if (!m.Groups[5].Success) return true;
            int port = int.Parse(m.Groups[5].Value);
            return port >= 1 && port <= 65535;
        }
    }
}
