/*
 * Holds service endpoints and a key as static properties backed by the app's local settings. Each
 * getter looks in LocalSettings under a key equal to the property name. When a value is found, the
 * getter copies it into the static field before returning it, so a stored value overrides the
 * built-in default on every read. Each setter updates the field and persists the value, so the
 * value outlives the session.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Windows.Storage;

namespace WinArchive
{
    public sealed class Config
    {
        /// <summary>
        /// These defaults are returned only until a value is stored under the matching settings
        /// key.
        /// </summary>
        private static string _baseApiUrl = "https://catalog.example/winarchive/";
        private static string _zeMuApiUrl = "https://api.music.example/get-info/";
        private static string _zeMuApiKey = "YOUR_API_KEY";

        // Динамическое свойство для доступа к _baseApiUrl
        public static string BaseApiUrl
        {
            get
            {
                var localSettings = ApplicationData.Current.LocalSettings;
                if (localSettings.Values.ContainsKey("BaseApiUrl"))
                {
                    // The cast throws InvalidCastException if something other than a string was
                    // saved under this key.
                    _baseApiUrl = (string)localSettings.Values["BaseApiUrl"];
                }
                return _baseApiUrl;
            }
            set
            {
                _baseApiUrl = value;
                // The value is persisted immediately, so every later read, in this run or a later
                // one, returns it.
                ApplicationData.Current.LocalSettings.Values["BaseApiUrl"] = value;
            }
        }

        // Динамическое свойство для доступа к _zeMuApiUrl
        public static string ZeMuApiUrl
        {
            get
            {
                var localSettings = ApplicationData.Current.LocalSettings;
                if (localSettings.Values.ContainsKey("ZeMuApiUrl"))
                {
                    // This follows the same read-through pattern as BaseApiUrl: a stored value
                    // replaces the default in the static field on each read.
                    _zeMuApiUrl = (string)localSettings.Values["ZeMuApiUrl"];
                }
                return _zeMuApiUrl;
            }
            set
            {
                _zeMuApiUrl = value;
                ApplicationData.Current.LocalSettings.Values["ZeMuApiUrl"] = value;
            }
        }

        // Динамическое свойство для доступа к _zeMuApiKey
        public static string ZeMuApiKey
        {
            get
            {
                var localSettings = ApplicationData.Current.LocalSettings;
                if (localSettings.Values.ContainsKey("ZeMuApiKey"))
                {
                    _zeMuApiKey = (string)localSettings.Values["ZeMuApiKey"];
                }
                return _zeMuApiKey;
            }
            set
            {
                // The field and the setting are written together, so reads stay consistent even
                // before the settings store is consulted again.
                _zeMuApiKey = value;
                ApplicationData.Current.LocalSettings.Values["ZeMuApiKey"] = value;
            }
        }
    }
}
