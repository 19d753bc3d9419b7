using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Win32;

using System.Windows.Forms;

using SplashLibrary.Properties;
using ToolsManagement;



namespace SplashLibrary
{
    /// <summary>
    /// Entry points that take raw char pointers to null-terminated strings. Each one builds the
    /// image path from this assembly's folder plus the given file name and reads fields from the
    /// image through get_markdata.
    /// </summary>
    public class SplashLibraryClass
    {
        /// <summary>
        /// These values are passed as the index to get_markdata, so each member must keep its
        /// number.
        /// </summary>
        public enum ImageDataType : int
        {
            Username = 0,
            Application = 1,
            Version = 2,
            IPAddress = 3,
            CopyrightStart = 4,
            CopyrightEnd = 5,
            BundleID = 6,
            UpdateCheckURL = 7,
            ReleaseID   = 8,
        }

        [DllImport("SplashResource.dll")]
        public static extern IntPtr get_markdata(string pfilename, int ndx);

        public static unsafe bool ShowNotice(char *splashFilenamePtr)
        {
            string splashFilename = new string(splashFilenamePtr);
            bool statusOk = false;

            string splashPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), splashFilename);
            string noticeText = GetNoticeText(splashPath);

           
            NoticeForm copyrightNotice = new NoticeForm( noticeText );
            copyrightNotice.ShowDialog();

            statusOk = true;
            return (statusOk);
        }

        /// <summary>
        /// A single year is shown when start and end match, e.g. "2019". Otherwise both years are
        /// shown, e.g. "2015-2019". If both fields are empty, the range is empty.
        /// </summary>
        public static string GetNoticeText(string splashPath)
        {
            string copyrightYearStart = GetImageData(splashPath, ImageDataType.CopyrightStart);
            string copyrightYearEnd = GetImageData(splashPath, ImageDataType.CopyrightEnd);

            string copyrightYearRange = copyrightYearStart;

            if (copyrightYearStart != copyrightYearEnd)
            {
                copyrightYearRange = String.Format("{0}-{1}", copyrightYearStart, copyrightYearEnd);
            }

            string noticeText = String.Format("Copyright © {0} Talvavan Technologies, Inc.\nAll rights reserved.\nTalvavan Technologies Confidential and Proprietary", copyrightYearRange);

            return (noticeText);
        }

        /// <summary>
        /// Writes at most resultLen characters into result and adds no terminating null. Returns
        /// false without writing anything if the image belongs to another application.
        /// </summary>
        public static unsafe bool ShowCopyright(char* result, int resultLen, char* applicationNamePtr, char* splashFilenamePtr)
        {
            string applicationName = new string(applicationNamePtr);
            string splashFilename = new string(splashFilenamePtr);

            bool statusOk = false;

            string splashPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), splashFilename);


            bool imageOk = ValidateImage(applicationName, splashPath);
            if( ! imageOk )
            {
                return( statusOk );
            }

            string userName = GetImageData(splashPath, ImageDataType.Username);
            string application = GetImageData(splashPath, ImageDataType.Application);
            string version = GetImageData(splashPath, ImageDataType.Version);
            string ipAddress = GetImageData(splashPath, ImageDataType.IPAddress);
            string copyrightYearStart = GetImageData(splashPath, ImageDataType.CopyrightStart);
            string copyrightYearEnd = GetImageData(splashPath, ImageDataType.CopyrightEnd);

            string copyrightYearRange = copyrightYearStart;

            if (copyrightYearStart != copyrightYearEnd)
            {
                copyrightYearRange = String.Format("{0}-{1}", copyrightYearStart, copyrightYearEnd);
            }

            string resultText = String.Format("{0} [{1}]. Licensed to: {2} [{3}]\nCopyright (c) {4} Talvavan Technologies, Inc. All rights reserved.\n\n",
                                               application, version, userName, ipAddress, copyrightYearRange);
            // The copy length is the smaller of the text length and the buffer size. For example,
            // a 200-character text and a 128-character buffer copy 128 characters.
            int resultTextLen = resultLen;

            if (resultText.Length < resultLen)
            {
                resultTextLen = resultText.Length;
            }

            System.Runtime.InteropServices.Marshal.Copy(resultText.ToCharArray(), 0, (IntPtr)result, resultTextLen);

            statusOk = true;
            return (statusOk);
        }

        public static unsafe bool LaunchSplash( ref int result, char* applicationNamePtr, char* splashFilenamePtr, bool bGUI, char* customTextPtr, bool bSilentSplash = false, int extraMs = 0)
        {
            //result - returns a code of why the splash didn't launch as 0 = success, 1 = app mismatch, 2 = bundle ID, 3 = release ID, 4 = update URL
            //          All of these conditions just mean a failure at splash, and app launch can continue as normal
            string applicationName = new string(applicationNamePtr);
            string splashFilename = new string(splashFilenamePtr);
            string customText = new string(customTextPtr);

            bool statusOk = false;
            string splashPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), splashFilename);


            // Checks run in this order: application, bundle ID, release ID, update URL. So result
            // reports the first one that failed.
            bool imageOk = ValidateImage(applicationName, splashPath);
            if (! imageOk )
            {
                result = (int)SplashReturnTypes.Failed_markdataValidation;
                return( statusOk );
            }

            string imageBundleId = GetImageData(splashPath, ImageDataType.BundleID);
            if (String.IsNullOrEmpty(imageBundleId))
            {
                result = (int)SplashReturnTypes.Failed_bundleIDIsMissing;
                return (statusOk);
            }

            string imageReleaseID = GetImageData(splashPath, ImageDataType.ReleaseID);
            if (String.IsNullOrEmpty(imageReleaseID))
            {
                result = (int)SplashReturnTypes.Failed_releaseIDIsMissing;
                return (statusOk);
            }            

            // All stored state for this image lives under a key named by its bundle ID.
            // NoticeForm.IsFirstRun uses the same key.
            string regPath = @"Software\Talvavan\Splash\" + imageBundleId;

            string imageUpdateCheckURL = GetImageData(splashPath, ImageDataType.UpdateCheckURL);
            if (String.IsNullOrEmpty(imageUpdateCheckURL))
            {
                result = (int)SplashReturnTypes.Failed_updateCheckURLIsMissing;
                return (statusOk);
            }

            DateTime dateTimeUtc = DateTime.UtcNow;
            // The default last-check time is one month back, so a missing or reset date is always
            // more than a day old and triggers a check.
            DateTime dateTimeUtcMinusOneMonth = dateTimeUtc.AddMonths(-1);
            // Dates are stored as strings in the current culture's format and parsed back with
            // Convert.ToDateTime.
            string lastCheckDateLongAgo = dateTimeUtcMinusOneMonth.ToString();

            //Grab the past state from the registry if there is any
            string priorReleaseID = "";
            string upgradeURL = "";
            string lastCheckDate = lastCheckDateLongAgo;
            RegistryKey key;

            key = Registry.CurrentUser.OpenSubKey(regPath);
            if (key != null)
            {
                priorReleaseID = (string)key.GetValue("LastReleaseID", "");   // will return empty string if not found
                upgradeURL = (string)key.GetValue("UpgradeURL", "");          // will return empty string if not found
                lastCheckDate = (string)key.GetValue("LastCheckDate", lastCheckDateLongAgo);  // will return lastCheckDateLongAgo if not found
                key.Close();
            }

            //If the image was freshly copied out, always clear any past URL and clear the check date
            if (imageReleaseID != priorReleaseID)
            {
                // A new release ID drops any stored upgrade URL and forces a server check on this
                // run.
                upgradeURL = "";
                lastCheckDate = lastCheckDateLongAgo;
                key = Registry.CurrentUser.CreateSubKey(regPath);
                key.SetValue("LastReleaseID", imageReleaseID);
                key.SetValue("UpgradeURL", upgradeURL);
                key.SetValue("LastCheckDate", lastCheckDateLongAgo);
                key.Close();
            }

            string newUpgradeURL = upgradeURL; //Start by assuming this is what we will return
            DateTime lastCheckDateTime = Convert.ToDateTime(lastCheckDate);

            if (upgradeURL == "")  //Don't waste time checking if we already have a captured upgrade URL
            {
                //If no new version detected, then check the server a max of once per day
                if (lastCheckDateTime < DateTime.UtcNow.AddDays(-1))
                {
                    //Save off the new attempt timestamp to the registry prior to checking server so that we don't bomb the server with failures
                    key = Registry.CurrentUser.CreateSubKey(regPath);
                    key.SetValue("LastCheckDate", DateTime.UtcNow.ToString());
                    key.Close();

                    // Check the server for an update if there has not been one...this can run long, we don't want the splash to wait on this particularly
                    try
                    {
                        WebRequest versionCheckRequest = WebRequest.Create(imageUpdateCheckURL);
                        versionCheckRequest.Timeout = 5000; //5 seconds

                        WebResponse versionCheckResponse = versionCheckRequest.GetResponse();
                        Stream versionCheckDataStream = versionCheckResponse.GetResponseStream();

                        StreamReader readStream = new StreamReader(versionCheckDataStream);
                        string jsonText = readStream.ReadToEnd();
                        versionCheckResponse.Close();

                        //Now parse the jsonText
                        char[] delimiters = new char[] { '\"' };
                        // The response is split on double quotes. A response shaped like
                        // {"a":"R","b":"U"} gives the pieces {, a, :, R, ",", b, :, U, }. Index 3
                        // holds the first string value and index 7 the second, so more than 7
                        // pieces are required.
                        string[] tokens = jsonText.Split(delimiters);
                        string imageReleaseIDOnServer = "";
                        if ((tokens.Length > 7) && (!String.IsNullOrEmpty(imageReleaseID)))
                        {
                                imageReleaseIDOnServer = tokens[3];

                                //See if the tokens have pulled and are different from the flash
                                if (imageReleaseID != imageReleaseIDOnServer)
                                {
                                    // Once the URL is saved, later runs skip the server and keep
                                    // offering it until the image's release ID changes.
                                    newUpgradeURL = tokens[7];

                                    key = Registry.CurrentUser.CreateSubKey(regPath);
                                    key.SetValue("UpgradeURL", newUpgradeURL);
                                    key.Close();
                                }
                        }
                    }
                    catch (Exception)
                    {
                        //Don't do anything, silent catch, just proceed: a malformed or non-web URL and a timed-out read fail the check too
                    }
                }
            }

            //Now detect that the NoticeForm needs to be called
            bool firstRun = NoticeForm.IsFirstRun(imageBundleId);
            // IsFirstRun also records the notice as shown, so it is true only once per bundle ID
            // for each user.
            if( firstRun )
            {
                // Blocks until the notice is dismissed, before any splash appears.
                ShowNotice(splashFilenamePtr);
            }

            // Skipping the splash still leaves the update check and the first-run notice above in
            // effect.
            if( bGUI && ! bSilentSplash)
            {
                //Get the text need for the form
                string noticeText = GetNoticeText(splashPath);

                //Launch the splash form
                SplashForm splashForm = new SplashForm();
                // This form only acts as a launcher. StartSplashForm builds its own form on a new
                // thread, and an empty newUpgradeURL hides the link.
                splashForm.StartSplashForm( splashPath, noticeText, customText, extraMs, newUpgradeURL );
            }

            statusOk = true;
            result = (int)SplashReturnTypes.NoErrors;  //No error condition, success
            return (statusOk);
        }
        public static string GetImageData(string imagePath, ImageDataType dataType)
        {
            string imageData = "";
            try
            {
                // The returned pointer is read as an ANSI string. Any exception gives an empty
                // string, which callers treat as a missing field.
                IntPtr retIntPtr = get_markdata(imagePath, (int)dataType);
                imageData = Marshal.PtrToStringAnsi(retIntPtr);
            }
            catch
            {
                return (imageData); //Return empty if nothing could be detected
            }

            return (imageData);
        }

        /// <summary>
        /// True only on an exact, case-sensitive match. An unreadable image yields an empty field,
        /// which matches only an empty application name.
        /// </summary>
        public static bool ValidateImage(string applicationName, string imagePath)
        {
            bool imageOk = false;

            string imageApplication = GetImageData(imagePath, ImageDataType.Application);
            if (imageApplication == applicationName)  //Validate that the image belongs to this software
            {
                imageOk = true;
            }
            return (imageOk);
        }
    }
}
