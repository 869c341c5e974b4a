/*
 * Parses INI-format sharer text into named sections of key/value pairs. It writes the text to a
 * temporary file, reads it back with FileIniDataParser as UTF-16, and expands each value's special
 * parameters through SharerInfoParamParser.TryCompute. The temporary file is removed whether or
 * not parsing succeeds.
 */
using Common.Client.Interfaces;
using IniParser;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Common.Client.Models
{
    public class SharerInfo
    {
        private static readonly ILog log = LogManager.GetLogger("SharerInfoParser");

        // get a random a file name here 
        public string fileName = Path.GetRandomFileName();

        public List<SharerInfoSection> sharerInfoSections;

        public SharerInfo(string sharerInfo, ISystemInfoHelper systemInfoHelper = null)
        {
            // Empty input leaves sharerInfoSections null rather than an empty list.
            if(string.IsNullOrEmpty(sharerInfo))
            {
                return;
            }

            try
            {
                sharerInfoSections = new List<SharerInfoSection>();

                // The text goes through a file because the parser reads files.
                // Path.GetRandomFileName returns a bare name, so the file is created in the
                // current working directory.
                File.WriteAllText(fileName, sharerInfo, Encoding.Unicode);

                var fileIniDataParser = new FileIniDataParser();
                var sections = fileIniDataParser.ReadFile(fileName, Encoding.Unicode).Sections;

                foreach (var section in sections)
                {
                    string sectionName = section.SectionName;
                    // Sections with an empty name are dropped, and so are keys with an empty name
                    // below.
                    if (!string.IsNullOrEmpty(sectionName))
                    {
                        var newSection = new SharerInfoSection() { Name = sectionName, SharerInfoSectionParam = new List<KeyValuePair<string, string>>() };

                        foreach (var keyData in section.Keys)
                        {
                            string key = keyData.KeyName;
                            string rawValue = keyData.Value;

                            if (string.IsNullOrEmpty(key))
                            {
                                continue;
                            }

                            string value;
                            List<string> invalidSpecialParams;
                            // The computed value is stored even when TryCompute reports failure,
                            // and the list of invalid parameters is not used.
                            SharerInfoParamParser.TryCompute(rawValue, out value, out invalidSpecialParams, systemInfoHelper);

                            newSection.SharerInfoSectionParam.Add(new KeyValuePair<string, string>(key, value));
                        }

                        sharerInfoSections.Add(newSection);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the sections parsed so far stay in the list.
                log.Error("An error occurred while creating SharerInfo", ex);
            }
            finally
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
        }
    }
}
