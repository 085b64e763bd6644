/*
 * What the driver offers its host beside the units: the debug switch, the control system's
 * version and the interlock button list.
 */
using System;
using System.Collections.Generic;
using System.IO;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Support;
using Xunit;

namespace HomeWizard.Tests
{
    /// <summary>
    /// HostTests implements ICPLLCOwner so the interlock test can pass itself as the owner of the
    /// list it builds.
    /// </summary>
    public class HostTests : UnitTests, ICPLLCOwner
    {
        [Fact]
        public void debugSwitchFollowsTheFlagFile()
        {
            string flag = Path.Combine(SOLNOTECFileFlag.cDefaultDir, SOLNOTECFileFlag.cHomeWizardDebug);
            Directory.CreateDirectory(SOLNOTECFileFlag.cDefaultDir);
            // The flag file is deleted first so the switch starts off no matter what an earlier
            // run left behind.
            File.Delete(flag);
            var changes = new List<bool>();
            var logged = new List<string>();
            using (var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECHomeWizard).Assembly, "HomeWizard", false))
            {
                debug.onChanged = on => { lock (changes) changes.Add(on); };
                debug.Start();
                debug.Logger.displayMessage = logged.Add;
                Assert.False(debug.isOn);

                // Creating the empty flag file turns the switch on. Deleting it turns it off
                // again, and each change arrives asynchronously through onChanged.
                File.WriteAllText(flag, string.Empty);
                waitFor(() => debug.isOn);
                debug.Log("hello");
                File.Delete(flag);
                waitFor(() => !debug.isOn);

                // Exactly one change each way is recorded. The one Log call made while the switch
                // was on reaches displayMessage.
                Assert.Equal(new[] { true, false }, changes);
                Assert.Equal(new[] { "hello" }, logged);
            }
        }

        [Fact]
        public void versionIsReadFromTheConsoleReply()
        {
            // version() reads this environment variable. A reply without a version yields an empty
            // string, and atLeast with true as its third argument then passes.
            Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_REPLY", "no version here");
            Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 8, true));

            // From "2.8.1", atLeast(2, 8) holds, while 2.9 and 3.0 are both above it.
            Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_REPLY", "Firmware Version: 2.8.1 (Oct 1 2026)");
            Assert.Equal("2.8.1", SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 8));
            Assert.False(SOLNOTECHomeVersion.atLeast(2, 9));
            Assert.False(SOLNOTECHomeVersion.atLeast(3, 0));
        }

        [Fact]
        public void interlockListKeepsTheModeSet()
        {
            var modes = new CPLLCSDKDeviceListInterlock(this, new SOLNOTECListButtonsDevice { Name = "Modes", coverType = "modes" }, "mode");
            Assert.Equal(string.Empty, modes.Current);

            // Setting a second mode replaces the first, so Current holds only the last one set.
            modes.setMode("away");
            modes.setMode("home");

            Assert.Equal("home", modes.Current);
        }
    }
}
