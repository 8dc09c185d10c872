/*
 * Switches the WPF application's UI language by swapping a merged resource dictionary named
 * Language_<code>.xaml from the Evdevex.Language assembly, and remembers the choice through
 * AutoStart. Init reads the stored number at startup and applies it. SetLanguage swaps the
 * dictionary on the dispatcher thread, raises LanguageChanged and persists the number. GetLanMsg
 * then looks up strings in whichever dictionary is currently merged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Evdevex.Language
{
    /// <summary>
    /// The registry stores each member's position, so zh is 0, en is 1 and hi is 4; reordering
    /// changes which language a stored value means.
    /// </summary>
    public enum LanguageType
    {
        zh, en, ru, es, hi
    }
    public class LanguageHelper
    {
        private static LanguageHelper _instance;

        /// <summary>
        /// Holds the enum name of the applied language. It starts as zh and changes only after a
        /// new dictionary has been created.
        /// </summary>
        public string Language { get; private set; } = LanguageType.zh.ToString();
        /// <summary>
        /// Invoked with the new language code after the dictionary swap, on the dispatcher thread.
        /// </summary>
        public Action<string> LanguageChanged;
        public static LanguageHelper Instance
        {
            get
            {
                if (_instance is null)
                {
                    _instance = new LanguageHelper();
                }
                return _instance;
            }
        }
        public void Init()
        {
            // Casting an undefined number keeps it numeric. The -1 returned for a missing value
            // becomes the string "-1", which the name check below rejects, so the language falls
            // back to zh.
            Language = ((LanguageType)AutoStart.GetLanguage()).ToString();
            if (!Enum.IsDefined(typeof(LanguageType), Language))
            {
                Language = LanguageType.zh.ToString();
            }
            // The zh default is not applied here, so nothing is loaded or written back for it.
            if (!Object.Equals(Language, LanguageType.zh.ToString()))
            {

                SetLanguage(Language);
            }
        }

        public void SetLanguage(string language)
        {
            // Resource dictionaries must be changed on the UI thread; calls from other threads are
            // re-posted below.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                try
                {
                    // Built first, so a missing or broken file throws before Language or the
                    // merged dictionaries change; the catch only rethrows.
                    var dict = new ResourceDictionary { Source = new Uri($"pack://application:,,,/Evdevex.Language;component/Language_" + language + ".xaml") };
                    var sources = Application.Current.Resources.MergedDictionaries;
                    // Selects every merged dictionary whose last URI segment starts with
                    // Language_, e.g. Language_en.xaml, so that only one language set stays
                    // merged.
                    var langs = (from p in sources where p.Source != null && p.Source.Segments.Length > 0 && p.Source.Segments[(p.Source.Segments.Length) - 1].StartsWith("Language_") select p).ToList();
                    Language = language;
                    foreach (var lang in langs)
                    {
                        sources.Remove(lang);
                    }
                    sources.Add(dict);
                    LanguageChanged?.Invoke(language);
                    // The code is persisted as its integer position, e.g. "ru" saves 2.
                    if (Enum.TryParse(typeof(LanguageType), language, out var l))
                    {
                        AutoStart.SetLanguage((int)((LanguageType)l));
                    }
                }
                catch
                {
                    throw;
                }
            }
            else
            {
                // Queued asynchronously, so the caller returns before the language is applied.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    SetLanguage(language);
                });

            }
        }

        public static string GetLanMsg(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            // Returns null when the key is missing or the resource is not a string.
            return Application.Current.TryFindResource(key) as string;
        }

        public static string GetLanguageName(LanguageType type)
        {
            switch (type)
            {
                case LanguageType.zh:
                    return "中文简体";
                case LanguageType.en:
                    return "English";
                case LanguageType.ru:
                    return "Русский";
                case LanguageType.es:
                    return "Español";
                case LanguageType.hi:
                    return "हिंदी";
                // Values outside the enum have no display name.
                default: return null;
            }
        }
    }
}
