/*
 * Does the host's part for the driver, as the control system that loads it would: prints the
 * control system's version, turns the driver's logging on and off with the debug switch, links the
 * driver to the static addresses on the command line (none: mDNS only), prints what it reports,
 * keeps its tokens and baselines in two files in the working folder, and takes commands on
 * standard input.
 */
using System;
using System.IO;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;

namespace HomeWizardExample
{
    public class Program : ICPLLCOwner
    {
        public const string cTokensFile = "homewizard-tokens.txt";
        public const string cBaselinesFile = "homewizard-baselines.txt";
        public const string cUsage = "commands: list | on ID | off ID | refresh | mode NAME | quit";

        public static void Main(string[] args)
        {
            Console.WriteLine("control system version [" + SOLNOTECHomeVersion.version() + "] at least 2.8: " + SOLNOTECHomeVersion.atLeast(2, 8));

            var driver = new SOLNOTECHomeWizard();
            var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECHomeWizard).Assembly, "HomeWizard", false);
            debug.onChanged = on => driver.setConsole(on ? debug.Log : null);
            debug.Start();
            Console.WriteLine("driver version " + debug.driverVersion);

            driver.onAdd = d => Console.WriteLine("add: " + d);
            driver.onUpdate = d => Console.WriteLine("update: " + d);
            driver.onError = m => Console.WriteLine("error: " + m);
            driver.onException = (where, e) => Console.WriteLine("exception: " + where + ": " + e.Message);
            driver.onInvalidIP = () => Console.WriteLine("invalid IP");
            driver.onInvalidToken = () => Console.WriteLine("invalid token");
            driver.tokens = File.Exists(cTokensFile) ? File.ReadAllText(cTokensFile) : string.Empty;
            driver.baselines = File.Exists(cBaselinesFile) ? File.ReadAllText(cBaselinesFile) : string.Empty;
            driver.onTokens = t => File.WriteAllText(cTokensFile, t);
            driver.onBaselines = b => File.WriteAllText(cBaselinesFile, b);
            driver.Link(args);

            var modes = new CPLLCSDKDeviceListInterlock(new Program(), new SOLNOTECListButtonsDevice { ID = "modes", Name = "Modes", coverType = "modes" }, "mode");
            Console.WriteLine(cUsage);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] p = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                string argument = p.Length > 1 ? p[1].Trim() : null;
                HomeWizardSocket socket = driver.Units.Select(u => u.Socket).FirstOrDefault(s => s != null && s.ID == argument);
                switch (p.FirstOrDefault())
                {
                    case "list":
                        foreach (HomeWizardUnit u in driver.Units)
                        {
                            Console.WriteLine(u);
                            foreach (SOLNOTECBaseDevice d in u.Devices) Console.WriteLine("  " + d);
                        }
                        break;
                    case "on" when socket != null:
                        socket.setClose();
                        break;
                    case "off" when socket != null:
                        socket.setOpen();
                        break;
                    case "refresh":
                        driver.Refresh();
                        break;
                    case "mode" when argument != null:
                        modes.setMode(argument);
                        Console.WriteLine("mode " + modes.Current);
                        break;
                    default:
                        Console.WriteLine(cUsage);
                        break;
                }
            }
            driver.Dispose();
            debug.Dispose();
        }
    }
}
