/*
 * Entry point of the service host, started through the CommandLineProgram runner, which calls Run
 * with the parsed command line; only the /console and /config switches are accepted. /config opens
 * the settings window and takes precedence. With neither switch, a QueryHostService is handed to
 * the Windows service controller. /console opens the same service in-process, prints its URL and
 * client domains, and closes it when Enter is pressed.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using NormeTix.Support;

namespace NormeTix.Time.Service
{
    public class Program : CommandLineProgram
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for the /config window.
        /// </summary>
        [STAThread]
        public static int Main()
        {
            return Run<Program>();
        }

        public override void Run(CommandLine commandLine)
        {
            var invalidSwitches = commandLine.GetInvalidSwitches("console", "config");
            if (invalidSwitches.Length > 0)
                throw new CommandLineException(1, "Unknown switch: /" + string.Join(", /", invalidSwitches));

            if (commandLine.IsSet("config"))
            {
                Application.EnableVisualStyles();
                Application.Run(new SettingsForm());
                return;
            }

            if (!commandLine.IsSet("console"))
            {
                ServiceBase.Run(new QueryHostService());
                return;
            }

            using (var service = new QueryHostService())
            {
                service.Open();
                Console.WriteLine("IxviDor query service at {0}", Settings.Current.IxviDorUrl);
                Console.WriteLine("Client domains: {0}", string.Join(", ", Settings.Current.ConnectionStrings.Select(c => c.Name)));
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
                service.Close();
            }
        }
    }
}
