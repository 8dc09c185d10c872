/*
 * Keeps one shared instance that swaps the application's merged language resource dictionaries and
 * looks up localized strings for code. Language starts as the two-letter name of the current
 * thread's UI culture. Initialize and SetLanguage work only on the application dispatcher thread,
 * and a call from any other thread queues itself there. Each load merges two dictionaries. The
 * "xaml" one is for markup. The "cs" one is kept in _csResourceDic and read by both GetLanMsg
 * overloads, which return an empty string for a key that is absent.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Evdevex.Booth.Resources.Languages
{
    public class LanguageHelper
    {
        /// <summary>
        /// Created lazily by Instance. The lock plus the second null check mean two threads racing
        /// on first access still build only one object.
        /// </summary>
        private static LanguageHelper _instance;

        private static readonly object _objLock = new object();

        /// <summary>
        /// The "cs" dictionary that GetLanMsg reads. It may or may not also be merged into the
        /// application resources.
        /// </summary>
        private ResourceDictionary _csResourceDic;
        public static LanguageHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_objLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new LanguageHelper();
                        }
                    }
                }
                return _instance;
            }
        }

        public string Language { get; private set; }

        private LanguageHelper()
        {
            // A UI culture of zh-CN gives "zh", and en-US gives "en".
            this.Language = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
        }

        public void Initialize()
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                var langDictionarys = Application.Current.Resources.MergedDictionaries;
                //删除原有的字典
                var oldDictionarys = langDictionarys.Where(p => p.Source != null && p.Source.Segments.Length > 0 && p.Source.Segments[p.Source.Segments.Length - 1].StartsWith("Language_")).ToList();
                // With Language "zh" this finds a merged dictionary whose source ends in
                // "cs_zh.xaml".
                _csResourceDic = langDictionarys.Where(p => p != null && p.Source != null && p.Source.OriginalString.EndsWith($"cs_{this.Language}.xaml")).FirstOrDefault();
                // If that dictionary is already merged, it is reused and nothing is removed or
                // added.
                if (_csResourceDic != null)
                {
                    return;
                }
                // Removes every merged dictionary whose last URI segment starts with "Language_",
                // so dictionaries for two languages are never merged together.
                foreach (var oldDictionary in oldDictionarys)
                {
                    langDictionarys.Remove(oldDictionary);
                }
                //根据类型加载字典资源
                if (this.Language == "zh")
                {
                    // Only "zh" loads Chinese. Any other culture, such as "fr", falls back to the
                    // English files.
                    langDictionarys.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Evdevex.Booth;component/Resources/Languages/Language_xaml_zh.xaml", UriKind.Absolute) });
                    _csResourceDic = new ResourceDictionary { Source = new Uri("pack://application:,,,/Evdevex.Booth;component/Resources/Languages/Language_cs_zh.xaml", UriKind.Absolute) };
                    langDictionarys.Add(_csResourceDic);
                }
                else
                {
                    langDictionarys.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Evdevex.Booth;component/Resources/Languages/Language_xaml_en.xaml", UriKind.Absolute) });
                    _csResourceDic = new ResourceDictionary { Source = new Uri("pack://application:,,,/Evdevex.Booth;component/Resources/Languages/Language_cs_en.xaml", UriKind.Absolute) };
                    langDictionarys.Add(_csResourceDic);
                }
            }
            else
            {
                // InvokeAsync returns at once, so the dictionaries have not changed yet when the
                // caller continues.
                Application.Current.Dispatcher.InvokeAsync(() => { Initialize(); });
            }
        }

        public void SetLanguage(string language)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                var langDictionarys = Application.Current.Resources.MergedDictionaries;
                //删除原有的字典
                var oldDictionarys = langDictionarys.Where(p => p.Source != null && p.Source.Segments.Length > 0 && p.Source.Segments[p.Source.Segments.Length - 1].StartsWith("Language_")).ToList();
                // Language is updated before the check below, so it changes even when the method
                // returns early.
                this.Language = language;
                var tempResource = langDictionarys.Where(p => p != null && p.Source != null && p.Source.OriginalString.EndsWith($"cs_{language}.xaml")).FirstOrDefault();
                if (tempResource != null)
                {
                    return;
                }
                foreach (var oldDictionary in oldDictionarys)
                {
                    langDictionarys.Remove(oldDictionary);
                }
                //根据类型加载字典资源
                langDictionarys.Add(new ResourceDictionary { Source = new Uri($"pack://application:,,,/Evdevex.Booth;component/Resources/Languages/Language_xaml_{language}.xaml", UriKind.Absolute) });
                // The argument goes straight into the URI with no fallback. For example, "en"
                // loads Language_cs_en.xaml.
                _csResourceDic = new ResourceDictionary { Source = new Uri($"pack://application:,,,/Evdevex.Booth;component/Resources/Languages/Language_cs_{language}.xaml", UriKind.Absolute) };
                langDictionarys.Add(_csResourceDic);
            }
            else
            {
                Application.Current.Dispatcher.InvokeAsync(() => { SetLanguage(language); });
            }
        }

        /// <summary>
        /// If no dictionary has been loaded yet, this builds one directly from the pack URI without
        /// merging it into the application resources.
        /// </summary>
        public string GetLanMsg(LanguageMsgKey key)
        {
            if(_csResourceDic == null)
            {
                // Any language other than "zh" maps to "en" here.
                _csResourceDic = new ResourceDictionary { Source = new Uri($"pack://application:,,,/Evdevex.Booth;component/Resources/Languages/Language_cs_{(this.Language == "zh" ? "zh" : "en")}.xaml", UriKind.Absolute) };
            }
            if(_csResourceDic == null)
            {
                return string.Empty;
            }
            string newKey = key.ToString();
            // A key missing from the dictionary gives an empty string rather than an exception.
            if (!_csResourceDic.Contains(newKey))
            {
                return string.Empty;
            }

            // Returns the resource value converted through ToString.
            return _csResourceDic[newKey].ToString();
        }

        public string GetLanMsg(string key)
        {
            if (_csResourceDic == null)
            {
                // Unlike the enum overload, this uses Language exactly as it is, with no fallback
                // to "en".
                _csResourceDic = new ResourceDictionary { Source = new Uri($"pack://application:,,,/Evdevex.Booth;component/Resources/Languages/Language_cs_{this.Language}.xaml", UriKind.Absolute) };
            }
            if (_csResourceDic == null)
            {
                return string.Empty;
            }
            // Key lookup and the empty-string result work the same as in the enum overload.
            string newKey = key.ToString();
            if (!_csResourceDic.Contains(newKey))
            {
                return string.Empty;
            }

            return _csResourceDic[newKey].ToString();
        }
    }
}
