namespace ToolsManagement
{
    /*! @{ */

    /// <summary>
    /// The reason LaunchSplash gives in its result: 0 success, else the first check that failed.
    /// </summary>
    public enum SplashReturnTypes
    {
        NoErrors = 0,
        Failed_markdataValidation = 1,
        Failed_bundleIDIsMissing = 2,
        Failed_releaseIDIsMissing = 3,
        Failed_updateCheckURLIsMissing = 4,
    }

    /*! @} */ // end of group CSharpLibrary
}
