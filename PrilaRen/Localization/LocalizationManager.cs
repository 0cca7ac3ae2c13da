/*
 * Loads one embedded JSON string table for the chosen culture and answers key lookups from it.
 * Load picks the culture name, preferring a command-line value over the one passed in, then tries
 * the exact culture (such as "pt-BR") and then its neutral part ("pt"). Each of these is tried
 * only when the name is listed in UIConfig.languages and the resource is embedded. Otherwise it
 * loads a fallback table, which is the configured languageDefault when no command-line culture was
 * given and "en" otherwise. Get then reads the table that Load stored and marks keys that are not
 * found.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PrilaRen.Localization
{
    public static class LocalizationManager
    {
        /// <summary>
        /// Replaced as a whole by each Load, and kept non-null so Get can look keys up before or
        /// after loading.
        /// </summary>
        private static Dictionary<string, string> _strings = new Dictionary<string, string>();

        // Current loaded culture name
        public static string CultureName { get; private set; } = "en";

        public static bool LangDebug { get; set; } = false;

        // Load culture with fallback
        public static void Load(string cultureName, string cultureParam)
        {
            if (cultureParam != null)
            {
                cultureName = cultureParam;
                App.Logger.WriteLine($"Overriding culture to '{cultureName}' from command line parameter.");
            }

            var assembly = Assembly.GetExecutingAssembly();
            // Only the part before the first hyphen is kept, so "pt-BR" gives "pt". A name without
            // a hyphen yields itself, which makes the specific and neutral resource names equal.
            string neutralCulture = cultureName.Split('-')[0];

            string specificResource = $"PrilaRen.Locales.strings-{cultureName}.json";
            string neutralResource = $"PrilaRen.Locales.strings-{neutralCulture}.json";
            string fallbackResource = "PrilaRen.Locales.strings-en.json";
            string fallbackCulture = "en";

            UIConfig config = UIConfig.Load();

            // The configured default replaces "en" as the fallback only when no command-line
            // culture was given and languageDefault is set.
            if ((string.IsNullOrEmpty(cultureParam) && config != null) &&
                 !String.IsNullOrEmpty(config.languageDefault))
            {
                fallbackResource = $"PrilaRen.Locales.strings-{config.languageDefault}.json";
                fallbackCulture = config.languageDefault;
            }

            Dictionary<string, string> loadedDict = null;

            // If config or its languages list is null, the comparison is false rather than true,
            // so loading drops through to the fallback branch.
            if (config?.languages?.Contains(cultureName) == true && ResourceExists(assembly, specificResource))
            {
                using (Stream stream = assembly.GetManifestResourceStream(specificResource))
                using (StreamReader reader = new StreamReader(stream))
                {
                    var json = reader.ReadToEnd();
                    loadedDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                }

                CultureName = cultureName;
                App.Logger.WriteLine($"Loaded specific localization for " + CultureName);
            }
            else if (config?.languages?.Contains(neutralCulture) == true && ResourceExists(assembly, neutralResource))
            {
                using (Stream stream = assembly.GetManifestResourceStream(neutralResource))
                using (StreamReader reader = new StreamReader(stream))
                {
                    var json = reader.ReadToEnd();
                    loadedDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                }

                CultureName = neutralCulture;
                App.Logger.WriteLine($"Loaded neutral localization for " + CultureName);
            }
            else
            {
                // This branch does not check that the resource exists. If it is missing,
                // GetManifestResourceStream returns null and the StreamReader constructor throws
                // ArgumentNullException.
                using (Stream stream = assembly.GetManifestResourceStream(fallbackResource))
                using (StreamReader reader = new StreamReader(stream))
                {
                    var json = reader.ReadToEnd();
                    loadedDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                }
                CultureName = fallbackCulture;
                App.Logger.WriteLine($"Loaded fallback localization for " + CultureName);
            }

            // Deserializing the JSON literal null yields null, and the empty table here keeps
            // _strings non-null for Get.
            _strings = loadedDict ?? new Dictionary<string, string>();
        }

        // Get localized string by key
        public static string Get(string key)
        {
            // When LangDebug is on, the culture is appended, so "Cancel" in a table loaded as "de"
            // reads "Cancel[de]".
            if (_strings.TryGetValue(key, out var value))
            {
                if (LangDebug)
                    value += $"[{CultureName}]";
                return value;
            }
            // A missing key comes back wrapped, for example "!Close!", so absent translations are
            // visible on screen instead of blank.
            return $"!{key}!";
        }

        // Check resource existence by full resource name
        private static bool ResourceExists(Assembly assembly, string resourceName)
        {
            // A linear search with exact, case-sensitive comparison against every embedded
            // resource name.
            string[] names = assembly.GetManifestResourceNames();
            foreach (var name in names)
            {
                if (name == resourceName)
                    return true;
            }
            return false;
        }
    }
}
