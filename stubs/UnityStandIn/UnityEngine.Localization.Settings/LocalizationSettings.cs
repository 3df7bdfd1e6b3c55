// Stand-in for UnityEngine.Localization.Settings.LocalizationSettings (Localization package): the locales, the selected one and the string tables.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    public class LocalizationSettings : ScriptableObject
    {
        // The project's locales, in the order they are listed in its settings.
        internal static readonly string[] ProjectLocaleCodes = { "ja", "en", "zh-Hans", "zh-Hant", "ko" };

        private static LocalizationSettings instance;
        private static LocalesProvider locales;
        private static LocalizedStringDatabase strings;
        private static Locale selected;

        /// <summary>Raised when SelectedLocale changes to another locale.</summary>
        public static event Action<Locale> SelectedLocaleChanged;

        /// <summary>Already complete: the stand-in's tables are in memory.</summary>
        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation
        {
            get { return new AsyncOperationHandle<LocalizationSettings>(Instance); }
        }

        public static LocalizationSettings Instance { get { Ensure(); return instance; } }

        public static ILocalesProvider AvailableLocales { get { Ensure(); return locales; } }

        public static LocalizedStringDatabase StringDatabase { get { Ensure(); return strings; } }

        /// <summary>The locale the game shows; at start the first of the project's locales (ja).</summary>
        public static Locale SelectedLocale
        {
            get { Ensure(); return selected; }
            set
            {
                Ensure();
                if (selected == value) return;
                selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        /// <summary>Fresh settings (Engine.Boot): the project's locales, the first one selected, no strings. Handlers stay subscribed.</summary>
        internal static void Reset()
        {
            instance = CreateInstance<LocalizationSettings>();
            instance.name = "LocalizationSettings";
            locales = new LocalesProvider();
            foreach (string code in ProjectLocaleCodes) locales.AddLocale(Locale.CreateLocale(code));
            strings = new LocalizedStringDatabase();
            selected = locales.Locales[0];
        }

        private static void Ensure()
        {
            if (instance == null) Reset();
        }
    }
}
