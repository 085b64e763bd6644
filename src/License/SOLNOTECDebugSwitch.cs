/*
 * Decides whether the driver's logging is on and keeps the Logger running while it is. Start reads
 * the driver version and watches two file flags. A flag change, or a change seen by polling the
 * optional alsoOn function, runs update, which combines these inputs with the start-time setting,
 * prints the new state and raises onChanged. With atStart set, logging stays on for the object's
 * whole life.
 */
using System;
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Crestron.SimplSharp;

using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Turns the driver's Logger on while the driver's own flag or the HomeWizardDebug flag is
    /// set, while it was asked to at start, or while an optional outside switch reads true.
    /// Also reads the driver's own version number.
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable
    {
        #region public interface

        /// <summary>
        /// Raised when the driver's logging itself switches on or off; true means on.
        /// </summary>
        public Action<bool> onChanged;

        /// <summary>
        /// Handed any exception that used to vanish into the driver.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Handed a message for the attention of the driver's own console.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Read every poll.  Return true to turn the Logger on too; leave it null, or return
        /// false, and the flags are the only way it goes on.
        /// </summary>
        public Func<bool> alsoOn;

        #endregion

        #region public properties

        SOLNOTECLogger logger = new SOLNOTECLogger();
        public SOLNOTECLogger Logger
        {
            get
            {
                return logger;
            }
        }

        void setLogger(SOLNOTECLogger value)
        {
            logger = value;
        }

        bool on;
        public bool isOn
        {
            get
            {
                return on;
            }
        }

        void setOn(bool value)
        {
            on = value;
        }

        string version = "<unknown>";
        public string driverVersion
        {
            get
            {
                return version;
            }
        }

        void setDriverVersion(string value)
        {
            version = value;
        }

        #endregion

        #region private stuff

        Assembly driverAssembly;
        string moduleName;
        bool onAtStart;
        SOLNOTECFileFlag driverFlag;
        SOLNOTECFileFlag debugFlag;
        SOLNOTECPolling polling;
        readonly object sync = new object();
        bool outsideOn;
        bool disposed;

        #endregion

        /// <summary>
        /// With atStart true the Logger starts here, before Start is called, and update never turns
        /// logging off because onAtStart is part of every evaluation.
        /// </summary>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            driverAssembly = assembly;
            moduleName = module;
            onAtStart = atStart;
            setOn(atStart);
            if (isOn) startLogger();
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch Dispose");
            // disposed is set first so that a flag or polling callback arriving during teardown
            // returns early from update or checkAlsoOn.
            disposed = true;
            polling?.Dispose();
            driverFlag?.Dispose();
            debugFlag?.Dispose();
            Logger?.Stop();
        }

        /// <summary>
        /// Reads the version off the assembly and watches the two flags.
        /// </summary>
        public void Start()
        {
            string name = driverAssembly.GetName().Name;
            setDriverVersion(SOLNOTECLicenseFiles.driverVersion(driverAssembly));
            // An empty version from the license files is shown as "<unknown>".
            if (driverVersion == string.Empty) setDriverVersion("<unknown>");

            onConsole?.Invoke("Starting debug flag " + name);

            if (onAtStart) CrestronConsole.PrintLine(moduleName + " " + driverVersion + " SOLNOTECDebugSwitch process attached");

            // One flag is named after the driver assembly and the other is the HomeWizardDebug
            // flag; either one being set turns logging on.
            driverFlag = new SOLNOTECFileFlag(SOLNOTECFileFlag.cDefaultDir, name);
            debugFlag = new SOLNOTECFileFlag(SOLNOTECFileFlag.cDefaultDir, SOLNOTECFileFlag.cHomeWizardDebug);
            foreach (SOLNOTECFileFlag flag in new[] { driverFlag, debugFlag })
            {
                flag.onException = onFlagException;
                flag.onChanged = onFlagChanged;
                flag.Start();
            }

            // Without alsoOn no polling object is made, and the flags alone decide.
            if (alsoOn == null) return;
            // The outside switch has no change event, so it is polled.
            polling = new SOLNOTECPolling();
            polling.lowPriority = false;
            polling.onException = onPollingException;
            polling.onTimedout = checkAlsoOn;
            polling.Start(30);
            // Checked once straight away, so a true outside switch counts without waiting a full
            // polling period.
            checkAlsoOn();
        }

        void checkAlsoOn()
        {
            if (disposed) return;
            bool there = false;
            // An alsoOn that throws is reported and read as false.
            try { there = alsoOn?.Invoke() ?? false; }
            catch (Exception exc) { onException?.Invoke("SOLNOTECDebugSwitch checking the live logging switch", exc); }
            // update runs only when the outside value has changed since the last check.
            if (there == outsideOn) return;
            outsideOn = there;
            update();
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        #region private methods

        void update()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch on flag change");
            if (disposed) return;
            bool on;
            lock (sync)
            {
                // Example: onAtStart false, outsideOn false and the driver flag set gives on;
                // clearing that flag while the HomeWizardDebug flag is unset gives off.
                on = onAtStart || outsideOn || (driverFlag?.isSet ?? false) || (debugFlag?.isSet ?? false);
                // The lock keeps two callbacks from both printing and switching for the same
                // change; onChanged is raised outside it.
                if (on == isOn) return;
                CrestronConsole.PrintLine(moduleName + " " + driverVersion + " driver logging now " +
                                          (on ? "ON" : "OFF"));
                setOn(on);
                // Switching off only changes isOn; the Logger keeps running until Dispose.
                if (on) startLogger();
            }
            onChanged?.Invoke(on);
        }

        void startLogger()
        {
            Logger.Start();
            // A display target already set elsewhere is kept. Only a missing one is pointed at the
            // console, with the module name as a prefix.
            if (Logger.displayMessage == null) Logger.displayMessage = printLine;
        }

        void onFlagException(string where, Exception exc) { onException?.Invoke(where, exc); }
        void onFlagChanged(bool value) { update(); }

        void onPollingException(string where, Exception exc) { onException?.Invoke(where, exc); }

        void printLine(string text) { CrestronConsole.PrintLine(moduleName + " " + text); }

        #endregion
    }
}
