/*
 * Checks ShowCopyright, GetNoticeText and ShowNotice against both SplashLibraryClass and
 * ToolsManagement.SplashLibrary; the otherVersion row picks which one is called. Each test first
 * writes a PNG with its markdata fields beside the library and then passes only the file name. The
 * ShowCopyright helper pre-fills its buffer with '#', so the test can tell exactly how many chars
 * the library wrote.
 */
namespace SplashLibrary.Tests
{
    using System.Linq;
    using Xunit;

    /// <summary>
    /// ShowCopyright, GetNoticeText and ShowNotice in both versions of the library.
    /// </summary>
    public class CopyrightTests
    {
        /// <summary>
        /// The full text expected from the fields written in the first test, ending in two
        /// newlines.
        /// </summary>
        private const string Copyright = "App [2.1]. Licensed to: Ann [127.0.0.1]\nCopyright (c) 2019-2024 Talvavan Technologies, Inc. All rights reserved.\n\n";

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ShowCopyrightWritesTheImageFieldsCutAtResultLen(bool otherVersion)
        {
            Splash.WriteImage("copyright.png", "Ann", "App", "2.1", "127.0.0.1", "2019", "2024");

            // With room for 200 chars the whole text fits, and TrimEnd strips the untouched '#'
            // fill after it, so the test expects no terminator after the text.
            Assert.Equal(Copyright, ShowCopyright(otherVersion, "App", 200).TrimEnd('#'));
            // With resultLen 20 the test expects exactly the first 20 chars of the text, with char
            // 21 still '#'.
            Assert.Equal(Copyright.Substring(0, 20) + "#", ShowCopyright(otherVersion, "App", 20).Substring(0, 21));
            // Lowercase "app" does not match the product field App, and the call must fail without
            // touching the buffer.
            Assert.Null(ShowCopyright(otherVersion, "app", 200));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GetNoticeTextGivesOneYearOrTheRange(bool otherVersion)
        {
            string oneYear = Splash.WriteImage("oneyear.png", "Ann", "App", "2.1", "127.0.0.1", "2024", "2024");
            string range = Splash.WriteImage("range.png", "Ann", "App", "2.1", "127.0.0.1", "2019", "2024");

            // Equal first and last years give a single year, and different ones give the
            // first-last range.
            Assert.StartsWith("Copyright © 2024 Talvavan", GetNoticeText(otherVersion, oneYear));
            Assert.StartsWith("Copyright © 2019-2024 Talvavan", GetNoticeText(otherVersion, range));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public unsafe void ShowNoticeShowsTheNoticeTextUntilOK(bool otherVersion)
        {
            string path = Splash.WriteImage("notice.png", "Ann", "App", "2.1", "127.0.0.1", "2019", "2024");
            bool shown = false;

            // CloseNotices' timer ticks on this thread while ShowNotice's modal loop runs, reads
            // the notice label and presses OK so the call can return.
            string[] texts = Splash.CloseNotices(() =>
            {
                fixed (char* splashFilenamePtr = "notice.png")
                {
                    shown = otherVersion ? SplashLibraryClass.ShowNotice(splashFilenamePtr) : ToolsManagement.SplashLibrary.ShowNotice(splashFilenamePtr);
                }
            });

            Assert.True(shown);
            // Exactly one notice must open, showing the same text that GetNoticeText builds from
            // that image.
            Assert.Equal(new[] { GetNoticeText(otherVersion, path) }, texts);
        }

        private static string GetNoticeText(bool otherVersion, string path)
        {
            return otherVersion ? SplashLibraryClass.GetNoticeText(path) : ToolsManagement.SplashLibrary.GetNoticeText(path);
        }

        /// <summary>
        /// The buffer as ShowCopyright leaves it, filled with '#' beforehand; null when it fails,
        /// after checking that it wrote nothing.
        /// </summary>
        private static unsafe string ShowCopyright(bool otherVersion, string applicationName, int resultLen)
        {
            // 256 chars is more than any resultLen used here, so a write beyond resultLen would
            // show up as a missing '#'.
            char[] buffer = Enumerable.Repeat('#', 256).ToArray();
            bool ok;
            fixed (char* resultPtr = buffer, applicationNamePtr = applicationName, splashFilenamePtr = "copyright.png")
            {
                ok = otherVersion
                    ? SplashLibraryClass.ShowCopyright(resultPtr, resultLen, applicationNamePtr, splashFilenamePtr)
                    : ToolsManagement.SplashLibrary.ShowCopyright(resultPtr, resultLen, applicationNamePtr, splashFilenamePtr);
            }
            if (!ok)
            {
                // A failed call must not have changed a single char.
                Assert.All(buffer, c => Assert.Equal('#', c));
                return null;
            }
            return new string(buffer);
        }
    }
}
