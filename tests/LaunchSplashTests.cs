/*
 * Drives LaunchSplash from end to end for both SplashLibraryClass and
 * ToolsManagement.SplashLibrary. Each test writes launch.png with bundle, release and update-check
 * fields, points it at a ReleaseServer on loopback, and reads the per-bundle registry key under
 * HKCU that the library keeps. The order of the result checks, the update request, the first-run
 * notice and the GUI splash are each tested. Dispose stops the server and deletes the key.
 */
namespace SplashLibrary.Tests
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// LaunchSplash in both versions of the library, as a caller calls it, against a local
    /// release server, under a bundle ID of each test's own. SplashForm keeps its settings and its
    /// window in static fields, so the splash test runs in an AppDomain of its own and no other
    /// test opens a window.
    /// </summary>
    public class LaunchSplashTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test case, so each theory row gets its own bundle
        /// and registry key.
        /// </summary>
        private readonly string bundleID = "SplashLibrary.Tests." + Guid.NewGuid().ToString("N");
        private readonly ReleaseServer server = new ReleaseServer();

        private string RegistryPath
        {
            get { return @"Software\Talvavan\Splash\" + bundleID; }
        }

        public void Dispose()
        {
            server.Dispose();
            // With false, deleting a key that was never created is a no-op rather than an
            // exception.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ResultCodesFollowTheOrderOfTheChecks(bool otherVersion)
        {
            WriteImage(bundleID, "R1", server.Url);
            // An application name that differs from the image's product name fails markdata
            // validation with 1, before anything is written to the registry.
            Assert.Equal(1, Launch(otherVersion, "Other"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(RegistryPath));

            // Each image below empties one more field in turn: an empty bundle ID gives 2, an
            // empty release ID 3 and an empty update URL 4, matching SplashReturnTypes.
            WriteImage("", "R1", server.Url);
            Assert.Equal(2, Launch(otherVersion));
            WriteImage(bundleID, "", server.Url);
            Assert.Equal(3, Launch(otherVersion));
            WriteImage(bundleID, "R1", "");
            Assert.Equal(4, Launch(otherVersion));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UpdateCheckKeepsTheUpgradeURLOfAnotherReleaseAndAsksOnceADay(bool otherVersion)
        {
            // The SplashKey value keeps the modal notice from opening and blocking these launches.
            MarkNoticeShown();
            WriteImage(bundleID, "R1", server.Url);
            server.ReleaseID = "R1";
            // The server's release matches the image's, so one request is made and UpgradeURL is
            // stored as empty.
            Assert.Equal(0, Launch(otherVersion));
            Assert.Equal(new object[] { 1, "" }, new object[] { server.Requests, StoredUpgradeURL() });
            // A second launch with the same release makes no new request, so the count stays at 1.
            Assert.Equal(0, Launch(otherVersion));
            Assert.Equal(1, server.Requests);

            // A changed release ID in the image brings a new request even on the same day. Because
            // the server reports a different release, R3, its upgrade URL is stored.
            WriteImage(bundleID, "R2", server.Url);
            server.ReleaseID = "R3";
            Assert.Equal(0, Launch(otherVersion));
            Assert.Equal(new object[] { 2, server.UpgradeURL }, new object[] { server.Requests, StoredUpgradeURL() });

            // Once the image reaches R3 the releases match again, and the stored URL goes back to
            // empty.
            WriteImage(bundleID, "R3", server.Url);
            Assert.Equal(0, Launch(otherVersion));
            Assert.Equal(new object[] { 3, "" }, new object[] { server.Requests, StoredUpgradeURL() });

            // With the server closed, and then with an update URL that is not a URL, the update
            // check cannot succeed, yet LaunchSplash still returns 0.
            server.Dispose();
            WriteImage(bundleID, "R4", server.Url);
            Assert.Equal(0, Launch(otherVersion));
            WriteImage(bundleID, "R5", "not a URL");
            Assert.Equal(0, Launch(otherVersion));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NoticeShowsOnTheFirstRunOfABundleOnly(bool otherVersion)
        {
            string path = WriteImage(bundleID, "R1", server.Url);
            int[] results = new int[2];

            // Both launches run inside CloseNotices, which collects one text per notice; the
            // single expected text means the second launch of the bundle shows none.
            string[] texts = Splash.CloseNotices(() =>
            {
                results[0] = Launch(otherVersion);
                results[1] = Launch(otherVersion);
            });

            Assert.Equal(new[] { 0, 0 }, results);
            Assert.Equal(new[] { ToolsManagement.SplashLibrary.GetNoticeText(path) }, texts);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SplashShowsInGUIModeWithTheCustomTextAndNewVersionThenClosesItself(bool otherVersion)
        {
            MarkNoticeShown();
            WriteImage(bundleID, "R1", server.Url);
            server.ReleaseID = "R2";

            // A separate AppDomain with the same setup gives SplashForm fresh static fields, and
            // unloading it discards them along with any window.
            AppDomain domain = AppDomain.CreateDomain("splash", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("otherVersion", otherVersion);
                domain.DoCallBack(ShowSplash);

                // The silent, non-GUI and GUI launches must all return 0, but a SplashForm may
                // exist only after the GUI launch.
                Assert.Equal(new[] { 0, 0, 0 }, (int[])domain.GetData("results"));
                Assert.Equal(new[] { 0, 1 }, (int[])domain.GetData("splashForms"));
                Assert.Contains("Custom text", (string[])domain.GetData("texts"));
                Assert.Contains("New Version Available", (string[])domain.GetData("texts"));
                // With extraMs at 1000, the splash must close itself between 5700 and 7500 ms
                // after the GUI launch returns.
                Assert.InRange((double)domain.GetData("openMs"), 5700, 7500);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void GetSplashInfoGivesTheImageFieldsOfTheLastLaunch()
        {
            MarkNoticeShown();
            WriteImage(bundleID, "R1", server.Url);

            Assert.Equal(0, Launch(false));

            ToolsManagement.SplashLibrary.sSplashInfo info = ToolsManagement.SplashLibrary.GetSplashInfo();
            Assert.Equal(new[] { "Ann", "App", "2.1", "127.0.0.1" }, new[] { info.m_username, info.m_productName, info.m_productVersion, info.m_ipAddress });
        }

        /// <summary>
        /// Runs in the splash test's own AppDomain: a silent and a non-GUI launch, then a GUI
        /// launch, whose splash it reads and waits for.
        /// </summary>
        private static void ShowSplash()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            bool otherVersion = (bool)domain.GetData("otherVersion");
            int[] results = new int[3];
            int[] splashForms = new int[2];

            results[0] = Launch(otherVersion, bGUI: true, bSilentSplash: true);
            results[1] = Launch(otherVersion, bGUI: false, bSilentSplash: false);
            // Counted after the silent and non-GUI launches, which must have opened no SplashForm.
            splashForms[0] = Application.OpenForms.OfType<SplashForm>().Count();
            results[2] = Launch(otherVersion, bGUI: true, bSilentSplash: false, extraMs: 1000, customText: "Custom text");
            DateTime opened = DateTime.Now;
            SplashForm splash = Application.OpenForms.OfType<SplashForm>().First();
            splashForms[1] = Application.OpenForms.OfType<SplashForm>().Count();
            // The controls belong to the splash's own thread, so their texts are read through
            // Invoke. Only visible controls are kept, so the texts show which labels were turned
            // on.
            string[] texts = (string[])splash.Invoke(new Func<string[]>(() => splash.Controls.Cast<Control>().Where(control => control.Visible).Select(control => control.Text).ToArray()));
            // Polls until the splash closes by itself; the time from the GUI launch's return to
            // here becomes openMs.
            while (Application.OpenForms.OfType<SplashForm>().Any())
            {
                Thread.Sleep(50);
            }

            // The results are handed back through AppDomain data, where the test method reads them
            // with GetData.
            domain.SetData("results", results);
            domain.SetData("splashForms", splashForms);
            domain.SetData("texts", texts);
            domain.SetData("openMs", (DateTime.Now - opened).TotalMilliseconds);
        }

        /// <summary>
        /// Calls LaunchSplash on launch.png and returns its result, after checking that the bool it
        /// returns agrees.
        /// </summary>
        private static unsafe int Launch(bool otherVersion, string applicationName = "App", bool bGUI = false, bool bSilentSplash = true, int extraMs = 0, string customText = "")
        {
            int result = -1;
            bool ok;
            fixed (char* applicationNamePtr = applicationName, splashFilenamePtr = "launch.png", customTextPtr = customText)
            {
                ok = otherVersion
                    ? SplashLibraryClass.LaunchSplash(ref result, applicationNamePtr, splashFilenamePtr, bGUI, customTextPtr, bSilentSplash, extraMs)
                    : ToolsManagement.SplashLibrary.LaunchSplash(ref result, applicationNamePtr, splashFilenamePtr, bGUI, customTextPtr, bSilentSplash, extraMs);
            }
            // A result of 0 must come with true, and any other code with false.
            Assert.Equal(result == 0, ok);
            return result;
        }

        private static string WriteImage(string bundleID, string releaseID, string updateCheckURL)
        {
            return Splash.WriteImage("launch.png", "Ann", "App", "2.1", "127.0.0.1", "2019", "2024", bundleID, updateCheckURL, releaseID);
        }

        private void MarkNoticeShown()
        {
            // The launch tests that call this expect no notice for the bundle.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                key.SetValue("SplashKey", "1");
            }
        }

        private string StoredUpgradeURL()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
            {
                // key is null, and this line throws, if no launch has yet created the bundle's
                // key.
                return (string)key.GetValue("UpgradeURL");
            }
        }
    }
}
