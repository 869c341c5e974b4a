/*
 * Lists the language files found under a langs folder relative to the working directory, and
 * translates keyed strings from them. AvailableLangs builds its list once. The current language
 * comes from the saved setting, then the thread culture, then that culture's parent, then English.
 * Translate loads the English data and the current language's data lazily and caches both; setting
 * Current drops only the current-language cache. Each lookup tries the current file, then English,
 * then falls back to the upper-cased key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;

using IniParser;
using IniParser.Model;

using Common.Client.Settings;

namespace Common.Client
{
    public class Lang : IComparable
    {
        /// <summary>
        /// Built on the first read of AvailableLangs and never rebuilt, so files added afterwards
        /// stay unseen for the life of the process.
        /// </summary>
        private static Dictionary<string, Lang> _langs = null;
        /// <summary>
        /// Loaded once by Translate and never cleared.
        /// </summary>
        private static IniData _defaultData = null;
        /// <summary>
        /// Cleared by the Current setter so that Translate rereads it.
        /// </summary>
        private static IniData _langData = null;
        public String Name;
        public String Code;

        private Lang(String name, String code)
        {
            Name = name;
            Code = code;
        }

        public static Dictionary<string, Lang> AvailableLangs
        {
            get
            {
                if (_langs == null)
                {
                    _langs = new Dictionary<string, Lang>();
                    if (Directory.Exists("langs"))
                    {
                        foreach (string file in Directory.GetFiles("langs", "lang.*.ini", SearchOption.TopDirectoryOnly))
                        {
                            // Any failure below skips just this file: a tag CultureInfo can't
                            // resolve, an empty native name, or a code that Add already holds.
                            try
                            {
                                // For langs/lang.pt-BR.ini the group yields "pt-BR". The key keeps
                                // the file's casing, and the dictionary's default comparer is
                                // case-sensitive.
                                String code = new Regex(@"lang\.([a-zA-Z\-]+)\.ini").Match(file).Groups[1].Value;
                                String name = "";
                                if ("zh-tw".Equals(code, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    name = "繁体中文";
                                }
                                else if ("zh-cn".Equals(code, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    name = "简体中文";
                                }
                                else
                                {
                                    name = CultureInfo.GetCultureInfoByIetfLanguageTag(code).NativeName;
                                    // Upper-cases only the first character, so "français" becomes
                                    // "Français".
                                    name = char.ToUpper(name[0]) + name.Substring(1);
                                }
                                _langs.Add(code, new Lang(name, code));
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                return _langs;
            }
        }

        public static String Current
        {
            get
            {
                return _getCurrentLang();
            }
            set
            {
                GlobalSettings.Lang = value;
                // The next Translate call reloads the current language; the English cache is kept.
                _langData = null;
            }
        }

        private static String _getCurrentLang()
        {
            string currentLang = GlobalSettings.Lang;
            if (String.IsNullOrEmpty(currentLang) || !AvailableLangs.ContainsKey(currentLang))
            {
                // For fr-FR this gives "fr-fr", which matches only a file whose code is exactly
                // that in lower case.
                currentLang = Thread.CurrentThread.CurrentCulture.IetfLanguageTag.ToLower();
                if (!AvailableLangs.ContainsKey(currentLang) && Thread.CurrentThread.CurrentCulture.Parent != null)
                {
                    // Unlike the line above, the parent tag is not lower-cased.
                    currentLang = Thread.CurrentThread.CurrentCulture.Parent.IetfLanguageTag; // Parent (ex: fr-FR -> fr)
                }
            }
            if (!AvailableLangs.ContainsKey(currentLang))
            {
                // Returns "en" even when no English file exists; _getData then yields empty data.
                currentLang = _getDefaultLang();
            }
            return currentLang;
        }

        private static String _getDefaultLang()
        {
            return "en";
        }

        private static IniData _getData(String isoLanguageName)
        {
            string langFile = Path.Combine("langs", "lang." + isoLanguageName + ".ini");
            if (!File.Exists(langFile))
            {
                // Fallback to english
                langFile = Path.Combine("langs", "lang.en.ini");
                if (!File.Exists(langFile))
                {
                    // With empty data every lookup misses, so Translate returns upper-cased keys.
                    return new IniData();
                }
            }

            var parser = new FileIniDataParser();
            return parser.ReadFile(langFile);
        }

        public static String Translate(String section, String name)
        {
            if (_defaultData == null)
            {
                _defaultData = _getData(_getDefaultLang());
            }
            if (_langData == null)
            {
                _langData = _getData(_getCurrentLang());
            }
            // This is the result when neither file has the key, so Translate("V1", "System")
            // returns "SYSTEM".
            string txt = name.ToUpper();
            if (_langData[section] != null && _langData[section][name] != null)
            {
                txt = _langData[section][name];
            }
            else if (_defaultData[section] != null && _defaultData[section][name] != null)
            {
                txt = _defaultData[section][name];
            }
            
            // These placeholders let INI values carry leading or trailing spaces and line breaks;
            // %NEWLINE% becomes CRLF.
            return txt
                        .Replace("%SPACE%", " ")
                        .Replace("%NEWLINE%", "\r\n");
        }

        public override string ToString()
        {
            return Name;
        }

        public int CompareTo(object obj)
        {
            // A null argument also fails the is check and throws.
            if (!(obj is Lang))
                throw new ArgumentException();

            // Sorting Lang values therefore orders them by display name, using culture-sensitive
            // string comparison.
            return this.Name.CompareTo(((Lang)obj).Name);
        }
    }
}
