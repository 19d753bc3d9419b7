/*
 * Shows a borderless, top-most notice window with a caller-supplied text over a background image,
 * closed by its OK button. The static IsFirstRun keeps a per-user registry marker for each bundle
 * ID, so only the first call per bundle reports true.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.Win32;

namespace SplashLibrary
{
    public class NoticeForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private Button NoticeButton;
        private Label LabelNoticeText;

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
            this.NoticeButton = new System.Windows.Forms.Button();
            this.LabelNoticeText = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // NoticeButton
            // 
            this.NoticeButton.Location = new System.Drawing.Point(588, 488);
            this.NoticeButton.Name = "NoticeButton";
            this.NoticeButton.Size = new System.Drawing.Size(75, 35);
            this.NoticeButton.TabIndex = 1;
            this.NoticeButton.Text = "OK";
            this.NoticeButton.UseVisualStyleBackColor = true;
            this.NoticeButton.Click += new System.EventHandler(this.noticeButton_Click);
            // 
            // LabelNoticeText
            // 
            this.LabelNoticeText.BackColor = System.Drawing.Color.Transparent;
            this.LabelNoticeText.Font = new System.Drawing.Font("MS Reference Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LabelNoticeText.Location = new System.Drawing.Point(18, 415);
            this.LabelNoticeText.Name = "LabelNoticeText";
            this.LabelNoticeText.Size = new System.Drawing.Size(572, 70);
            this.LabelNoticeText.TabIndex = 2;
            this.LabelNoticeText.Text = "<copyright text>";
            // 
            // NoticeForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = global::SplashLibrary.Properties.Resources.Notice;
            this.ClientSize = new System.Drawing.Size(674, 536);
            this.Controls.Add(this.LabelNoticeText);
            this.Controls.Add(this.NoticeButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "NoticeForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Notice";
            this.TopMost = true;
            this.ResumeLayout(false);

        }

        public NoticeForm( string noticeText )
        {
            // Must run first: the label only exists after InitializeComponent, and its placeholder
            // text is then replaced.
            InitializeComponent();

            try
            {
                //Display the copyright notice in the text block
                LabelNoticeText.Text = noticeText;
            }
            catch
            {
                // Any failure here ends the whole process with exit code 1.
                Environment.Exit(1);
            }


        }
        private void noticeButton_Click(object sender, System.EventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Returns true only when no non-empty SplashKey exists under the bundle's key. It writes
        /// "1" before returning, so a second call with the same bundleID returns false.
        /// </summary>
        public static bool IsFirstRun(string bundleID)
        {
            bool retValue = false;

            string subKey = "Software\\Talvavan\\Splash\\" + bundleID;
            RegistryKey key;

            key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey);
            if (key != null)
            {
                //Retrieve the marker value that records the notice was already shown
                string splashKey = (string)key.GetValue("SplashKey", "");
                // A missing value reads as the empty default, so it counts as never shown.
                if (splashKey != "")
                {
                    key.Close();
                    return(retValue);
                }
                key.Close();
            }

            //If we get here, then we need to show the copyright splash screen as the keyname does not exist
            key = Registry.CurrentUser.CreateSubKey(subKey);
            key.SetValue("SplashKey", "1");
            key.Close();

            retValue = true;
            return (retValue);
        }
 
    }
}
