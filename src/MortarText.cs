/*
 * Loads the mod's translations from embedded JSON resources into one Jotunn localization and
 * resolves short keys through it. Register must run before Get, since Get uses the stored
 * localization directly.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using System.IO;
using System.Globalization;

namespace MortarMod
{
    internal static class MortarText
    {
        private static CustomLocalization _localization;

        internal static void Register()
        {
            // A second call returns here. The field is set before the loop, so even after a
            // resource throws, a later call returns early as well.
            if (_localization != null) return;
            _localization = LocalizationManager.Instance.GetLocalization();
            System.Reflection.Assembly assembly = typeof(MortarText).Assembly;
            foreach (string language in new[] { "English", "Russian", "Ukrainian", "Spanish" })
            {
                using (Stream stream = assembly.GetManifestResourceStream("MortarMod.Localization." + language + ".json"))
                {
                    if (stream == null) throw new InvalidDataException("Missing MortarMod translation: " + language);
                    using (StreamReader reader = new StreamReader(stream)) _localization.AddJsonFile(language, reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Keys are short suffixes: Get("name") looks up "$dalnono_mortar_name".
        /// </summary>
        internal static string Get(string key, params object[] arguments)
        {
            string template = _localization.TryTranslate("$dalnono_mortar_" + key);
            // Arguments are formatted before Localize runs.
            if (arguments.Length > 0) template = string.Format(CultureInfo.CurrentCulture, template, arguments);
            // Until the game's Localization exists, the formatted template is returned unchanged.
            return Localization.instance == null ? template : Localization.instance.Localize(template);
        }
    }
}
