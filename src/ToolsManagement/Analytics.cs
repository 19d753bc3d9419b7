namespace ToolsManagement
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;

    /*! @{ */

    /// <summary>
    /// The analytics behind our COM interface. A session's records go to analytics.log in the
    /// folder passed to initAnalytics, a line each: the UTC time, the record's kind (session,
    /// function, finished) and its fields, tab-separated. Nothing is written when disabled.
    /// </summary>
    [ComVisible(true), Guid("c835cd35-5f39-49cb-a6e0-558a2f563d49"), ClassInterface(ClassInterfaceType.None)]
    public class Analytics : IInterface
    {
        //! Folder that holds analytics.log.
        private string m_folderPath;

        //! Whether setupAnalytics enabled the records.
        private bool m_analyticsEnabled;

        public void initAnalytics(string folderPath)
        {
            m_folderPath = folderPath;
        }

        public void setupAnalytics(bool analyticsEnabled, string productName, string productVersion, string commandLineOptions = "", string username = "", string extra = "")
        {
            m_analyticsEnabled = analyticsEnabled;
            WriteRecord("session", productName, productVersion, commandLineOptions, username, extra);
        }

        public void writeAnalyticsWithFunction(string function, string category = "", string data1 = "", string data2 = "", string data3 = "")
        {
            WriteRecord("function", function, category, data1, data2, data3);
        }

        public void analyticsFinished()
        {
            WriteRecord("finished");
        }

        /*!
        * 
        * @brief Append one record to analytics.log when analytics is enabled.
        * 
        * @param kind       session, function or finished
        * @param fields     the record's fields after its kind
        */
        private void WriteRecord(string kind, params string[] fields)
        {
            if (!m_analyticsEnabled)
            {
                return;
            }

            string[] record = new[] { DateTime.UtcNow.ToString("o"), kind }.Concat(fields).ToArray();
            File.AppendAllText(Path.Combine(m_folderPath, "analytics.log"), string.Join("\t", record) + "\n");
        }
    }

    /*! @} */ // end of group CSharpLibrary
}
