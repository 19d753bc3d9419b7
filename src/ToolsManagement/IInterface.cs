namespace ToolsManagement
{
    using System;
    using System.Runtime.InteropServices;

    /*!
        @brief The splash screen library is a simple C#/.NET library we generate to display presplash and splash screens, validate the splash image files includes in tools, and provide a runtime copyright string for a tool.
    */
    /*! @{ */

    /// <summary>
    /// Our COM interface which developers would be interested in. Note that the splash screen dll is loaded by both managed and unmanaged code -- it depends on what an application requires as the best programming language.
    /// </summary>
    [ComVisible(true), Guid("168d9541-b741-45bb-b733-5cdf06e8f355")]
    public interface IInterface
    {
        /// <summary>
        /// The folder passed in is used by the analytics calls that follow, so it must be called
        /// before them.
        /// </summary>
        void initAnalytics(string folderPath);
        /// <summary>
        /// The optional strings default to empty, so COM callers may omit them.
        /// </summary>
        void setupAnalytics(bool analyticsEnabled, string productName, string productVersion, string commandLineOptions = "", string username = "", string extra = "");
        /// <summary>
        /// Each call records one function event with up to three data strings.
        /// </summary>
        void writeAnalyticsWithFunction(string function, string category = "", string data1 = "", string data2 = "", string data3 = "");
        /// <summary>
        /// This ends the analytics session started by the calls above.
        /// </summary>
        void analyticsFinished();
    }

    /*! @} */ // end of group CSharpLibrary
}
