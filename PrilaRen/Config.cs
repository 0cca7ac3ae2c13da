using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace PrilaRen
{
    /// <summary>
    /// The window and language settings, from the embedded Config/ui.json.
    /// </summary>
    public class UIConfig
    {
        public int windowWidth { get; set; }
        /// <summary>A path inside the application's resources, e.g. Content/app-icon.png.</summary>
        public string appIcon { get; set; }
        /// <summary>The image beside every page, a path inside the application's resources.</summary>
        public string sideImage { get; set; }
        public string languageDefault { get; set; }
        public List<string> languages { get; set; }

        /// <summary>
        /// Null where the assembly embeds no UI config.
        /// </summary>
        public static UIConfig Load()
        {
            return EmbeddedJson.Load<UIConfig>("PrilaRen.Config.ui.json");
        }
    }

    /// <summary>
    /// The product that this installer sets up, from the embedded Config/installer-metadata.json.
    /// </summary>
    public class InstallerMetadataConfig
    {
        public string UpgradeCodeBundle { get; set; }
        public string Version { get; set; }
        /// <summary>The product's setup bundle, relative to the installer's folder.</summary>
        public string SetupPackage { get; set; }

        public static InstallerMetadataConfig Load()
        {
            return EmbeddedJson.Load<InstallerMetadataConfig>("PrilaRen.Config.installer-metadata.json");
        }

        public override string ToString()
        {
            return $"UpgradeCodeBundle: {UpgradeCodeBundle}\nVersion: {Version}\nSetupPackage: {SetupPackage}";
        }
    }

    internal static class EmbeddedJson
    {
        internal static T Load<T>(string resourceName) where T : class
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }
                using (var reader = new StreamReader(stream))
                {
                    return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                }
            }
        }
    }
}
