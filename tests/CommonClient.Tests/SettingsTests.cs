using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using Common.Client.Helpers;
using Common.Client.Messages;
using Common.Client.Models;
using Common.Client.Settings;
using Xunit;
using Quality = Common.Client.Messages.VideoQualityMessage.VideoQuality;

namespace CommonClient.Tests
{
    // Tests that change what the whole process shares (working folder, Product.Name) run alone
    [CollectionDefinition("Process state", DisableParallelization = true)]
    public class ProcessStateCollection
    {
    }

    [Collection("Process state")]
    public class GlobalSettingsTests
    {
        // A fresh copy of the library, so that GlobalSettings decides again from the working folder
        class FreshLibrary : AssemblyLoadContext
        {
            public FreshLibrary() : base(true)
            {
            }

            protected override Assembly Load(AssemblyName name)
            {
                return null;
            }
        }

        static void InFreshLibrary(Action<Type, Type> action)
        {
            var context = new FreshLibrary();
            try
            {
                var assembly = context.LoadFromAssemblyPath(typeof(GlobalSettings).Assembly.Location);
                var settings = assembly.GetType(typeof(GlobalSettings).FullName);
                action(settings, settings.GetNestedType("Unattended"));
            }
            finally
            {
                context.Unload();
            }
        }

        static object Get(Type type, string name) => type.GetProperty(name).GetValue(null);

        static void Set(Type type, string name, object value) => type.GetProperty(name).SetValue(null, value);

        static bool Validate(Type unattended, string password) => (bool)unattended.GetMethod("ValidatePassword").Invoke(null, new object[] { password });

        // Runs the test from a new folder under /Applications, where the settings are saved
        static void InApplicationsFolder(Action<string> test)
        {
            var applications = "/Applications";
            var createdApplications = !Directory.Exists(applications);
            var folder = Directory.CreateDirectory(Path.Combine(applications, "settings-test-" + Guid.NewGuid().ToString("N"))).FullName;
            var previousFolder = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = folder;
                test(folder);
            }
            finally
            {
                Environment.CurrentDirectory = previousFolder;
                Directory.Delete(folder, true);
                if (createdApplications && Directory.GetFileSystemEntries(applications).Length == 0)
                {
                    Directory.Delete(applications);
                }
            }
        }

        [Fact]
        public void SettingsAreSavedUnderApplicationsWithEncryptedPasswordsAndReadBack()
        {
            Assert.False(GlobalSettings.CanSave);

            InApplicationsFolder(folder =>
            {
                string machineId = null;

                InFreshLibrary((settings, unattended) =>
                {
                    Assert.True((bool)settings.GetField("CanSave").GetValue(null));
                    Assert.False(Validate(unattended, "s3cret!"));
                    Set(unattended, "Enable", true);
                    Assert.False(Validate(unattended, "s3cret!"));
                    Set(unattended, "Password", "s3cret!");
                    Assert.False(Validate(unattended, ""));
                    Set(settings, "SharerPassword", "sharer-pw");
                    Set(settings, "EnableP2P", false);
                    machineId = (string)Get(settings, "MachineId");
                });

                var file = File.ReadAllText(Path.Combine(folder, "settings", "global.ini"), Encoding.Unicode);
                Assert.Contains(machineId, file);
                Assert.DoesNotContain("s3cret!", file);
                Assert.DoesNotContain("sharer-pw", file);

                InFreshLibrary((settings, unattended) =>
                {
                    Assert.Equal(machineId, Get(settings, "MachineId"));
                    Assert.Equal("s3cret!", Get(unattended, "Password"));
                    Assert.Equal("sharer-pw", Get(settings, "SharerPassword"));
                    Assert.False((bool)Get(settings, "EnableP2P"));
                    Assert.True(Validate(unattended, "s3cret!"));
                    Assert.False(Validate(unattended, "s3cret?"));
                });
            });
        }

        [Fact]
        public void ASettingsFileThatCannotBeReadIsLeftAsItIs()
        {
            InApplicationsFolder(folder =>
            {
                var file = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "settings")).FullName, "global.ini");
                var unreadable = "[Global\nMachineId=kept\n";
                File.WriteAllText(file, unreadable, Encoding.Unicode);

                InFreshLibrary((settings, unattended) => Set(settings, "SharerPassword", "sharer-pw"));

                Assert.Equal(unreadable, File.ReadAllText(file, Encoding.Unicode));
            });
        }
    }

    public class VideoQualityTests
    {
        [Theory]
        [InlineData(3840, 2160, Quality.VeryHigh, true, 1920, 1080, 24, 8000000)]
        [InlineData(3840, 2160, Quality.Medium, true, 1358, 764, 16, 4000000)]
        [InlineData(3840, 2160, Quality.Low, false, 960, 540, 12, 1200000)]
        [InlineData(3840, 2160, Quality.VeryLow, true, 608, 342, 8, 400000)]
        [InlineData(1080, 2400, Quality.High, true, 749, 1663, 20, 1200000)]
        public void VideoSettingsScaleTheEncoderByQuality(int screenWidth, int screenHeight, Quality quality, bool highQuality, int width, int height, int framerate, int bitrate)
        {
            VideoSettings.Init(screenWidth, screenHeight);
            VideoSettings.EncodingVideoQuality = quality;
            VideoSettings.HighQuality = highQuality;

            Assert.Equal((width, height, framerate, bitrate), (VideoSettings.TargetWidth, VideoSettings.TargetHeight, VideoSettings.Framerate, VideoSettings.Bitrate));
            Assert.Equal(highQuality ? 1f : 2f, VideoSettings.KeyFrameInterval);
        }

        [Fact]
        public void QualityStepsOneLevelAndStopsAtTheEnds()
        {
            var levels = new[] { Quality.VeryLow, Quality.Low, Quality.Medium, Quality.High, Quality.VeryHigh };
            for (var i = 0; i < levels.Length; i++)
            {
                Assert.Equal(levels[Math.Max(i - 1, 0)], VideoQualityHelper.GetLowerVideoQuality(levels[i]));
                Assert.Equal(levels[Math.Min(i + 1, levels.Length - 1)], VideoQualityHelper.GetHigherVideoQuality(levels[i]));
            }
            Assert.Equal(Quality.Automatic, VideoQualityHelper.GetLowerVideoQuality(Quality.Automatic));
            Assert.Equal(Quality.Uninitialized, VideoQualityHelper.GetHigherVideoQuality(Quality.Uninitialized));
        }

        [Fact]
        public void LatencyStepsQualityDownWhenSlowAndUpWhenFast()
        {
            var slow = new Latency();
            Assert.Equal(Quality.VeryHigh, slow.CurrentVideoQuality);
            for (var i = 0; i < 98; i++)
            {
                slow.Update(DateTime.UtcNow.AddSeconds(-1));
            }
            Assert.False(slow.TryUpdateVideoQuality(out _));
            slow.Update(DateTime.UtcNow.AddSeconds(-1));
            Assert.True(slow.TryUpdateVideoQuality(out var lower));
            Assert.Equal(Quality.High, lower);
            Assert.False(slow.TryUpdateVideoQuality(out _));

            var fast = new Latency();
            fast.SetVideoQuality(Quality.Low, false);
            for (var i = 0; i < 99; i++)
            {
                fast.Update(DateTime.UtcNow);
            }
            Assert.True(fast.TryUpdateVideoQuality(out var higher));
            Assert.Equal(Quality.Medium, higher);
        }
    }
}
