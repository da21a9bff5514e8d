using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using Serilog;
using Microsoft.Toolkit.Uwp.Notifications;

namespace DashboardNotificationManager
{
    // Open a window to accept Dashboard messages
    // Execute the user's response
    class Program
    {
        /// <summary>
        /// Command-line modes run and return before the single-instance mutex is taken, so they
        /// work while the service is running.
        /// </summary>
        static void Main(string[] args)
        {

            // Set up the logger and log folders
            string projectDataFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Selletor\Logs\SSD Dashboard\dashboardNotificationManager.log");
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Console()
                .WriteTo.File(projectDataFilePath,
                    fileSizeLimitBytes: 5 * 1000 * 1000,
                    rollOnFileSizeLimit: true,
                    shared: true,
                    retainedFileCountLimit: 2)
                .CreateLogger();


            bool singleInstanceMutexCreated;

            // Test if we're adding a folder as a game Folder
            for (int i = 0; i < args.Length; i++)
            {
                // AddGameFolder: launch DerivedWindow with preexisting message + path
                if (args[i].Equals("-addFolder"))
                {
                    // The folder must follow the switch
                    if (i + 1 == args.Length)
                    {
                        Log.Error("-addFolder needs a folder after it");
                        return;
                    }

                    string dashboardPipeName = "GameFolderPipe";

                    // Create a new dashboard message
                    var newDashboardMessage = new JsonObject
                    {
                        { "messageType", "context_menu" },
                        { "arguments",
                            new JsonObject {
                                { "addFolder", args[++i] }
                            }
                        }
                    };

                    var newDashboardMessageJson = newDashboardMessage.ToJsonString();
                    Console.WriteLine("Sending the message: " + newDashboardMessageJson);


                    // Launch dashboard if it hasn't been ran before.
                    DashboardMessageSender.LaunchDashboard("");


                    // Send the dashboard message to the pipe
                    DashboardMessageSender.ConnectToPipeAndSendArgs(dashboardPipeName, newDashboardMessageJson);

                    // Exit without attempting to launch another instance
                    return;
                }
                else if (args[i].Equals("-uninstall"))
                {
                    // Uninstall toast notifications
                    Log.Information("Removing toast notifications");
                    // History is cleared before Uninstall, while the notification registration
                    // still exists.
                    ToastNotificationManagerCompat.History.Clear();
                    // Unregister the COM server
                    ToastNotificationManagerCompat.Uninstall();
                    return;
                }
            }


            // Create a mutex so only a single instance of this exe can run at a time
            using (Mutex singleInstanceMutex = new Mutex(true, "DashboardNotificationManager", out singleInstanceMutexCreated))
            {
                // Exit application if another instance of this app is running
                if (!singleInstanceMutexCreated)
                {
                    Log.Error("A second instance of Dashboard Notification Manager is not allowed!");
                    return;
                }


                // Subscribe to event
                ToastNotificationManagerCompat.OnActivated += NativeNotificationHandler.ToastActivated;

                DashboardMessageHandler dashboardMessageHandler = new DashboardMessageHandler();
                dashboardMessageHandler.StartService();
            }

            // Cleanup the logger
            Log.CloseAndFlush();
        }
    }
}
