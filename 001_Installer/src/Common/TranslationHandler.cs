using Installer.Properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;

namespace Common
{
    class TranslationHandlerException : Exception
    {
        public TranslationHandlerException(int errorCode)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    class TranslationHandler
    {
        private const int _localNameMaxLength = 85;
        private const string _defaultLanguageCode = "en-US";
        private const string _defaultLanguageKey = "English";
        private static string _selectedLanguageCode;

        // The _languages dictionary uses native spelling of each language as the key 
        // because the name is what gets presented to the user.
        // The value is the named-culture string to look up the resx file name. 

        // GetLanguage() is needed when restarting the UI because of an update in the Languages Menu.
        // It lets us restart the UI with the same language the user chose because without it the "English" 
        // value that the installer starts with would be used instead.
        static Dictionary<String, String> _languages = new Dictionary<string, string>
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

#if !NETFX2
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetUserDefaultLocaleName([Out]StringBuilder lpLocaleName, [In, MarshalAs(UnmanagedType.U4)] int cchLocaleName);
#endif

        public static List<string> SupportedLanguages
        {
            get
            {
                Dictionary<String, String>.KeyCollection keyColl = _languages.Keys;
                List<string> languages = new List<string>();
                foreach (string key in keyColl)
                {
                    languages.Add(key);
                }

                return languages;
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

                string localLanguage = "";
#if !NETFX2
                // get user default UI local name
                StringBuilder sb = new StringBuilder(_localNameMaxLength);
                if (GetUserDefaultLocaleName(sb, sb.Capacity) > 0)
                {
                    localLanguage = sb.ToString();
                }
#endif

                if (!string.IsNullOrEmpty(localLanguage) &&
                    LanguageCodeSupported(localLanguage))
                {
                    _selectedLanguageCode = localLanguage;
                }
                else
                {
                    _selectedLanguageCode = _defaultLanguageCode;
                }

                return _selectedLanguageCode;
            }
            set
            {
                if (_selectedLanguageCode != value &&
                    LanguageCodeSupported(value))
                {
                    _selectedLanguageCode = value;
                }
            }
        }

        internal static string GetString(string queryString)
        {
            if (string.IsNullOrEmpty(queryString))
            {
                throw new ArgumentNullException("queryString", "Query string is missing");
            }

            // Get the actual language code; this will be a valid named culture, 
            // like "en-US" or "es-MX"
            string langCode = SelectedLanguageCode;

            // Only load a specific language resource file if its not the default.
            // This is partly for performance and partly because the default is English 
            // and we have the strings as resources in the executable.
            // The default language strings are available compiled in the executable from the resource file.
            if (langCode != _defaultLanguageCode)
            {
                try
                {
                    // The name of the language resource file
                    string resourceFile = "Installer.Resources.LangResource_" + langCode;
                    // Get the Stream from the executable from within its /Resources folder.
                    // The stream is disposed on leaving, which releases the reader's source too.
                    using (Stream file = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceFile))
                    if (file != null)
                    {
                        // Create a ResourceReader from that language's resx file.
                        ResourceReader languageResource = new ResourceReader(file);

                        // create an iDictionaryEnumerator to perform the lookup
                        IDictionaryEnumerator enumerator = languageResource.GetEnumerator();

                        // Loop to find the english string the user can read.
                        while (enumerator.MoveNext())
                        {
                            // You could check .Key or .Value for the english string depending on
                            // which was passed in, but the UI will send the string you have assigned as "key"
                            if (enumerator.Key.Equals(queryString))
                            {
                                return enumerator.Value.ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to get translation. {0}", ex.Message);
                    throw ex;
                }
            }

            // The default is that the string is from the English resources.
            // Or if there was a problem finding it earlier, just default back to sending an English string.
            string stringTranslation = Resources.ResourceManager.GetString(queryString);

            if (string.IsNullOrEmpty(stringTranslation))
            {
                Console.WriteLine("The queryString {0} has no translation!", queryString);
                throw new TranslationHandlerException(ErrorCodes.ERROR_TRANSLATION_NOT_FOUND);
            }

            return stringTranslation;
        }

        internal static string GetStringAndFormat(string queryString, params string[] parameters)
        {
            string statusMessage = "";
            try
            {
                string rawString = GetString(queryString);
                statusMessage = (parameters.Length > 0) ? 
                    string.Format(rawString, parameters) : rawString;
            }
            catch (TranslationHandlerException te)
            {
                throw te;
            }
            catch (FormatException)
            {
                Console.WriteLine("Too many or too few parameters provided for the value of {0} \"{1}\"", 
                    nameof(queryString), queryString);
                throw;
            }

            return statusMessage;
        }

        internal static string GetLanguageCode(string language)
        {
            foreach (KeyValuePair<string, string> entry in _languages)
            {
                if (entry.Key.Equals(language, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Value;
                }
            }

            return _defaultLanguageCode;
        }

        internal static string GetLanguage()
        {
            Dictionary<String, String>.KeyCollection keyColl = _languages.Keys;
            string lang = _defaultLanguageKey;
            foreach (string key in keyColl)
            {
                if (_languages[key] == SelectedLanguageCode)
                {
                    lang = key;
                }
            }

            return lang;
        }

        private static bool LanguageCodeSupported(string languageCode)
        {
            // Check for all values 
            foreach (string code in _languages.Values)
            {
                if (languageCode == code)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
