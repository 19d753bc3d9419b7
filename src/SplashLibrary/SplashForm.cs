/*
 * Shows a timed splash window on its own STA thread while the calling thread carries on.
 * StartSplashForm stores its arguments in static fields, starts the thread and blocks until the
 * form's window handle exists. The thread then builds the form, which reads those statics, and
 * runs a message loop until the form closes. The form closes on a timer, or after the notice
 * dialog is dismissed. An optional link opens an update URL.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.IO;

using SplashLibrary.Properties;

namespace SplashLibrary
{
    public class SplashForm : System.Windows.Forms.Form
    {
        private const int SPLASH_MS = 5000;// Define the minimum milliseconds to wait until the splash screen can be closed
        private const int THREAD_MS = 50;  // Define the milliseconds to wait between checking the splash screen is available/closed
        private  System.ComponentModel.IContainer components;
        private  System.Windows.Forms.Timer SplashTimer;
        private  Label LabelCustomText;
        private  Button NoticeButton;
        private LinkLabel LinkLabelCreatePoint;
        private LinkLabel LinkLabelNotice;

        /// <summary>
        /// Written by the splash thread and polled by the caller thread. While it is non-null, new
        /// start requests are ignored.
        /// </summary>
        private static SplashForm mSplashForm = null;      // Hold a reference to the splash screen
        private static Thread mSplashThread = null;        // Hold a reference to the thread this process runs in

        private DateTime mLaunchDate;        //Date when the splash screen was instantiated
        private static string mSplashPath;   //Path of the splash image
        private static string mNoticeText;   //Text for the Notice button
        private static string mCustomText;   //Custom alert text
        /// <summary>
        /// Set to SPLASH_MS plus extraMs. For example, extraMs 2000 gives 7000 ms.
        /// </summary>
        private static int mSplashMs;        //milliseconds to keep the splash up
        private static string mCreatePointUrl; // URL to open with the link for "New Version Available". If set to "", then the link is not shown.

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.SplashTimer = new System.Windows.Forms.Timer(this.components);
            this.LabelCustomText = new System.Windows.Forms.Label();
            this.NoticeButton = new System.Windows.Forms.Button();
            this.LinkLabelCreatePoint = new System.Windows.Forms.LinkLabel();
            this.LinkLabelNotice = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // SplashTimer
            // 
            this.SplashTimer.Tick += new System.EventHandler(this.SplashTimer_Tick);
            // 
            // LabelCustomText
            // 
            this.LabelCustomText.BackColor = System.Drawing.Color.Transparent;
            this.LabelCustomText.ForeColor = System.Drawing.Color.White;
            this.LabelCustomText.Location = new System.Drawing.Point(83, 438);
            this.LabelCustomText.Name = "LabelCustomText";
            this.LabelCustomText.Size = new System.Drawing.Size(429, 21);
            this.LabelCustomText.TabIndex = 2;
            this.LabelCustomText.Text = "<custom text>";
            // 
            // NoticeButton
            // 
            this.NoticeButton.Location = new System.Drawing.Point(401, 480);
            this.NoticeButton.Name = "NoticeButton";
            this.NoticeButton.Size = new System.Drawing.Size(75, 23);
            this.NoticeButton.TabIndex = 7;
            this.NoticeButton.Text = "Notice";
            this.NoticeButton.UseVisualStyleBackColor = true;
            this.NoticeButton.Visible = false;
            this.NoticeButton.Click += new System.EventHandler(this.NoticeButton_Click);
            // 
            // LinkLabelCreatePoint
            // 
            this.LinkLabelCreatePoint.AutoSize = true;
            this.LinkLabelCreatePoint.BackColor = System.Drawing.Color.Transparent;
            this.LinkLabelCreatePoint.Location = new System.Drawing.Point(39, 510);
            this.LinkLabelCreatePoint.Name = "LinkLabelCreatePoint";
            this.LinkLabelCreatePoint.Size = new System.Drawing.Size(108, 13);
            this.LinkLabelCreatePoint.TabIndex = 8;
            this.LinkLabelCreatePoint.TabStop = true;
            this.LinkLabelCreatePoint.Text = "LinkLabelCreatePoint";
            this.LinkLabelCreatePoint.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkLabelCreatePoint_LinkClicked);
            // 
            // LinkLabelNotice
            // 
            this.LinkLabelNotice.AutoSize = true;
            this.LinkLabelNotice.BackColor = System.Drawing.Color.Transparent;
            this.LinkLabelNotice.Location = new System.Drawing.Point(486, 510);
            this.LinkLabelNotice.Name = "LinkLabelNotice";
            this.LinkLabelNotice.Size = new System.Drawing.Size(38, 13);
            this.LinkLabelNotice.TabIndex = 9;
            this.LinkLabelNotice.TabStop = true;
            this.LinkLabelNotice.Text = "Notice";
            this.LinkLabelNotice.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkLabelNotice_LinkClicked);
            // 
            // SplashForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImage = global::SplashLibrary.Properties.Resources.Notice;
            this.ClientSize = new System.Drawing.Size(586, 588);
            this.Controls.Add(this.LinkLabelNotice);
            this.Controls.Add(this.LinkLabelCreatePoint);
            this.Controls.Add(this.NoticeButton);
            this.Controls.Add(this.LabelCustomText);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SplashForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SplashForm";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// Reads the static fields, so StartSplashForm must set them before the splash thread
        /// creates this form.
        /// </summary>
        public SplashForm()
        {
            this.InitializeComponent();

            mLaunchDate = DateTime.Now;

            LabelCustomText.Text = mCustomText;

            // A null or empty URL hides the link entirely rather than leaving the designer text.
            if (!string.IsNullOrEmpty(mCreatePointUrl))
            {
                LinkLabelCreatePoint.Text = "New Version Available";
                LinkLabelCreatePoint.Links.Add(0, LinkLabelCreatePoint.Text.Length, mCreatePointUrl );
            }
            else
            {
                LinkLabelCreatePoint.Visible = false;
            }

            //Apply the custom image to the form, which will define its entire look
            try
            {
                // With no path, the embedded resource image stays. A load failure ends the
                // process.
                if (mSplashPath != null)
                {
                    BackgroundImage = Image.FromFile(mSplashPath);
                }
            }
            catch
            {
                Environment.Exit(1);
            }

            //Create a rectangular region for the form
            Rectangle baseRect = new Rectangle( 31,31,502,502 );
            System.Drawing.Drawing2D.GraphicsPath regionPath = new System.Drawing.Drawing2D.GraphicsPath();
            regionPath.AddRectangle(baseRect);

            this.Region = new Region(regionPath);

            SplashTimer.Start();
        }
        /// <summary>
        /// No Interval is set, so the WinForms default of 100 ms applies. Closing the form ends
        /// Application.Run on the splash thread.
        /// </summary>
        private void SplashTimer_Tick(object sender, EventArgs e)
        {
            if ((DateTime.Now - mLaunchDate).TotalMilliseconds > mSplashMs)
            {
                SplashTimer.Stop();
                this.Close();
            }
        }

        /// <summary>
        /// An instance method, but all its state is static, so any instance can start the single
        /// shared splash.
        /// </summary>
        public void StartSplashForm( string splashPath, string noticeText, string customText, int extraMs, string createPointUrl )
        {
            //Make sure splash screen is not already running
            if (mSplashForm != null) { return; }

            mSplashPath = splashPath;
            mNoticeText = noticeText;
            mCustomText = customText;
            mSplashMs = SPLASH_MS + extraMs;
            mCreatePointUrl = createPointUrl;

            //Spawn the splash screen in its own thread
            mSplashThread = new Thread(new ThreadStart(StartSplashForm));
            mSplashThread.IsBackground = true;
            // WinForms needs an STA thread. IsBackground stops the splash from keeping the process
            // alive after the main threads exit.
            mSplashThread.SetApartmentState(ApartmentState.STA);
            mSplashThread.Start();

            //Wait for the splash screen to be created, then return to the main application
            while (mSplashForm == null || !mSplashForm.IsHandleCreated)
            {
                Thread.Sleep(THREAD_MS);
            }
        }
        private static void StartSplashForm()
        {
            mSplashForm = new SplashForm();
            // Blocks the splash thread until the form closes.
            System.Windows.Forms.Application.Run(mSplashForm);
            // The closed form is let go, so a later call can show the splash again.
            mSplashForm = null;
        }

        private bool ShowNotice()
        {
            bool statusOk = true;

            NoticeForm CopyrightNotice = new NoticeForm( mNoticeText );
            CopyrightNotice.ShowDialog();
            CopyrightNotice.Dispose();

            return( statusOk );
        }

        private void NoticeButton_Click(object sender, EventArgs e)
        {
            // Pausing the timer keeps it from closing the splash under the modal dialog. The
            // splash still closes once the dialog is dismissed.
            SplashTimer.Stop();
            ShowNotice();
            SplashTimer.Start();
            Close();
        }

        private void LinkLabelCreatePoint_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Uri upgradeUri;
            // Only absolute http or https addresses are opened. Anything else is ignored without
            // notice.
            if (e.Link.LinkData != null
                && Uri.TryCreate(e.Link.LinkData.ToString(), UriKind.Absolute, out upgradeUri)
                && (upgradeUri.Scheme == Uri.UriSchemeHttp || upgradeUri.Scheme == Uri.UriSchemeHttps))
            {
                System.Diagnostics.Process.Start(upgradeUri.AbsoluteUri);
            }
        }

        private void LinkLabelNotice_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SplashTimer.Stop();
            ShowNotice();
            SplashTimer.Start();
            Close();
        }
    }
}
