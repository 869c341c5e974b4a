using System;
using System.IO;
using System.Linq;
using System.Text;
using Common.Client.Models;
using Xunit;

namespace CommonClient.Tests
{
    public class SharerInfoTests : IDisposable
    {
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sharerinfo-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        string Write(string name, string text, Encoding encoding)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text, encoding);
            return path;
        }

        [Fact]
        public void EverySpecialParamKindIsComputedAndAnInvalidOneLeftEmpty()
        {
            Environment.SetEnvironmentVariable("SHARERINFO_TEST_NAME", "SHARERINFO_TEST_VALUE");
            Environment.SetEnvironmentVariable("SHARERINFO_TEST_VALUE", "nested value");
            var lines = Write("lines.txt", "first\nsecond\n", Encoding.UTF8);
            var ini = Write("app.ini", "[Main]\nColor=blue\n", Encoding.UTF8);
            var library = typeof(SharerInfo).Assembly.Location;

            var template = $"[Machine]\nEnv={{Environment|SHARERINFO_TEST_VALUE}}\nNested={{Environment|{{Environment|SHARERINFO_TEST_NAME}}}}\n" +
                $"Line={{FileLine|{lines}|2}}\nIni={{Ini|{ini}|Main|Color}}\nVersion={{FileVersion|{library}}}\n" +
                "Registry={Registry|HKEY_LOCAL_MACHINE\\Software|Value}\nUnknown={Nothing|x}\nPlain=text\n[Other]\nKey=1\n";

            var info = new SharerInfo(template);

            Assert.Equal(new[] { "Machine", "Other" }, info.sharerInfoSections.Select(s => s.Name));
            Assert.Equal(new[]
            {
                ("Env", "nested value"), ("Nested", "nested value"), ("Line", "second"), ("Ini", "blue"), ("Version", "1.0.0.0"),
                ("Registry", ""), ("Unknown", ""), ("Plain", "text"),
            }, info.sharerInfoSections[0].SharerInfoSectionParam.Select(p => (p.Key, p.Value)));
            Assert.False(File.Exists(info.fileName));
        }

        [Theory]
        [InlineData("[S]\nKey={Environment|PATH}\n", null)]
        [InlineData("[S]\nKey={FileLine|/nonexistent|1}\n", "{FileLine|/nonexistent|1}")]
        [InlineData("[S]\nKey=a}b\n", null)]
        [InlineData("[S\nKey=value\n", "cannot parse as an ini file")]
        public void TemplateFormatIsChecked(string template, string error)
        {
            Assert.Equal(error == null, SharerInfoParamParser.IsValidFormat(template, out var message));
            Assert.Contains(error ?? "", message);
        }

        [Fact]
        public void IniFilesAreReadInUtf16AndUtf8()
        {
            foreach (var encoding in new Encoding[] { Encoding.Unicode, new UTF8Encoding(false) })
            {
                Assert.True(SharerInfoParamParser.TryReadIniFile(Write("read.ini", "[Main]\nName=Zoé\n", encoding), out var data));
                Assert.Equal("Zoé", data["Main"]["Name"]);
            }
            Assert.False(SharerInfoParamParser.TryReadIniFile(Path.Combine(folder, "missing.ini"), out _));
        }
    }
}
