namespace ToolsManagement
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using global::SplashLibrary;

    /*! 
        @brief The splash screen library is a simple C#/.NET library we generate to display presplash and splash screens, validate the splash image files includes in tools, and provide a runtime copyright string for a tool.
    */
    /*! @{ */

    /// <summary>
    /// The Splash Screen Library which validates the developer/sdk packaged with the installer, provides a copyright for it, and opens all splash screens and presplash screens.
    /// </summary>
    public class SplashLibrary
    {
        /// <summary>
        /// Common splash information for forms.
        /// </summary>
        public struct sSplashInfo
        {
            public string m_username;
            public string m_productName;
            public string m_productVersion;
            public string m_ipAddress;
        }

        /*! 
         * @note Always do validation before using the data. Use SplashLibrary.cs
         * 
         * @brief Parser IDs for fetching data from an image.
         */
        /// <summary>
        /// Enumeration for the markdata id associated with a string.
        /// </summary>
        public enum ImageDataType
        {
            Username = 0,
            Application = 1,
            Version = 2,
            IPAddress = 3,
            CopyrightStart = 4,
            CopyrightEnd = 5,
            BundleID = 6,
            UpdateCheckURL = 7,
            ReleaseID = 8,
        }

        //! Shared common splash information for subsequent forms.
        private static sSplashInfo m_splashInfo;

        //! Get markdata
        [System.Runtime.InteropServices.DllImport("SplashResource.dll", EntryPoint = "get_markdata")]
        public static extern System.IntPtr get_markdata(string pfilename, int ndx);

        /// <summary>
        /// This is the entry point function for showing the notice screen.
        /// </summary>
        /// <param name="splashFilenamePtr">The splash screen filename.</param>
        /// <returns>Success or failure.</returns>
        public static unsafe bool ShowNotice(char* splashFilenamePtr)
        {
            // new string(char*) reads up to the first null character, so the caller must pass a
            // null-terminated string.
            string splashFilename = new string(splashFilenamePtr);

            // Flag if this method succeeds.
            bool result = false;

            // The splash file name is taken relative to the folder this library is loaded from,
            // not the caller's working directory.
            string fullFilename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), splashFilename);
            string noticeText = GetNoticeText(fullFilename);
            NoticeForm cNoticeForm = new NoticeForm(noticeText);
            cNoticeForm.ShowDialog();

            // Once the dialog closes this always reports success. Exceptions from building the
            // form are not caught here and reach the caller.
            result = true;
            return result;
        }

        /*!
        * 
        * @brief Return the text for the notice message to be displayed
        * 
        * @param splashPath            splash file to get markdata from (both on disk and installed on computer)
        */
        public static string GetNoticeText(string splashPath)
        {
            // Data we extract from the splash screen stating the copyright range.

            string copyrightStart = GetImageData(splashPath, SplashLibrary.ImageDataType.CopyrightStart);
            // Equal start and end give a single year. For example "2014" and "2014" give "2014",
            // while "2012" and "2014" give "2012-2014". If neither entry can be read, both compare
            // equal and the range is left blank.
            string copyrightEnd = GetImageData(splashPath, SplashLibrary.ImageDataType.CopyrightEnd);
            string copyrightResult = copyrightStart;
            if (copyrightStart != copyrightEnd)
            {
                copyrightResult = string.Format("{0}-{1}", copyrightStart, copyrightEnd);
            }
            string message = string.Format("Copyright © {0} Talvavan Technologies, Inc.\n" + "All rights reserved.\n" + "Talvavan Technologies Confidential and Proprietary", copyrightResult);

            return message;
        }

        /// <summary>
        /// This is the entry point function for showing the copyright for the caller which includes data in its image.
        /// </summary>
        /// <param name="result">Pointer allows us to return a string to the caller before this method has the string. The string to return to the caller with their version and copyright data.</param>
        /// <param name="resultLen">The length of the "result" argument in characters.</param>
        /// <param name="applicationNamePtr">Check what we fetch from the splash png to see if they match this string.</param>
        /// <param name="splashFilenamePtr">The splash screen filename.</param>
        /// <returns>Success or failure.</returns>
        public static unsafe bool ShowCopyright(char* result, int resultLen, char* applicationNamePtr, char* splashFilenamePtr)
        {
            // Allow comparisons by converting to managed C# code.
            string splashFilename = new string(splashFilenamePtr);
            string applicationName = new string(applicationNamePtr);

            // Flag if this method succeeds.
            bool bResult = false;

            string fullFilename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), splashFilename);

            // Validate the name matches before processing data.
            if (!ValidateImage(applicationName, fullFilename))
            {
                // On a name mismatch nothing is written to the caller's buffer, so its contents
                // are undefined to the caller.
                return bResult;
            }

            // Fetch the available data from inside the PNG to this utility.
            string username = GetImageData(fullFilename, SplashLibrary.ImageDataType.Username);
            string application = GetImageData(fullFilename, SplashLibrary.ImageDataType.Application);
            string version = GetImageData(fullFilename, SplashLibrary.ImageDataType.Version);
            string ipAddress = GetImageData(fullFilename, SplashLibrary.ImageDataType.IPAddress);

            // Data we extract from the splash screen stating the copyright range.
            string copyrightStart = GetImageData(fullFilename, SplashLibrary.ImageDataType.CopyrightStart);
            string copyrightEnd = GetImageData(fullFilename, SplashLibrary.ImageDataType.CopyrightEnd);

            // Computation of the copyright string supporting: <9/9/2014> or <2012-2013>
            string copyrightResult = copyrightStart;
            if (copyrightStart != copyrightEnd)
            {
                copyrightResult = string.Format("{0}-{1}", copyrightStart, copyrightEnd);
            }

            string copyrightMessage = string.Format("{0} [{1}]. Licensed to: {2} [{3}]\n" 
                + "Copyright (c) {4} Talvavan Technologies, Inc. All rights reserved.\n\n",
                application, version, username, ipAddress, copyrightResult);

            // Return the length of our string in characters.
            int count = resultLen;
            // At most resultLen characters are copied. For example, a 120 character message into
            // an 80 character buffer is cut to its first 80 characters. No terminating null is
            // added, so the caller must terminate or size the buffer itself.
            if (copyrightMessage.Length < resultLen)
            {
                count = copyrightMessage.Length;
            }

            // Copy our managed C# string into the unmanaged char buffer (which would contain the C-style format specifiers if we wanted) for returning to the caller.
            System.Runtime.InteropServices.Marshal.Copy(copyrightMessage.ToCharArray(), 0, (IntPtr)result, count);
            bResult = true;
            return bResult;
        }

        /// <summary>
        /// Validates the splash image, checks for the latest release and shows the first run notice and the splash screen.
        /// </summary>
        /// <param name="result">Success or failure.</param>
        /// <param name="applicationNamePtr">Validate the application name inside of the splash files markdata matches.</param>
        /// <param name="splashFilenamePtr">The tools splash file, relative to this library's folder.</param>
        /// <param name="bGUI">Pass in your tools GUI mode (or you can pass in false to disable the splash screen);.</param>
        /// <param name="customTextPtr">Custom text to show on the splash screen.</param>
        /// <param name="bSilentSplash">Force the splash screen to not show.</param>
        /// <param name="extraMs">Increase the amount of time this splash screen appears for. It disappears on its own -- no need for the main thread to have this.</param>
        /// <returns>Success or failure.</returns>
        public static unsafe bool LaunchSplash(ref int result, char* applicationNamePtr, char* splashFilenamePtr, bool bGUI, char* customTextPtr, bool bSilentSplash = false, int extraMs = 0)
        {
            // Allow comparisons by converting to managed C# code.
            string splashFilename = new string(splashFilenamePtr);
            string applicationName = new string(applicationNamePtr);
            string customText = new string(customTextPtr);

            // Flag if this method succeeds.
            bool bResult = false;

            string fullFilename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), splashFilename);

            // Validate the name matches before processing data.
            if (!ValidateImage(applicationName, fullFilename))
            {
                // result carries the reason for failure, and the bool return only says whether it
                // failed.
                result = (int)SplashReturnTypes.Failed_markdataValidation;
                return bResult;
            }

            // Fetch the available data from inside the PNG to this utility.
            m_splashInfo.m_username = GetImageData(fullFilename, SplashLibrary.ImageDataType.Username);
            m_splashInfo.m_productName = GetImageData(fullFilename, SplashLibrary.ImageDataType.Application);
            m_splashInfo.m_productVersion = GetImageData(fullFilename, SplashLibrary.ImageDataType.Version);
            m_splashInfo.m_ipAddress = GetImageData(fullFilename, SplashLibrary.ImageDataType.IPAddress);

            // The bundle ID names the registry key, so it must be present before any registry
            // access.
            string bundleID = GetImageData(fullFilename, SplashLibrary.ImageDataType.BundleID);
            if (string.IsNullOrEmpty(bundleID))
            {
                result = (int)SplashReturnTypes.Failed_bundleIDIsMissing;
                return bResult;
            }
            string releaseID = GetImageData(fullFilename, SplashLibrary.ImageDataType.ReleaseID);
            // Both null and empty count as missing, because GetImageData can return either.
            if (string.IsNullOrEmpty(releaseID))
            {
                result = (int)SplashReturnTypes.Failed_releaseIDIsMissing;
                return bResult;
            }
            string registryPath = "Software\\Talvavan\\Splash\\" + bundleID;

            string lastReleaseCheckURL = GetImageData(fullFilename, SplashLibrary.ImageDataType.UpdateCheckURL);
            if (string.IsNullOrEmpty(lastReleaseCheckURL))
            {
                result = (int)SplashReturnTypes.Failed_updateCheckURLIsMissing;
                return bResult;
            }


            // Registry check: process reading and writing the releaseID, the upgradeURL, and the LastCheckDate

            DateTime dtOld = DateTime.UtcNow;
            // The default last-check date is set a month back, so a check is due at once when
            // nothing is stored. The invariant culture lets the string round-trip through
            // Convert.ToDateTime below.
            dtOld = dtOld.AddMonths(-1);
            string dateStrOld = dtOld.ToString(System.Globalization.CultureInfo.InvariantCulture);

            string registryReleaseID = "";
            string registryUpgradeURL = "";
            string registryLastDate = dateStrOld;

            // Read in our details from the registry to see if we have completed an update fetch in the last day

            Microsoft.Win32.RegistryKey myRegKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryPath);
            if (myRegKey != null)
            {
                registryReleaseID = (string)myRegKey.GetValue("LastReleaseID", "");
                registryUpgradeURL = (string)myRegKey.GetValue("UpgradeURL", "");
                // The stored values are written as strings, so the casts hold for keys this method
                // created.
                registryLastDate = (string)myRegKey.GetValue("LastCheckDate", dateStrOld);
                myRegKey.Close();
            }

            // Clear the lastreleaseID, upgradeURL, and last date if the current releaseID and registry value are not the same. This saves having a local variable.
            if (releaseID != registryReleaseID)
            {
                registryUpgradeURL = "";
                registryLastDate = dateStrOld;

                // CreateSubKey opens the key if it exists and creates it otherwise.
                myRegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryPath);
                myRegKey.SetValue("LastReleaseID", releaseID);
                myRegKey.SetValue("UpgradeURL", registryUpgradeURL);
                myRegKey.SetValue("LastCheckDate", dateStrOld);
                myRegKey.Close();
            }

            string upgradeURL = registryUpgradeURL;

            // Parse the last check date and fetch the latest release details when a check is due
            try
            {
                // If stored text fails to parse, control jumps to the outer catch and no online
                // check happens on this run.
                DateTime dtLastCheck = Convert.ToDateTime(registryLastDate, System.Globalization.CultureInfo.InvariantCulture);

                // Check if we have completed a recent release check
                if ((registryUpgradeURL == "") && (dtLastCheck < DateTime.UtcNow.AddDays(-1)))
                {
                    // save out our last time check
                    myRegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryPath);
                    // The time is saved before the request, so a failed or slow request is not
                    // retried until a day has passed.
                    myRegKey.SetValue("LastCheckDate", DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    myRegKey.Close();

                    try
                    {
                        System.Net.WebRequest myRequest = System.Net.WebRequest.Create(lastReleaseCheckURL);
                        // The timeout is in milliseconds, so a request gives up after 5 seconds.
                        myRequest.Timeout = 5000;
                        System.Net.WebResponse myResponse = myRequest.GetResponse();
                        Stream ReceiveStream = myResponse.GetResponseStream();
                        StreamReader sr = new StreamReader(ReceiveStream);
                        string lastReleaseInfo = sr.ReadToEnd();
                        myResponse.Close();

                        char[] delimiterChars = { '\"' };
                        // The reply is split on double quotes only. For {"a":"R1","b":"U"} the
                        // pieces are { a : R1 , b : U }, so index 3 is the first value and index 7
                        // the second. More than 7 pieces are needed to read index 7.
                        string[] words = lastReleaseInfo.Split(delimiterChars);

                        string lastReleaseID = "";
                        if (words.Length > 7) // Check the new release and compare with our current release too
                        {
                            // releaseID was already required to be non-empty above, so this
                            // condition always holds here.
                            if (!string.IsNullOrEmpty(releaseID))
                            {
                                lastReleaseID = words[3]; // Get the release ID from the JSON.

                                // Keep the upgrade URL only when the server offers a release other than the one we are installing
                                if (releaseID != lastReleaseID)
                                {
                                    upgradeURL = words[7];
                                    myRegKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryPath);
                                    myRegKey.SetValue("UpgradeURL", upgradeURL);
                                    myRegKey.Close();
                                }
                            }
                        }
                    }
                    catch (System.Net.WebException)
                    {	// this exception just means "not URL found, using cached URL if available
                    }
                }
            }
            catch (System.Exception)
            {
                // if the date conversion failed, then this is a fresh install, so don't check yet.
            }

            // Licensing splash display (if this is the first run)
            bool isFirstRun = NoticeForm.IsFirstRun(bundleID);
            if (isFirstRun)
            {
                // The original pointer is passed on, and ShowNotice rebuilds the full path from
                // it.
                ShowNotice(splashFilenamePtr);
            }

            // If the tool itself is in GUI mode, we should only then show a splash screen.
            if (bGUI && !bSilentSplash)
            {
                // The splash screen runs on its own timer, so the caller does not wait for or
                // close it. upgradeURL may be empty.
                string noticeText = GetNoticeText(fullFilename);
                SplashForm cSplashForm = new SplashForm();
                cSplashForm.StartSplashForm(fullFilename, noticeText, customText, extraMs, upgradeURL);
            }

            // Reached after the notice and splash steps, whether or not the online check
            // succeeded.
            result = (int)SplashReturnTypes.NoErrors;
            bResult = true;
            return bResult;
        }

        /*!
        * 
        * @brief Function to extract data from an image. We return the markdata entry of the given type as a string, or an empty string if it cannot be read.
        * 
        * @param imagePath      path of the image
        * @param dataType       markdata entry to fetch
        */
        public static string GetImageData(string imagePath, SplashLibrary.ImageDataType dataType)
        {
            string result = "";

            try
            {
                System.IntPtr rawStr = get_markdata(imagePath, (int)dataType);
                // PtrToStringAnsi returns null for a zero pointer, so callers must test for both
                // null and empty.
                result = Marshal.PtrToStringAnsi(rawStr);
            }
            catch
            {
                // Any failure, including a missing or unloadable native library, is reported as an
                // empty string rather than thrown.
                return result; // the markdata could not be read.
            }

            return result;
        }

        /*!
        * 
        * @brief Validate our image by checking that the name passed in matches that fetched from the image.
        * 
        * @param applicationName    name the image must hold
        * @param imagePath          path of the image
        */
        public static bool ValidateImage(string applicationName, string imagePath)
        {
            // false: we cannot validate the image is our original splash image with markdata.
            // true: we can validate the image is our original splash image with markdata.
            bool bResult = false;

            // Get the application name from the PNG.
            string applicationNameFromImage = GetImageData(imagePath, SplashLibrary.ImageDataType.Application);
            // The comparison is ordinal and case sensitive, so names must match exactly.
            if (applicationNameFromImage == applicationName)
            {
                bResult = true;
            }

            return bResult;
        }

        /*!
        * 
        * @brief Entry point for retrieving the shared splash information across all forms.
        * 
        */
        public static sSplashInfo GetSplashInfo()
        {
            // The struct is returned by value, so callers get a snapshot. Fields stay null until
            // LaunchSplash has validated an image.
            return m_splashInfo;
        }
    }
    /*! @} */ // end of group CSharpLibrary
}
