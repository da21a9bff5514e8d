// Stand-in for Windows' toast notifications as Microsoft.Toolkit.Uwp.Notifications exposes them,
// compiled on non-Windows builds with only the members the service calls. Showing a toast prints it
// and appends it to a history file in the app's registration folder; History.Clear() empties that
// file, Uninstall() removes the folder, and each line typed on standard input clicks the last toast
// shown, raising OnActivated with its arguments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    public class ToastNotificationActivatedEventArgsCompat
    {
        public string Argument { get; internal set; }
    }

    public class ToastArguments
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public string this[string key]
        {
            get { return values[key]; }
        }

        public ToastArguments Add(string key, string value)
        {
            values[key] = value;
            return this;
        }

        public static ToastArguments Parse(string toastArgumentsStr)
        {
            ToastArguments arguments = new ToastArguments();
            foreach (string pair in toastArgumentsStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] keyAndValue = pair.Split(new[] { '=' }, 2);
                arguments.Add(Uri.UnescapeDataString(keyAndValue[0]), keyAndValue.Length > 1 ? Uri.UnescapeDataString(keyAndValue[1]) : null);
            }
            return arguments;
        }

        public override string ToString()
        {
            return string.Join(";", values.Select(pair => Uri.EscapeDataString(pair.Key) + (pair.Value == null ? "" : "=" + Uri.EscapeDataString(pair.Value))));
        }
    }

    public class ToastContentBuilder
    {
        private readonly ToastArguments arguments = new ToastArguments();
        private readonly List<string> texts = new List<string>();

        public ToastContentBuilder AddArgument(string key, string value)
        {
            arguments.Add(key, value);
            return this;
        }

        public ToastContentBuilder AddText(string text)
        {
            texts.Add(text);
            return this;
        }

        public void Show()
        {
            Console.WriteLine("Toast: " + string.Join(" | ", texts));
            Directory.CreateDirectory(ToastNotificationManagerCompat.RegistrationFolder);
            File.AppendAllLines(ToastNotificationManagerCompat.History.FilePath, new[] { arguments + "\t" + string.Join("\t", texts) });
        }
    }

    public class ToastNotificationHistoryCompat
    {
        internal string FilePath
        {
            get { return Path.Combine(ToastNotificationManagerCompat.RegistrationFolder, "history.txt"); }
        }

        public void Clear()
        {
            if (File.Exists(FilePath))
            {
                File.WriteAllText(FilePath, "");
            }
        }

        internal string LastArguments()
        {
            string last = File.Exists(FilePath) ? File.ReadAllLines(FilePath).LastOrDefault(line => line.Length > 0) : null;
            // Only the field before the first tab is passed to OnActivated, as the toolkit hands a
            // click the toast's argument string without its texts.
            return last == null ? null : last.Split('\t')[0];
        }
    }

    public static class ToastNotificationManagerCompat
    {
        internal static readonly string RegistrationFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ToastNotifications",
            Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));

        private static OnActivated onActivated;
        private static Thread clickReader;

        public static ToastNotificationHistoryCompat History { get; } = new ToastNotificationHistoryCompat();

        public static event OnActivated OnActivated
        {
            add
            {
                onActivated += value;
                if (clickReader == null)
                {
                    clickReader = new Thread(ReadClicks) { IsBackground = true };
                    clickReader.Start();
                }
            }
            remove
            {
                onActivated -= value;
            }
        }

        public static void Uninstall()
        {
            if (Directory.Exists(RegistrationFolder))
            {
                Directory.Delete(RegistrationFolder, true);
            }
        }

        private static void ReadClicks()
        {
            while (Console.ReadLine() != null)
            {
                string arguments = History.LastArguments();
                if (arguments == null)
                {
                    Console.WriteLine("No toast to click");
                    continue;
                }
                Console.WriteLine("Toast clicked: " + arguments);
                onActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat { Argument = arguments });
            }
        }
    }
}
