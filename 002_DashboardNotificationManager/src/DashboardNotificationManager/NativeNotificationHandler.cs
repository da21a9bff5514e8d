using System.Text.Json;
using Microsoft.Toolkit.Uwp.Notifications;

namespace DashboardNotificationManager
{
    // Turns each Dashboard notification message into a Windows toast, and a click on it into a
    // Dashboard launch at the notification's route
    class NativeNotificationHandler
    {
        private const string RouteArgument = "route";

        private static readonly JsonSerializerOptions notificationOptions = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// Throws JsonException for a line that isn't a notification; the caller logs it.
        /// </summary>
        public void ProcessDashboardMessage(string dashboardMessage)
        {
            Notification notification = JsonSerializer.Deserialize<Notification>(dashboardMessage, notificationOptions);

            new ToastContentBuilder()
                .AddArgument(RouteArgument, notification.route)
                .AddText(TranslationHandler.GetString("Notification_Title"))
                .AddText(TranslationHandler.GetStringAndFormat("Notification_Text", notification.name, notification.version, notification.device.model))
                .Show();
        }

        public static void ToastActivated(ToastNotificationActivatedEventArgsCompat toastArgs)
        {
            string route = ToastArguments.Parse(toastArgs.Argument)[RouteArgument];
            DashboardMessageSender.LaunchDashboard(route);
        }
    }
}
