/*
 * Asks the processor's console for its version, extracts a three-number version with a regular
 * expression, and caches the result in static fields shared by every caller. Both version and
 * atLeast run read under one lock. read returns at once when a version is cached; otherwise it
 * tries again, with attempts after the third spaced at least a minute apart.
 */
using System;
using System.Text.RegularExpressions;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Crestron.SimplSharp;

using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Reads the control system's own firmware version from the processor's console
    /// and caches it once read.
    /// </summary>
    public static class SOLNOTECHomeVersion
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        static readonly object sync = new object();
        static int major;
        static int minor;
        static int attempts;
        static int lastAttempt;
        static string versionText = String.Empty;

        /// <summary>
        /// Returns an empty string while the version is still unread.
        /// </summary>
        public static string version()
        {
            onConsole?.Invoke("SOLNOTECHomeVersion version");
            lock (sync)
            {
                read();
                return versionText;
            }
        }

        /// <summary>
        /// True if the firmware is the named version or later.  unknown is what a call reads
        /// as while the version is still unread (no answer yet, or there was one but it made
        /// no sense).
        /// </summary>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke("SOLNOTECHomeVersion atLeast " + major + "." + minor);
            lock (sync)
            {
                read();
                if (versionText == String.Empty) return unknown;
                // Example: with a stored 2.8, atLeast(2, 5) and atLeast(2, 8) are true and
                // atLeast(3, 0) is false. The parameters hide the static fields, hence the
                // class-qualified names.
                return SOLNOTECHomeVersion.major > major || (SOLNOTECHomeVersion.major == major && SOLNOTECHomeVersion.minor >= minor);
            }
        }

        static void read()
        {
            if (versionText != String.Empty) return;
            // After three attempts, at most one a minute.
            if (attempts >= 3 && Environment.TickCount - lastAttempt < 60_000) return;
            ++attempts;
            lastAttempt = Environment.TickCount;
            onConsole?.Invoke("SOLNOTECHomeVersion reading attempt " + attempts);
            try
            {
                String reply = String.Empty;
                // The reply is matched even when the command reports failure; only a
                // regular-expression match counts.
                bool fine = CrestronConsole.SendControlSystemCommand(SOLNOTECHomeConsole.cVersion, ref reply);
                Match m = match(reply);
                onConsole?.Invoke("SOLNOTECHomeVersion reply fine " + fine + " matched " + m.Success);
                // No match leaves versionText empty, so the next call tries again, subject to the
                // spacing above.
                if (!m.Success) return;
                major = Int32.Parse(m.Groups[2].Value);
                minor = Int32.Parse(m.Groups[3].Value);
                versionText = m.Groups[1].Value;
            }
            catch (Exception exc) { onException?.Invoke("SOLNOTECHomeVersion version", exc); }
        }

        static Match match(String text)
        {
            onConsole?.Invoke("SOLNOTECHomeVersion parsing");
            // Firmware label, then the three-part version that must follow it.
            Match found = Match.Empty;
            foreach (String label in new[] { @"Firmware Version", @"Operating System" })
            {
                // The labels are tried in order and the first match wins; \D+ skips the non-digit
                // text between the label and the numbers. Group 1 is the whole version, groups 2
                // and 3 its major and minor.
                found = Regex.Match(text ?? String.Empty, Regex.Escape(label) + @"\D+((\d+)\.(\d+)\.\d+)");
                if (found.Success) break;
            }
            return found;
        }
    }
}
