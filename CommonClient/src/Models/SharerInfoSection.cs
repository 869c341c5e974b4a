/*
 * A named section of sharer info holding key/value pairs in order. GetMaxKeyLength returns the
 * length of the longest key, or 0 for an empty list.
 */
using IniParser;
using log4net;
using System.Collections.Generic;
using System.Linq;

namespace Common.Client.Models
{
    public class SharerInfoSection
    {
        private static readonly ILog log = LogManager.GetLogger("SharerInfoSection");

        public string Name { get; set; }

        public List<KeyValuePair<string, string>> SharerInfoSectionParam { get; set; }

        public int GetMaxKeyLength()
        {
            return SharerInfoSectionParam.Select(sectionParam => sectionParam.Key.Length).DefaultIfEmpty(0).Max();
        }
    }
}
