namespace Example
{
    using System;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// A caller of SplashLibrary.dll: it passes its strings as null-terminated char pointers, as
    /// managed callers do, shows its copyright, its notice and its splash from splash.png, and records
    /// an analytics session around those calls.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static unsafe int Main(string[] args)
        {
            string applicationName = "SplashExample";
            string splashFilename = "splash.png";
            string customText = (args.Length > 0) ? args[0] : "";
            char[] copyright = new char[512];
            int result = -1;

            ToolsManagement.IInterface analytics = new ToolsManagement.Analytics();
            analytics.initAnalytics(AppDomain.CurrentDomain.BaseDirectory);
            analytics.setupAnalytics(true, applicationName, "1.0.0", string.Join(" ", args), Environment.UserName);

            fixed (char* copyrightPtr = copyright, applicationNamePtr = applicationName, splashFilenamePtr = splashFilename, customTextPtr = customText)
            {
                if (ToolsManagement.SplashLibrary.ShowCopyright(copyrightPtr, copyright.Length, applicationNamePtr, splashFilenamePtr))
                {
                    Console.Write(new string(copyrightPtr));
                }
                analytics.writeAnalyticsWithFunction("ShowCopyright", "splash");

                ToolsManagement.SplashLibrary.LaunchSplash(ref result, applicationNamePtr, splashFilenamePtr, true, customTextPtr);
                Console.WriteLine("LaunchSplash result: {0}", result);
                analytics.writeAnalyticsWithFunction("LaunchSplash", "splash", result.ToString());
            }

            ToolsManagement.SplashLibrary.sSplashInfo info = ToolsManagement.SplashLibrary.GetSplashInfo();
            Console.WriteLine("User: {0}\nProduct: {1}\nVersion: {2}\nIP address: {3}", info.m_username, info.m_productName, info.m_productVersion, info.m_ipAddress);

            // The splash closes itself on its own thread; wait for it before the process ends.
            while (Application.OpenForms.Count > 0)
            {
                Thread.Sleep(100);
            }
            analytics.analyticsFinished();
            Console.WriteLine("Analytics: {0}", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "analytics.log"));
            return result;
        }
    }
}
