// Stand-in for UnityEngine.Localization.Locale (Localization package): one language the game is translated into.
namespace UnityEngine.Localization
{
    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
        public string LocaleName { get; set; }

        public static Locale CreateLocale(string code) { return CreateLocale(new LocaleIdentifier(code)); }

        /// <summary>A locale of that identifier, named after its culture as the Localization settings name new locales ("Japanese (ja)").</summary>
        public static Locale CreateLocale(LocaleIdentifier identifier)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = identifier;
            var culture = identifier.CultureInfo;
            locale.LocaleName = culture != null ? culture.EnglishName + " (" + identifier.Code + ")" : identifier.Code;
            locale.name = locale.LocaleName;
            return locale;
        }

        public override string ToString() { return string.IsNullOrEmpty(LocaleName) ? base.ToString() : LocaleName; }
    }
}
