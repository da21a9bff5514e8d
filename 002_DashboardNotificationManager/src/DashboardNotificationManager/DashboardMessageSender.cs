using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using Serilog;

namespace DashboardNotificationManager
{
    // Starts the Dashboard and hands it messages over its named pipes
    static class DashboardMessageSender
    {
        private const string DashboardExe = "Dashboard.exe";

        /// <summary>
        /// A Dashboard that has just started needs some seconds before its pipe server listens.
        /// </summary>
        private const int PipeConnectTimeoutMilliseconds = 10000;

        /// <summary>
        /// Starts the Dashboard beside this exe with the arguments, unless one is already running.
        /// </summary>
        public static void LaunchDashboard(string arguments)
        {
            try
            {
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(DashboardExe)).Length > 0)
                {
                    Log.Information("Dashboard is already running");
                    return;
                }

                string dashboardPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DashboardExe);
                Log.Information("Launching " + dashboardPath + " " + arguments);
                Process.Start(new ProcessStartInfo(dashboardPath, arguments) { UseShellExecute = false });
            }
            catch (Exception e)
            {
                Log.Error("Failed to launch the Dashboard. " + e.Message);
            }
        }

        public static void ConnectToPipeAndSendArgs(string pipeName, string message)
        {
            try
            {
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    pipeClient.Connect(PipeConnectTimeoutMilliseconds);
                    using (StreamWriter writer = new StreamWriter(pipeClient))
                    {
                        writer.WriteLine(message);
                    }
                }
                Log.Information("Sent the message to " + pipeName);
            }
            catch (Exception e)
            {
                Log.Error("Failed to send the message to " + pipeName + ". " + e.Message);
            }
        }
    }
}
