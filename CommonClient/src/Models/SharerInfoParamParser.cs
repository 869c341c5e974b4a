/*
 * Expands brace-delimited special parameters inside sharer info values and checks templates.
 * TryCompute repeatedly picks the most deeply nested {…} group, computes it with
 * TryComputeSpecialParam and substitutes the result until no group is left. IsValidFormat combines
 * that check with an INI parse, and TryReadIniFile reads an INI file in UTF-16 with a UTF-8
 * fallback.
 */
using Common.Client.Interfaces;
using IniParser;
using IniParser.Model;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Common.Client.Models
{
    public static partial class SharerInfoParamParser
    {
        private static readonly ILog log = LogManager.GetLogger("SharerInfoParamParser");

        internal class SpecialParamType
        {
            internal const string Registry = "Registry";

            internal const string FileVersion = "FileVersion";

            internal const string Environment = "Environment";

            internal const string FileLine = "FileLine";

            internal const string Ini = "Ini";
        }

        private static readonly char delimiter = '|';

        /// <summary>
        /// Works from the inside out. "{A{B}}" first becomes "{Ax}" once "{B}" computes to x, and
        /// then the outer group is computed. A group that fails is still replaced with whatever was
        /// computed and recorded as invalid, and the loop carries on.
        /// </summary>
        public static bool TryCompute(string value, out string result, out List<string> invalidSpecialParams, ISystemInfoHelper systemInfoHelper = null)
        {
            invalidSpecialParams = new List<string>();

            result = value;
            var outcome = true;

            string mostNestedSpecialParam = GetMostNestedSpecialParam(result);

            while (!string.IsNullOrEmpty(mostNestedSpecialParam))
            {
                string computedSpecialParam;
                if (!TryComputeSpecialParam(mostNestedSpecialParam, out computedSpecialParam, systemInfoHelper))
                {
                    invalidSpecialParams.Add(mostNestedSpecialParam);
                    outcome = false;
                }
                // Replace swaps every occurrence of the group text, so identical groups are
                // handled in one pass.
                result = result.Replace(mostNestedSpecialParam, computedSpecialParam);

                mostNestedSpecialParam = GetMostNestedSpecialParam(result);
            }

            return outcome;
        }

        /// <summary>
        /// Returns the first group closed at the greatest depth, or an empty string if none. For
        /// "{a{b}}", the "}" at index 4 sees depth 2 and records "{b}", while the outer "}" sees
        /// depth 1 and is ignored. An unmatched "}" is skipped, and an unmatched "{" never forms a
        /// group.
        /// </summary>
        public static string GetMostNestedSpecialParam(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            char[] characters = value.ToCharArray();
            Stack<int> openBracketsIndices = new Stack<int>();
            int openBracketIndex, charNestingIndex = 0;
            var biggestNestingSpecialParam = new KeyValuePair<int, string>(charNestingIndex, "");

            for (int charIndex = 0; charIndex < characters.Length; charIndex++)
            {
                if (characters[charIndex] == '{')
                {
                    openBracketsIndices.Push(charIndex);
                }

                if (characters[charIndex] == '}' && openBracketsIndices.Count > 0)
                {
                    openBracketIndex = openBracketsIndices.Pop();

                    // Strictly greater keeps the first group found at the deepest level, so
                    // "{x}{y}" gives "{x}".
                    if (charNestingIndex > biggestNestingSpecialParam.Key)
                    {
                        biggestNestingSpecialParam = new KeyValuePair<int, string>(charNestingIndex, value.Substring(openBracketIndex, charIndex - openBracketIndex + 1));
                    }
                }

                // Updated after the character is handled, so when a "}" arrives this holds the
                // depth counting its own group.
                charNestingIndex = openBracketsIndices.Count;
            }

            return biggestNestingSpecialParam.Value;
        }

        /// <summary>
        /// Checks in two stages. First, every special parameter must compute, and any that fail are
        /// listed in errorMessage. Then the raw template, not the computed one, must parse as INI
        /// through a temporary file that is always removed.
        /// </summary>
        public static bool IsValidFormat(string rawSharerInfoTemplate, out string errorMessage, ISystemInfoHelper systemInfoHelper = null)
        {
            errorMessage = "";

            List<string> invalidSpecialParams;
            string computedSharerInfo;
            if (!TryCompute(rawSharerInfoTemplate, out computedSharerInfo, out invalidSpecialParams, systemInfoHelper))
            {
                errorMessage = "Sharer info template has invalid format: invalid syntax of special params " + Environment.NewLine + string.Join(Environment.NewLine, invalidSpecialParams);
                return false;
            }

            var fileName = Path.GetRandomFileName();
            try
            {
                var sharerInfoSections = new List<SharerInfoSection>();
                File.WriteAllText(fileName, rawSharerInfoTemplate, Encoding.Unicode);

                var fileIniDataParser = new FileIniDataParser();
                //Will throw an exception if it cannot parse the given string to a ini format
                var sections = fileIniDataParser.ReadFile(fileName, Encoding.Unicode);

                return true;
            }
            catch
            {
                errorMessage = "Sharer info template has invalid format: cannot parse as an ini file";
                return false;
            }
            finally
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
        }

        /// <summary>
        /// Returns false and an empty IniData when the file is missing or neither encoding parses.
        /// UTF-16 is tried first, and each failure is logged.
        /// </summary>
        public static bool TryReadIniFile(string filePath, out IniData data)
        {
            data = new IniData();
            bool isFileReadSuccessfully = false;

            if (!File.Exists(filePath))
            {
                log.Error($"Cannot read ini file ({filePath}) - the file doesn't exist");
                return false;
            }

            // Two known encoding: UTF8 and unicode
            var fileIniDataParser = new FileIniDataParser();

            try
            {
                data = fileIniDataParser.ReadFile(filePath, Encoding.Unicode);
                isFileReadSuccessfully = true;
            }
            catch (Exception ex)
            {
                log.Error($"An error occurred while reading ini file ({filePath}) in unicode encoding - falling back to UTF8", ex);
            }

            if (!isFileReadSuccessfully)
            {
                try
                {
                    data = fileIniDataParser.ReadFile(filePath, Encoding.UTF8);
                    isFileReadSuccessfully = true;
                }
                catch (Exception ex)
                {
                    log.Error($"An error occurred while reading ini file ({filePath}) in UTF8 encoding", ex);
                }
            }

            return isFileReadSuccessfully;
        }
    }
}
