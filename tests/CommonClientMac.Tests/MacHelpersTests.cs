/*
 * Checks the Mac helper code against fixed inputs: drawing and mapping cursors, converting colours
 * both ways, resizing while keeping the aspect ratio, tinting through a mask, converting
 * dictionaries and URLs, reading the machine fingerprint and system details, naming upload
 * destinations, and the text forms of actions and input events. Pictures are built with
 * MacFrames.Picture and read back pixel by pixel with MacFrames.Pixel, so each expectation is a
 * concrete RGBA value at a concrete point. The upload-naming test writes real files on the Desktop
 * and removes them in a finally block, along with the Desktop folder itself if the test created
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using AppKit;
using Common.Client;
using Common.Client.Mac;
using Common.Client.Mac.Extensions;
using Common.Client.Mac.Helpers;
using Common.Client.Mac.Models;
using Common.Client.Models;
using CoreGraphics;
using Foundation;
using Xunit;

namespace CommonClientMac.Tests
{
    public class MacHelpersTests
    {
        /// <summary>
        /// Pixels in the byte order MacFrames.Pixel returns, red first and alpha last (the resize
        /// test's red is 255, 0, 0, 255); both colours are fully opaque.
        /// </summary>
        private static readonly byte[] White = { 255, 255, 255, 255 }, Black = { 0, 0, 0, 255 };

        [Fact]
        public void DrawCursorPutsTheHotSpotWhereTheFractionsSay()
        {
            CursorHelper.Load();
            // The frame is all white, so any black pixel read later can only come from the drawn
            // cursor.
            var frame = MacFrames.Picture(100, 80, (x, y) => White);
            // 0.25 of the width; 0.75 of the height from the bottom, so row 20 from the top
            var drawn = CursorHelper.DrawCursor(frame, CursorHelper.ArrowCursor, 0.25f, 0.75f);
            // Drawing the cursor keeps the frame's 100 by 80 size.
            Assert.Equal((100, 80), ((int)drawn.CGImage.Width, (int)drawn.CGImage.Height));
            // The hot spot lands at x = 0.25 × 100 = 25: the arrow's tip is black there while the
            // column just left of it stays white.
            Assert.Equal(Black, MacFrames.Pixel(drawn, 25, 20));
            Assert.Equal(White, MacFrames.Pixel(drawn, 24, 20));
            // A point 4 right of and 10 below the tip still falls inside the arrow, while a far
            // point stays untouched.
            Assert.Equal(Black, MacFrames.Pixel(drawn, 29, 30));
            Assert.Equal(White, MacFrames.Pixel(drawn, 80, 70));
            // A missing frame gives null instead of an exception.
            Assert.Null(CursorHelper.DrawCursor(null, CursorHelper.ArrowCursor, 0.5f, 0.5f));
        }

        [Fact]
        public void GetNSCursorMapsTheTableAndThrowsOutsideIt()
        {
            // Handles are compared because GetNSCursor answers with a cursor handle; No falls back
            // to the arrow, and Help, which is not in the table, makes the lookup throw.
            Assert.Equal(NSCursor.PointingHandCursor.Handle, CursorHelper.GetNSCursor(CursorType.Hand));
            Assert.Equal(NSCursor.ArrowCursor.Handle, CursorHelper.GetNSCursor(CursorType.No));
            Assert.Throws<KeyNotFoundException>(() => CursorHelper.GetNSCursor(CursorType.Help));
        }

        [Fact]
        public void ColorHelperConvertsBothWaysAndPicksAReadableFontColour()
        {
            // Alpha comes first: alpha 200, then red 254, green 129 and blue 58.
            var orange = new ArgbColor(200, 254, 129, 58);
            var nsColor = ColorHelper.ConvertToNSColor(orange);
            // NSColor components are fractions from 0 to 1, so 129 becomes 129/255 ≈ 0.5059,
            // checked to six decimals.
            Assert.Equal(129 / 255.0, (double)nsColor.GreenComponent, 6);
            Assert.Equal(200 / 255.0, (double)nsColor.AlphaComponent, 6);
            // Converting back gives the same four bytes.
            Assert.Equal(orange, ColorHelper.ConvertToArgbColor(nsColor));
            // Opaque yellow (full red and green, no blue) is light and gets black text; dark red
            // gets white.
            Assert.Same(NSColor.Black, ColorHelper.GetReadableFontColor(new ArgbColor(255, 255, 255, 0)));
            Assert.Same(NSColor.White, ColorHelper.GetReadableFontColor(ArgbColor.DarkRed));
        }

        [Fact]
        public void ResizeImageWithRatioKeepsTheRatioWithinTheBox()
        {
            // Each case scales by the smaller of the two box ratios: 200×100 into 100×20 uses
            // min(0.5, 0.2) = 0.2 and gives 40×20; 100×300 into 60×120 uses min(0.6, 0.4) = 0.4
            // and gives 40×120.
            foreach (var (width, height, boxWidth, boxHeight, newWidth, newHeight) in new[]
            {
                (200, 100, 50, 50, 50, 25),
                (100, 200, 50, 50, 25, 50),
                (200, 100, 100, 20, 40, 20),
                (100, 300, 60, 120, 40, 120)
            })
            {
                // red left half, blue right half
                var image = MacFrames.Picture(width, height, (x, y) => x < width / 2 ? new byte[] { 255, 0, 0, 255 } : new byte[] { 0, 0, 255, 255 });
                // The image is passed by ref and replaced with the resized one.
                NSImageExtension.ResizeImageWithRatio(ref image, boxWidth, boxHeight);
                Assert.Equal((newWidth, newHeight), ((int)image.Size.Width, (int)image.Size.Height));
                // The backing bitmap gets the new pixel size too, not just the image's point size.
                Assert.Equal((newWidth, newHeight), ((int)image.CGImage.Width, (int)image.CGImage.Height));
                // One pixel in from each edge at mid-height, each half keeps its colour, so the
                // content is scaled rather than cropped.
                Assert.Equal(new byte[] { 255, 0, 0, 255 }, MacFrames.Pixel(image, 1, newHeight / 2));
                Assert.Equal(new byte[] { 0, 0, 255, 255 }, MacFrames.Pixel(image, newWidth - 2, newHeight / 2));
            }
        }

        [Fact]
        public void ApplyColorColoursWhereTheMaskIsOpaque()
        {
            // opaque left half, clear right half
            var mask = MacFrames.Picture(4, 2, (x, y) => x < 2 ? Black : new byte[4], CGImageAlphaInfo.PremultipliedLast);
            var red = mask.ApplyColor(new ArgbColor(255, 255, 0, 0));
            Assert.Equal((4, 2), ((int)red.Size.Width, (int)red.CGImage.Height));
            // The colour goes where the mask is opaque, so column 1 turns opaque red.
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, MacFrames.Pixel(red, 1, 1));
            // Where the mask is clear, the result stays fully transparent, with all four bytes
            // zero.
            Assert.Equal(new byte[4], MacFrames.Pixel(red, 2, 1));

            // With a background image, the clear parts of the mask show the white background and
            // the opaque parts take the black colour.
            var onWhite = mask.ApplyColor(NSColor.Black, NSColor.White.ToCIImage());
            Assert.Equal(Black, MacFrames.Pixel(onWhite, 0, 0));
            Assert.Equal(White, MacFrames.Pixel(onWhite, 3, 0));
        }

        [Fact]
        public void DictionaryAndPathConversions()
        {
            // Both pairs become NSString keys and values.
            var dictionary = new Dictionary<string, string> { { "name", "sharer" }, { "os", "mac" } }.ToNSDictionary();
            Assert.Equal(2, (int)dictionary.Count);
            Assert.Equal("sharer", dictionary[(NSString)"name"].ToString());

            // File URLs lose their scheme and have their percent escapes decoded (%20 is a space,
            // %C3%A9 the UTF-8 bytes of é); a URL that is not a file URL comes back whole.
            Assert.Equal("/Users/me/notes.txt", PathHelper.GetFilePathWithoutPrefix(new NSUrl("file:///Users/me/notes.txt")));
            Assert.Equal("/Users/me/my notes é.txt", PathHelper.GetFilePathWithoutPrefix(new NSUrl("file:///Users/me/my%20notes%20%C3%A9.txt")));
            Assert.Equal("https://localhost/notes.txt", PathHelper.GetFilePathWithoutPrefix(new NSUrl("https://localhost/notes.txt")));
        }

        [Fact]
        public void FingerprintIsTheSameSixtyFourUpperCaseHexCharacters()
        {
            var fingerprint = new FingerprintHelperMac().Get();
            // 64 upper-case hex digits, that is 32 bytes.
            Assert.Matches(new Regex("^[0-9A-F]{64}$"), fingerprint);
            // A second instance gives the same value, so the fingerprint is stable for the
            // machine.
            Assert.Equal(fingerprint, new FingerprintHelperMac().Get());
        }

        [Fact]
        public void SystemInfoGivesTheScreenAndMachine()
        {
            var info = new SystemInfoHelperMac();
            // These are the expected values of the machine the tests run on: one screen of 1920 by
            // 1080.
            Assert.Equal((1920, 1080, 1), (info.GetMainScreenWidth(), info.GetMainScreenHeight(), info.GetNumberOfMonitors()));
            Assert.Equal(Environment.MachineName, info.GetMachineName());
            Assert.Equal(Environment.UserName, info.GetUsername());
            // With a null argument, the OS name is the runtime's OS version string.
            Assert.Equal(Environment.OSVersion.ToString(), info.GetOsVersionName(null));
            // No ioreg on this machine: the failure leaves the serial number empty
            Assert.Equal(string.Empty, info.GetMachineGuid());
        }

        [Fact]
        public void ASecondUploadOfTheSameNameGetsANumber()
        {
            // DoNotVerify gives the Desktop path even when the folder does not exist yet.
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify);
            // A fresh name keeps earlier files on the Desktop from shifting the numbering.
            var name = "upload-" + Guid.NewGuid().ToString("N");
            var helper = new FileUploadHelperMac();
            var created = new List<string>();
            // Remembered so that cleanup removes the Desktop only if this test created it.
            var desktopExisted = Directory.Exists(desktop);
            try
            {
                Directory.CreateDirectory(desktop);
                foreach (var expected in new[] { name + ".txt", name + " (1).txt", name + " (2).txt" })
                {
                    // The sender's folders are dropped and only the file name is kept; a taken
                    // name gets " (n)" before the extension, with n counting up from 1.
                    var path = helper.GetFileUploadDestinationFilePath(ConnectionInfo.ConnectionRole.Viewer, Path.Combine("from", "sharer", name + ".txt"));
                    Assert.Equal(Path.Combine(desktop, expected), path);
                    // Creating the file makes the next call find the name taken.
                    File.WriteAllText(path, "");
                    created.Add(path);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so later runs start clean.
                created.ForEach(File.Delete);
                if (!desktopExisted)
                {
                    // This delete is not recursive, which is enough here because the folder the
                    // test created is empty again by now.
                    Directory.Delete(desktop);
                }
            }
        }

        [Fact]
        public void ActionNamesAndEventArgsTexts()
        {
            // Matching is exact: a lower-case spelling fails, a notification name that is not an
            // action fails, and null answers false instead of throwing.
            Assert.True(Notification.Action.IsValid(Notification.Action.StartRecording));
            Assert.False(Notification.Action.IsValid("startrecording"));
            Assert.False(Notification.Action.IsValid(Notification.WindowActivityChange));
            Assert.False(Notification.Action.IsValid(null));

            var mouse = new MouseEventArgs { Action = MouseAction.LeftClick, MousePercentageWidth = 0.5f, MousePercentageHeight = 0.25f };
            // The floats are put in with the same interpolation, so the expected text follows the
            // current culture.
            Assert.Equal($"[LeftClick, {0.5f}, {0.25f}]", mouse.ToString());
            // An action without a name prints an empty first field rather than a number.
            mouse.Action = (MouseAction)200;
            Assert.Equal($"[, {0.5f}, {0.25f}]", mouse.ToString());
            // Fields left unset print their defaults, and an unset Input prints as nothing.
            Assert.Equal("[IsDown: True, Code: 36, Shift: False, Control: False, Alt: True, Command: False, IsKeyLocked: False, Input: ]",
                    new KeyboardEventArgs { IsDown = true, Code = 36, Alt = true }.ToString());
        }
    }
}
