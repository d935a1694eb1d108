/*
 * Builds a modal, always-on-top dialog from XML texts and returns how it was dismissed. Each way
 * of closing it sets UserAnswer before calling Close, so the value read after ShowDialog returns
 * tells which way was taken.
 */
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace Module
{
    public static class FctShowMessageUI
    {
        /// <summary>
        /// Show a message window built from the XML (language of the UI culture, else "default").
        /// </summary>
        /// <returns>1, 2 or 3 : button clicked, 0 : window closed, 4 : TimeOut.</returns>
        internal static int ShowMessageUI(string XMLMessageUI, string LogoPath)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(XMLMessageUI);

            // Uses the two-letter culture code, for example 'fr', and falls back to the 'default'
            // node when no Language element has that id.
            XmlNode language = xml.SelectSingleNode("/root/Languages/Language[@id='" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + "']")
                ?? xml.SelectSingleNode("/root/Languages/Language[@id='default']");
            int timeOut = int.Parse(xml.SelectSingleNode("/root/TimeOut").InnerText);
            // Stays 0 when the window is closed without a button and before the timer fires.
            int UserAnswer = 0;

            using (Form form = new Form())
            using (Timer timer = new Timer())
            {
                form.Text = language["WindowsTitle"].InnerText;
                form.ClientSize = new Size(560, 340);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.TopMost = true;

                if (File.Exists(LogoPath))
                {
                    form.Controls.Add(new PictureBox { Image = Image.FromFile(LogoPath), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(20, 20, 64, 64) });
                }
                form.Controls.Add(new Label { Text = language["Title"].InnerText, Font = new Font(form.Font.FontFamily, 14, FontStyle.Bold), Bounds = new Rectangle(100, 20, 440, 30) });
                form.Controls.Add(new Label { Text = language["SubTitle"].InnerText, Bounds = new Rectangle(100, 55, 440, 30) });
                form.Controls.Add(new Label { Text = language["Message"].InnerText, Bounds = new Rectangle(20, 100, 520, 180) });

                // Buttons are placed right to left from x = 400 in 150-pixel steps, and an empty
                // text takes no slot: with only Button1 and Button3 filled, Button3 sits at 400
                // and Button1 at 250.
                for (int i = 3, x = 400; i >= 1; i--)
                {
                    string text = language["Button" + i].InnerText;
                    if (!string.IsNullOrEmpty(text))
                    {
                        // Copies the loop variable, because the lambda would otherwise see the
                        // shared i, which is 0 once the loop ends.
                        int answer = i;
                        Button button = new Button { Text = text, Bounds = new Rectangle(x, 290, 140, 30) };
                        button.Click += (sender, e) => { UserAnswer = answer; form.Close(); };
                        form.Controls.Add(button);
                        x -= 150;
                    }
                }

                // TimeOut is in seconds, so 60 gives 60000 ms. This Windows Forms timer ticks on
                // the UI thread while ShowDialog pumps messages.
                timer.Interval = timeOut * 1000;
                timer.Tick += (sender, e) => { UserAnswer = 4; form.Close(); };
                timer.Start();

                form.ShowDialog();
            }

            return UserAnswer;
        }
    }
}
