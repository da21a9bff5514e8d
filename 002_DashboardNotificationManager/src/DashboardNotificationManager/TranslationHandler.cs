/*
 * Maps the user's language to one of a fixed set of locale codes and looks up UI strings by key.
 * Lookups try an embedded per-language resource first, then the assembly's default resources.
 * SelectedLanguageCode reads the Windows user locale once and keeps it only if it appears in
 * _languages, otherwise using en-US. The result is cached in static state shared by every caller.
 * GetString and GetStringAndFormat read that cached code, while GetLanguageCode and GetLanguage
 * translate between display names and codes using the same table.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using Serilog;

namespace DashboardNotificationManager
{
    /// <summary>
    /// Carries a numeric code for lookup failures; GetString raises it when a key has no native
    /// string.
    /// </summary>
    internal class TranslationHandlerException : Exception
    {
        public int ErrorCode { get; private set; }

        public TranslationHandlerException(int errorCode)
        {
            ErrorCode = errorCode;
        }
    }
    class TranslationHandler
    {

        // DLL API for querying the system-defined language codes
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetUserDefaultLocaleName([Out] StringBuilder lpLocaleName, [In] [MarshalAs(UnmanagedType.U4)] int cchLocaleName);

        /// <summary>
        /// Capacity, in characters, of the buffer handed to GetUserDefaultLocaleName.
        /// </summary>
        private const int _localNameMaxLength = 85;

        /// <summary>
        /// Null until the getter or setter of SelectedLanguageCode fills it; once it is set, the
        /// system locale is not queried again.
        /// </summary>
        private static string _selectedLanguageCode;

        /// <summary>
        /// Display name to locale code. Codes are compared with ordinal ==, so a system locale is
        /// accepted only on an exact match, e.g. fr-FR but not fr-CA or fr-fr.
        /// </summary>
        private static Dictionary<string, string> _languages = new Dictionary<string, string>
        {
            { "Čeština", "cs-CZ" },
            { "Dansk", "da-DK" },
            { "Deutsch", "de-DE" },
            { "English", "en-US" },
            { "Español", "es-ES" },
            { "Français", "fr-FR" },
            { "Italiano", "it-IT" },
            { "日本語", "ja-JP" },
            { "한국어", "ko-KR" },
            { "Nederlands", "nl-NL" },
            { "Polski", "pl-PL" },
            { "Português", "pt-PT" },
            { "Pусский", "ru-RU" },
            { "Svenska", "sv-SE" },
            { "Türkçe", "tr-TR" },
            { "简体中文", "zh-CN" },
            { "繁體中文", "zh-TW" }
        };
        private const string _defaultLanguageCode = "en-US";
        private const string _defaultLanguageKey = "English";

        public static List<string> SupportedLanguages
        {
            get
            {
                // Copies the keys into a new list on each call, so a caller altering it leaves
                // _languages unchanged.
                Dictionary<string, string>.KeyCollection keyColl = _languages.Keys;
                List<string> supportedLanguages = new List<string>();
                foreach (string language in keyColl)
                {
                    supportedLanguages.Add(language);
                }
                return supportedLanguages;
            }
        }

        public static string SelectedLanguageCode
        {
            get
            {
                if (!string.IsNullOrEmpty(_selectedLanguageCode))
                {
                    return _selectedLanguageCode;
                }

                string systemLanguageCode = "";
                StringBuilder localeBuffer = new StringBuilder(_localNameMaxLength);
                // The API returns the character count on success and 0 on failure; on failure the
                // code stays empty and the default is used.
                if (GetUserDefaultLocaleName(localeBuffer, localeBuffer.Capacity) > 0)
                {
                    systemLanguageCode = localeBuffer.ToString();
                }

                // Check if we have the language the system has selected
                if (!string.IsNullOrEmpty(systemLanguageCode) && LanguageCodeSupported(systemLanguageCode))
                {
                    _selectedLanguageCode = systemLanguageCode;
                }
                else
                {
                    // Example: a system locale of pt-BR is not in the table, so the code becomes
                    // en-US rather than pt-PT.
                    _selectedLanguageCode = _defaultLanguageCode;
                }

                return _selectedLanguageCode;
            }
            // Unsupported values, including null, are silently ignored and the previous code is
            // kept; setting a value before the first get skips the system query entirely.
            set
            {
                // A public interface to set the language as needed, i.e. to override system language settings
                if (_selectedLanguageCode != value && LanguageCodeSupported(value))
                {
                    _selectedLanguageCode = value;
                }
            }
        }
        /// <summary>
        /// Get the translated string
        /// </summary>
        internal static string GetString(string queryString)
        {
            if (string.IsNullOrEmpty(queryString))
            {
                throw new ArgumentNullException("queryString", "Query string is missing");
            }
            // Reading the property here may trigger the one-time system locale lookup.
            string languageCode = SelectedLanguageCode;

            // If the language is not the native US language, find the customized resource
            if (languageCode != _defaultLanguageCode)
            {
                try
                {
                    // Grab the embedded resource file
                    string resourceFile = "DashboardNotificationManager.Resources.LangResource_" + languageCode;
                    // For ja-JP the name is
                    // DashboardNotificationManager.Resources.LangResource_ja-JP; a null stream
                    // means no such embedded resource, and the lookup falls through to the native
                    // strings.
                    using (Stream embeddedStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceFile))
                    if (embeddedStream != null)
                    {
                        // Grab the language resource
                        ResourceReader languageResource = new ResourceReader(embeddedStream);

                        // Loop through the language resource to find the same string translation
                        IDictionaryEnumerator enumerator = languageResource.GetEnumerator();
                        // Keys are matched with exact, case-sensitive equality against the query.
                        while (enumerator.MoveNext())
                        {
                            // Linear scan over the whole resource for each call; the stream is
                            // disposed on leaving, which closes the reader's source.
                            if (enumerator.Key.Equals(queryString))
                            {
                                return enumerator.Value.ToString();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any error while reading the resource is logged and rethrown, so the lookup
                    // does not fall back to the native string.
                    Log.Error("Failed to get translation. " + e.Message);
                    throw e;
                }
            }

            // Reached for en-US, when the language resource is missing, or when it lacks the key.
            string nativeString = Properties.Resources.ResourceManager.GetString(queryString);
            if (string.IsNullOrEmpty(nativeString))
            {
                Log.Information("The queryString " + queryString + " has no translation!");
                // A missing or empty native string is treated as an error rather than returning
                // the key itself.
                throw new TranslationHandlerException(26);
            }
            return nativeString;
        }
        /// <summary>
        /// Get the translated string with format
        /// </summary>
        internal static string GetStringAndFormat(string queryString, params string[] parameters)
        {
            string result = "";
            try
            {
                string queryValueString = GetString(queryString);
                // With no parameters the string is returned untouched, so literal braces in it are
                // not parsed; with parameters, "{0} of {1}" and "3", "5" give "3 of 5".
                result = parameters.Length > 0 ? string.Format(queryValueString, parameters) : queryValueString;
            }
            catch (TranslationHandlerException e)
            {
                Log.Error("TranslationHandlerException. " + e.Message);
                throw e;
            }
            catch (FormatException e)
            {
                // A placeholder index beyond the supplied parameters makes string.Format throw; an
                // ArgumentNullException from GetString is not caught here and reaches the caller.
                Log.Error("Too many or too few parameters provided for the value of queryString \"" + queryString + "\". " + e.Message);
                throw e;
            }
            return result;
        }
        /// <summary>
        /// Get the string value of the language code.
        /// </summary>
        internal static string GetLanguageCode(string language)
        {
            foreach (KeyValuePair<string, string> kvp in _languages)
            {
                // Display names are compared ignoring case, e.g. "deutsch" yields de-DE; an
                // unknown name yields en-US.
                if (string.Equals(kvp.Key, language, StringComparison.OrdinalIgnoreCase))
                {
                    return kvp.Value;
                }
            }
            // If not found, just use the language that plugin uses
            return _defaultLanguageCode;
        }
        /// <summary>
        /// Get the string value of the language.
        /// </summary>
        internal static string GetLanguage()
        {
            Dictionary<string, string>.KeyCollection keyColl = _languages.Keys;
            // Default to English
            string language = _defaultLanguageKey;
            foreach (string key in keyColl)
            {
                // SelectedLanguageCode always holds a value from the table, because the getter and
                // setter accept only supported codes or en-US, and the codes are unique, so
                // exactly one key matches.
                if (_languages[key] == SelectedLanguageCode)
                {
                    language = key;
                }
            }
            return language;
        }
        /// <summary>
        /// Is the language supported?
        /// </summary>
        private static bool LanguageCodeSupported(string languageCode)
        {
            // Compares against the codes, not the display names, using ordinal equality; null
            // never matches.
            foreach (string countryCode in _languages.Values)
            {
                if (languageCode == countryCode)
                {
                    // Wanted language is supported
                    return true;
                }
            }
            return false;
        }
    }
}
