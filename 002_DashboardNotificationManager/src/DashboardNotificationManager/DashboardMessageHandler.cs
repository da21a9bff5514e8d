using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace DashboardNotificationManager
{
    // This class handles the Dashboard messages in a seperate thread
    class DashboardMessageHandler
    {
        /// <summary>
        /// Both flags are static while their lock objects are per instance, so they are only
        /// guarded if a single DashboardMessageHandler exists, as Main creates.
        /// </summary>
        private static bool awaitingDashboardConnection = false;
        private static bool readingFromDashboard = false;
        private static string dashboardPipe = "DashboardPipe";

        private readonly object awaitingDashboardConnectionLock = new object();
        private readonly object readingFromDashboardLock = new object();

        /// <summary>
        /// Static and reassigned by every constructor call, so a second instance would replace the
        /// first one's handler.
        /// </summary>
        private static NativeNotificationHandler notificationHandler;
        /// <summary>
        /// Reassigned on every connect attempt and disposed after each message, so each pipe
        /// instance serves one connection and one line.
        /// </summary>
        private static NamedPipeServerStream dashboardPipeServer;
        private static StreamReader dashboardStreamReader;


        /// <summary>
        /// Connecting starts before the notification handler exists; this is safe here only because
        /// no message is read until the timer's first tick after 5 seconds.
        /// </summary>
        public DashboardMessageHandler()
        {
            // Launch pipe server to connect with Dashboard and handle its requests
            StartDashboardServerAsync();

            notificationHandler = new NativeNotificationHandler();
        }

        public void StartService()
        {
            // Set up a timer that triggers every second to read Dashboard messages. 
            // Keep the timer running until triggered to exit DashboardNotificationManager
            AutoResetEvent autoEvent = new AutoResetEvent(false);
            // First tick after 5000 ms, then every 1000 ms. The timer must stay referenced or the
            // GC could collect it and stop the ticks.
            Timer dashboardTimeChecker = new Timer(OnDashboardTimer, autoEvent, 5000, 1000);
            // Blocks the main thread indefinitely; nothing shown signals the event, so the service
            // runs until the process ends.
            autoEvent.WaitOne();
            GC.KeepAlive(dashboardTimeChecker);
        }



        // Asynchrnously start a server for connecting with SSDD
        private async void StartDashboardServerAsync()
        {
            // Get current thread ID to track what's going on 
            int threadID = Environment.CurrentManagedThreadId;

            try
            {
                // Attempting to connect with SSDD
                Serilog.Log.Information($"Thread {threadID} | Waiting for Dashboard connection...");

                // Record that the server is waiting for a client (SSDD) to connect
                // Lock this section so other threads can't do anything while we're updating these variables
                lock (awaitingDashboardConnectionLock)
                {
                    awaitingDashboardConnection = true;
                }

                // The server pipe is always receiving data. There's no need to set up a pipe for outgoing data
                dashboardPipeServer = new NamedPipeServerStream(dashboardPipe, PipeDirection.In);

                // Wait for a connection from the SSDD application
                await dashboardPipeServer.WaitForConnectionAsync();

                // If there is no data coming from the server, then notificationManager will be stuck here
                // Record that new clients can connect to this server again 
                // Lock this section so other threads can't do anything while we're updating these variables
                lock (awaitingDashboardConnectionLock)
                {
                    awaitingDashboardConnection = false;
                }

                Serilog.Log.Information($"Thread {threadID} | Dashboard connected.");
            }
            catch (Exception e)
            {
                Serilog.Log.Error($"Thread {threadID} | Exception connecting to Dashboard server. {e}");

                // Release the failed pipe and let a later timer tick start the server again
                dashboardPipeServer?.Dispose();
                lock (awaitingDashboardConnectionLock)
                {
                    awaitingDashboardConnection = false;
                }
            }
        }
        /// <summary>
        /// Blocking counterpart of StartDashboardServerAsync, called from the timer callback while
        /// both locks are held, so the timer thread waits here until a client connects.
        /// </summary>
        private void StartDashboardServer()
        {
            // Get current thread ID to track what's going on 
            int threadID = Environment.CurrentManagedThreadId;

            try
            {
                // Attempting to connect with SSDD
                Serilog.Log.Information($"Thread {threadID} | Waiting for Dashboard connection...");

                // Record that the server is waiting for a client (SSDD) to connect
                // Lock this section so other threads can't do anything while we're updating these variables
                lock (awaitingDashboardConnectionLock)
                {
                    awaitingDashboardConnection = true;
                }

                // The server pipe is always receiving data. There's no need to set up a pipe for outgoing data
                dashboardPipeServer = new NamedPipeServerStream(dashboardPipe, PipeDirection.In);

                // Wait for a connection from the SSDD application
                dashboardPipeServer.WaitForConnection();

                // If there is no data coming from the server, then notificationManager will be stuck here
                // Record that new clients can connect to this server again 
                // Lock this section so other threads can't do anything while we're updating these variables
                lock (awaitingDashboardConnectionLock)
                {
                    awaitingDashboardConnection = false;
                }

                Serilog.Log.Information($"Thread {threadID} | Dashboard connected.");
            }
            catch (Exception e)
            {
                Serilog.Log.Error($"Thread {threadID} | Exception connecting to Dashboard server. {e}");

                // Release the failed pipe and let a later timer tick start the server again
                dashboardPipeServer?.Dispose();
                lock (awaitingDashboardConnectionLock)
                {
                    awaitingDashboardConnection = false;
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread once per second. Ticks can overlap, so both locks are taken
        /// with a 1 s timeout and a tick that can't get them does nothing.
        /// </summary>
        private void OnDashboardTimer(Object stateInfo)
        {
            // Get current thread ID to track what's going on 
            int threadID = Environment.CurrentManagedThreadId;

            // Lock the section of code so this thread can't be interrupted by another thread
            if (Monitor.TryEnter(awaitingDashboardConnectionLock, TimeSpan.FromSeconds(1)) &&
                Monitor.TryEnter(readingFromDashboardLock, TimeSpan.FromSeconds(1)))
            {
                try
                {
                    // The pipe is still null if the constructor's async start failed before it was
                    // assigned; the server is then started as if it were not connected.
                    if (dashboardPipeServer != null && dashboardPipeServer.IsConnected)
                    {
                        // If dashboardNotificationManager is connected to SSDD,
                        // read any incoming requests from SSDD
                        if (readingFromDashboard == false)
                        {
                            // Attempt to read request from Dashboard
                            Serilog.Log.Information($"Thread {threadID} | Client reading from Dashboard");

                            // Read from Dashboard
                            ReadDashboardMessage();
                        }
                    }
                    // If dashboardNotificationManager is not connected to SSDD and if we're not currently waiting for a new client to connect
                    // Start the pipe server for listening to SSDD requests
                    else if ((awaitingDashboardConnection == false) && (readingFromDashboard == false))
                    {
                        Serilog.Log.Information($"Thread {threadID} | Not connected to server yet!");
                        StartDashboardServer();
                    }
                }
                catch (Exception e)
                {
                    Serilog.Log.Error($"Thread {threadID} | OnDashboardTimer error. {e}");
                }
                finally
                {
                    // Exit the lock resource after all variables have been updated
                    Monitor.Exit(readingFromDashboardLock);
                    Monitor.Exit(awaitingDashboardConnectionLock);
                }
            }
        }

        /// <summary>
        /// Reads a single line, then tears down the pipe so the next tick creates a fresh server
        /// for the next client connection.
        /// </summary>
        private void ReadDashboardMessage()
        {
            int threadID = Environment.CurrentManagedThreadId;

            // Record that we're reading from SSDD 
            // Lock this section so other threads can't do anything while we're updating these variables
            lock (readingFromDashboardLock)
            {
                readingFromDashboard = true;
            }

            try
            {
                // Retrieve content from the DashboardMessage pipe
                dashboardStreamReader = new StreamReader(dashboardPipeServer);

                // The SSDD message will be packaged as a Json string
                // Handle the SSDD requests in a function that parses the Json 
                String dashboardMessage = dashboardStreamReader.ReadLine();
                // ReadLine returns null when the client closes the pipe without sending a line;
                // that case only closes the pipe.
                if (dashboardMessage != null)
                {
                    Serilog.Log.Information($"Thread {threadID} | Received from Dashboard: {dashboardMessage}");

                    notificationHandler.ProcessDashboardMessage(dashboardMessage);
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Error($"Thread {threadID} | Exception in ReadDashboardMessage: {e}");
            }
            finally
            {
                // Close out connection and erase the instance of the pipeServer. 
                // Re-instantiate the pipe server once SSDD relaunches, to avoid pipeServer shenanigans
                dashboardStreamReader.Close();
                dashboardStreamReader.Dispose();

                dashboardPipeServer.Close();
                dashboardPipeServer.Dispose();

                // Record that we're no longer reading from SSDD 
                // Lock this section so other threads can't do anything while we're updating these variables
                lock (readingFromDashboardLock)
                {
                    readingFromDashboard = false;
                }
            }
        }
    }
}
