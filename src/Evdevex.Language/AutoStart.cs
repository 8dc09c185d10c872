/*
 * Persists the chosen language as an integer, stored as text, under the current user's registry
 * key Software\EvdevexBooth\language, value name language. Both public methods first call
 * InitLanguageKey, which creates the key with a default of "0" when it is absent, and then reopen
 * the key to read or write it.
 */
using Microsoft.Win32;

namespace Evdevex.Language
{
    public class AutoStart
    {
        /// <summary>
        /// Returns false only when opening or creating the key throws; a key that already exists is
        /// left untouched, so a stored value survives.
        /// </summary>
        private static bool InitLanguageKey()
        {
            try
            {
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"Software\EvdevexBooth\language", true))
                {
                    if (regKey == null)
                    {
                        // CreateSubKey opens any level that already exists, so only the missing
                        // parts are added. The seed "0" is what GetLanguage returns on first run.
                        RegistryKey soft = Registry.CurrentUser.CreateSubKey(@"Software");
                        RegistryKey app = soft.CreateSubKey("EvdevexBooth");
                        RegistryKey vKey = app.CreateSubKey("language");
                        vKey.SetValue("language", "0");
                        soft.Dispose();
                        app.Dispose();
                        vKey.Dispose();
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
        public static int GetLanguage()
        {
            if (InitLanguageKey())
            {
                var regPath = @"Software\EvdevexBooth\language";
                var valueName = "language";
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(regPath, true))
                {
                    if (regKey != null)
                    {
                        var languageValue = regKey.GetValue(valueName) as string;
                        // The value must be a string that parses as an integer; a non-string value
                        // or text such as "abc" falls through to -1.
                        if (languageValue != null && int.TryParse(languageValue, out int vv)) { return vv; }
                    }
                }
            }
            // -1 also covers a failed InitLanguageKey, so callers must treat it as no stored
            // choice.
            return -1;
        }
        public static bool SetLanguage(int v)
        {
            if (InitLanguageKey())
            {
                var regPath = @"Software\EvdevexBooth\language";
                var valueName = "language";
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(regPath, true))
                {
                    if (regKey != null)
                    {
                        // Stored as text, e.g. 2 becomes "2", which matches the string cast and
                        // parse in GetLanguage.
                        regKey.SetValue(valueName, v + "");
                    }
                }
                // Returns true once the key could be initialized, even if reopening it returned
                // null and nothing was written.
                return true;
            }
            return false;

        }
    }
}
