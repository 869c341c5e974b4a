using Common.Client.Interfaces;
using IniParser.Model;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Common.Client.Models
{
    public static partial class SharerInfoParamParser
    {
        /// <summary>
        /// Computes one special param, braces included:
        /// {Registry|key|valueName}, {FileVersion|filePath}, {Environment|variableName}, {FileLine|filePath|lineNumber (from 1)}, {Ini|filePath|section|key}
        /// </summary>
        /// <param name="specialParam">Special param to compute</param>
        /// <param name="value">Computed value, empty if it cannot be computed</param>
        /// <param name="systemInfoHelper">Helper reading the registry</param>
        /// <returns>False if the special param is malformed, of an unknown kind or its value cannot be found</returns>
        public static bool TryComputeSpecialParam(string specialParam, out string value, ISystemInfoHelper systemInfoHelper = null)
        {
            value = string.Empty;

            if (string.IsNullOrEmpty(specialParam) || !specialParam.StartsWith("{") || !specialParam.EndsWith("}"))
            {
                return false;
            }

            var specialParamParts = specialParam.Substring(1, specialParam.Length - 2).Split(delimiter);

            try
            {
                string computed = null;
                switch (specialParamParts[0])
                {
                    case SpecialParamType.Registry:
                        if (specialParamParts.Length == 3 && systemInfoHelper != null)
                        {
                            computed = systemInfoHelper.RegRead(specialParamParts[1], specialParamParts[2], null)?.ToString();
                        }
                        break;

                    case SpecialParamType.FileVersion:
                        if (specialParamParts.Length == 2 && File.Exists(specialParamParts[1]))
                        {
                            computed = FileVersionInfo.GetVersionInfo(specialParamParts[1]).FileVersion;
                        }
                        break;

                    case SpecialParamType.Environment:
                        if (specialParamParts.Length == 2)
                        {
                            computed = Environment.GetEnvironmentVariable(specialParamParts[1]);
                        }
                        break;

                    case SpecialParamType.FileLine:
                        int lineNumber;
                        if (specialParamParts.Length == 3 && int.TryParse(specialParamParts[2], out lineNumber) && lineNumber >= 1 && File.Exists(specialParamParts[1]))
                        {
                            computed = File.ReadLines(specialParamParts[1]).Skip(lineNumber - 1).FirstOrDefault();
                        }
                        break;

                    case SpecialParamType.Ini:
                        IniData iniData;
                        if (specialParamParts.Length == 4 && TryReadIniFile(specialParamParts[1], out iniData)
                            && iniData.Sections.ContainsSection(specialParamParts[2]) && iniData[specialParamParts[2]].ContainsKey(specialParamParts[3]))
                        {
                            computed = iniData[specialParamParts[2]][specialParamParts[3]];
                        }
                        break;
                }

                value = computed ?? string.Empty;
                return computed != null;
            }
            catch (Exception ex)
            {
                log.Error($"An error occurred while computing special param {specialParam}", ex);
                value = string.Empty;
                return false;
            }
        }
    }
}
