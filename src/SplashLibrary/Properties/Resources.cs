namespace SplashLibrary.Properties
{
    using System.Drawing;

    /// <summary>
    /// The resources embedded in this assembly.
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// Background of the notice and splash forms (Notice.png, a blank placeholder).
        /// </summary>
        internal static Bitmap Notice
        {
            get
            {
                return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("SplashLibrary.Properties.Notice.png"));
            }
        }
    }
}
