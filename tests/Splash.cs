namespace SplashLibrary.Tests
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// Helpers shared by the tests: splash images in the stand-in's markdata format and the
    /// closing of a modal notice.
    /// </summary>
    internal static class Splash
    {
        /// <summary>
        /// Writes a PNG beside SplashLibrary.dll followed by the given markdata fields, in
        /// ImageDataType order, and returns its full path.
        /// </summary>
        public static string WriteImage(string fileName, params string[] fields)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(SplashLibraryClass).Assembly.Location), fileName);
            using (Bitmap bitmap = new Bitmap(8, 8))
            {
                bitmap.Save(path, ImageFormat.Png);
            }
            File.AppendAllText(path, string.Concat(fields.Select(field => field + "\n")));
            return path;
        }

        /// <summary>
        /// Runs show, closes each NoticeForm that opens meanwhile on this thread with its OK
        /// button and returns the texts they showed.
        /// </summary>
        public static string[] CloseNotices(Action show)
        {
            var texts = new System.Collections.Generic.List<string>();
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    NoticeForm notice = Application.OpenForms.OfType<NoticeForm>().FirstOrDefault();
                    if (notice != null)
                    {
                        texts.Add(notice.Controls["LabelNoticeText"].Text);
                        ((Button)notice.Controls["NoticeButton"]).PerformClick();
                    }
                };
                timer.Start();
                show();
            }
            return texts.ToArray();
        }
    }
}
