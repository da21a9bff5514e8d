/*
 * Tests the notification service end to end, and some of its parts in process. The end-to-end
 * tests start the built service through ProgramRun and wait for the lines that the Dashboard and
 * toast stubs print. In those tests the test process plays the Dashboard, sending on DashboardPipe
 * with the service's own DashboardMessageSender. The in-process tests call DashboardMessageHandler
 * and TranslationHandler directly and change their static state, so they rely on the tests running
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using DashboardNotificationManager;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Dashboard.Tests
{
    public class NotificationServiceTests
    {
        private static readonly string ServiceExe = Path.Combine(ProgramRun.OutputFolder("002_DashboardNotificationManager/src/DashboardNotificationManager"), "DashboardNotificationManager.exe");

        /// <summary>
        /// This gives the toast text "Firmware 2.1.0 is available for SSD 990." from its name,
        /// version and device model, and the route /firmware for a click.
        /// </summary>
        private const string FirmwareNotification = "{\"name\":\"Firmware\",\"version\":\"2.1.0\",\"route\":\"/firmware\",\"device\":{\"model\":\"SSD 990\",\"identifier\":\"S1\"}}";

        [Fact]
        public void EachNotificationBecomesAToastAndAClickLaunchesTheDashboardAtItsRoute()
        {
            using (ProgramRun service = new ProgramRun(ServiceExe, "", ProgramRun.NewHome(), lang: "pt_BR.UTF-8"))
            {
                service.WaitFor("Waiting for Dashboard connection");
                DashboardMessageSender.ConnectToPipeAndSendArgs("DashboardPipe", FirmwareNotification);
                service.WaitFor("Toast: Update available | Firmware 2.1.0 is available for SSD 990.");

                // A line that isn't a notification is logged, and the next one still works. Each
                // line waits for the pipe that took the one before to be closed and started anew.
                service.WaitFor("Not connected to server yet!");
                DashboardMessageSender.ConnectToPipeAndSendArgs("DashboardPipe", "not json");
                service.WaitFor("Exception in ReadDashboardMessage");
                // times: 2 waits for the second such line, which is printed once the server has
                // restarted after the bad line.
                service.WaitFor("Not connected to server yet!", times: 2);
                // The replaces are case-sensitive: the first changes only the route, to
                // /drivers/new, and the second changes the name to Driver, so this toast can be
                // told apart from the first.
                DashboardMessageSender.ConnectToPipeAndSendArgs("DashboardPipe", FirmwareNotification.Replace("firmware", "drivers/new").Replace("Firmware", "Driver"));
                service.WaitFor("Toast: Update available | Driver 2.1.0 is available for SSD 990.");

                // A line on the service's input clicks the last toast.
                service.WriteLine("");
                service.WaitFor("Dashboard started with arguments: /drivers/new");
            }
        }

        /// <summary>Collects the log messages of the service's classes run inside the tests.</summary>
        private sealed class LogMessages : ILogEventSink
        {
            private readonly List<string> messages = new List<string>();

            public void Emit(LogEvent logEvent)
            {
                lock (messages)
                {
                    messages.Add(logEvent.RenderMessage());
                }
            }

            public int Count(string text)
            {
                lock (messages)
                {
                    return messages.Count(message => message.Contains(text));
                }
            }
        }

        [Fact]
        public void ThePipeServerStartsAgainAfterAStartFails()
        {
            LogMessages log = new LogMessages();
            // This replaces the process-wide logger, which the handler keeps using after the test.
            Log.Logger = new LoggerConfiguration().WriteTo.Sink(log).CreateLogger();
            // The handler goes on in this process after the test, so it listens on a pipe of its own.
            string pipeName = "DashboardPipe-" + Guid.NewGuid().ToString("N");
            // The static field must be set before the handler is constructed, since its
            // constructor already starts the server on that pipe.
            typeof(DashboardMessageHandler).GetField("dashboardPipe", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, pipeName);

            // While another server holds the pipe's only instance, both the start in the
            // constructor and the restart on the first timer tick fail.
            using (new NamedPipeServerStream(pipeName, PipeDirection.In))
            {
                DashboardMessageHandler handler = new DashboardMessageHandler();
                new Thread(handler.StartService) { IsBackground = true }.Start();
                // SpinUntil returns false after 30 s, so a server that never fails ends the test
                // with a failed assert rather than a hang.
                Assert.True(SpinWait.SpinUntil(() => log.Count("Exception connecting to Dashboard server") >= 2, TimeSpan.FromSeconds(30)));
            }

            // Leaving the using has closed the blocking server, so a later restart can take the
            // pipe. The send waits up to 10 s to connect and only logs a failure, which then shows
            // in the next assert.
            DashboardMessageSender.ConnectToPipeAndSendArgs(pipeName, "a line from the Dashboard");
            Assert.True(SpinWait.SpinUntil(() => log.Count("Received from Dashboard: a line from the Dashboard") == 1, TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void AddFolderHandsTheFolderToTheDashboard()
        {
            string home = ProgramRun.NewHome();
            using (ProgramRun service = new ProgramRun(ServiceExe, "-addFolder \"" + Path.Combine(home, "my games") + "\"", home))
            {
                // The path is compared as it stands inside the JSON, which matches only while it
                // holds no character that JSON escapes, such as a backslash or a quote.
                service.WaitFor("Dashboard received on GameFolderPipe: {\"messageType\":\"context_menu\",\"arguments\":{\"addFolder\":\"" + Path.Combine(home, "my games") + "\"}}");
            }
        }

        [Fact]
        public void UninstallClearsTheToastHistory()
        {
            string home = ProgramRun.NewHome();
            // ProgramRun removes XDG_DATA_HOME, so LocalApplicationData resolves to .local/share
            // under this home; the last folder is the service's assembly name, as the toast stub
            // builds it.
            string history = Path.Combine(home, ".local/share/ToastNotifications/DashboardNotificationManager/history.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(history));
            File.WriteAllText(history, "route=%2Ffirmware\tUpdate available\tFirmware 2.1.0 is available for SSD 990.\n");
            using (ProgramRun service = new ProgramRun(ServiceExe, "-uninstall", home))
            {
                Assert.Equal(0, service.WaitForExit());
            }
            // The file is gone, not just emptied, so the whole registration folder was removed and
            // not only the history cleared.
            Assert.False(File.Exists(history));
        }

        [Fact]
        public void AKeyWithoutAStringIsAnError()
        {
            TranslationHandler.SelectedLanguageCode = "en-US";
            Assert.Equal(26, Assert.Throws<TranslationHandlerException>(() => TranslationHandler.GetString("Missing_Key")).ErrorCode);
        }

        [Fact]
        public void ToastTextsComeInTheSelectedLanguage()
        {
            TranslationHandler.SelectedLanguageCode = "de-DE";
            try
            {
                Assert.Equal("Firmware 2.1.0 ist für SSD 990 verfügbar.", TranslationHandler.GetStringAndFormat("Notification_Text", "Firmware", "2.1.0", "SSD 990"));
            }
            finally
            {
                // The language is static, so it is set back for the tests that follow in this
                // process.
                TranslationHandler.SelectedLanguageCode = "en-US";
            }
        }
    }
}
