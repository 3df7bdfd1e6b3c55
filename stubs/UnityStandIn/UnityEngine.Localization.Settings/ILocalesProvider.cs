// Stand-in for UnityEngine.Localization.Settings.ILocalesProvider and LocalesProvider (Localization package): the available locales.
using System.Collections.Generic;

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        Locale GetLocale(LocaleIdentifier id);
    }

    public class LocalesProvider : ILocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();

        /// <summary>The locale whose code matches, or null.</summary>
        public Locale GetLocale(LocaleIdentifier id)
        {
            foreach (Locale locale in Locales)
            {
                if (locale != null && locale.Identifier == id) return locale;
            }
            return null;
        }

        public void AddLocale(Locale locale)
        {
            if (locale != null && GetLocale(locale.Identifier) == null) Locales.Add(locale);
        }
    }
}
