using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Module;
using Xunit;

namespace WAP.Tests
{
    public class CloseAppMessageTests
    {
        [Fact]
        public void ShowCloseAppMessage_ClosesBackgroundProcesses()
        {
            using (Process sleep = Pwsh.StartSleep(Pwsh.TempFolder(), "wapclose1"))
            {
                var run = Pwsh.Run(@"
[Module.ScriptInfos]::TU = $true
Start-WAPSession INSTALL
Show-CloseAppMessage -ProcessList 'wapclose1.exe', 'wapclosenone' -ShowIf $true
Show-CloseAppMessage -ProcessList 'wapclosenone'
Show-CloseAppMessage -ProcessList @()
'CODE=' + [Module.ScriptInfos]::TU_ERRORCODE");

                Assert.True(sleep.HasExited, run.Output);
                Assert.Contains("Closing : wapclose1", run.Output);
                Assert.Contains("No Process to stop", run.Output);
                Assert.Equal("CODE=862", Pwsh.Marks(run.Output));
            }
        }

        private const string XML = @"<root>
    <TimeOut>1</TimeOut>
    <Languages>
      <Language id=""fr"">
        <WindowsTitle>Mise à jour logiciel : App</WindowsTitle>
        <Title>App</Title>
        <SubTitle>Une nouvelle mise à jour</SubTitle>
        <Message>Fermez :&#xA;&#xA;app</Message>
        <Button1></Button1>
        <Button2>Lancer l'installation</Button2>
        <Button3>Reporter</Button3>
      </Language>
      <Language id=""default"">
        <WindowsTitle>Software Update : App</WindowsTitle>
        <Title>App</Title>
        <SubTitle>A new update</SubTitle>
        <Message>Close :&#xA;&#xA;app</Message>
        <Button1></Button1>
        <Button2>Start Installation</Button2>
        <Button3>Postpone</Button3>
      </Language>
    </Languages>
</root>";

        /// Shows the window in the culture; once it is open, reads its texts ("[text]" for a button) and does what the test asks.
        private static int Show(string culture, Action<Form> answer, out string[] texts)
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            string[] shown = null;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                timer.Tick += (sender, e) =>
                {
                    timer.Stop();
                    Form form = Application.OpenForms.Cast<Form>().Last();
                    shown = new[] { form.Text }.Concat(form.Controls.Cast<Control>().Select(c => c is Button ? "[" + c.Text + "]" : c.Text)).ToArray();
                    answer?.Invoke(form);
                };
                timer.Start();
                int result = FctShowMessageUI.ShowMessageUI(XML, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.png"));
                texts = shown;
                return result;
            }
        }

        [Fact]
        public void ShowMessageUI_AnswersWithTheButtonClicked()
        {
            int result = Show("fr-FR", form => form.Controls.OfType<Button>().First(b => b.Text == "Lancer l'installation").PerformClick(), out string[] texts);

            Assert.Equal(2, result);
            Assert.Equal("Mise à jour logiciel : App", texts[0]);
            Assert.Contains("Fermez :\n\napp", texts);
            Assert.Equal(new[] { "[Reporter]", "[Lancer l'installation]" }, texts.Where(t => t.StartsWith("[")));   // Button1 is empty: not shown
        }

        [Fact]
        public void ShowMessageUI_ClosedOrUnanswered()
        {
            Assert.Equal(0, Show("ja-JP", form => form.Close(), out string[] texts));
            Assert.Equal("Software Update : App", texts[0]);
            Assert.Equal(4, Show("en-US", null, out texts));
        }
    }
}
