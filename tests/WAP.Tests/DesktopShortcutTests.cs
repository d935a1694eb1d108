using System;
using System.IO;
using System.Text;
using Xunit;

namespace WAP.Tests
{
    public class DesktopShortcutTests
    {
        /// A Shell Link (.lnk): header with an empty ID list, then LinkInfo holding LocalBasePath and CommonPathSuffix.
        private static byte[] Lnk(string localBasePath, string commonPathSuffix)
        {
            byte[] paths = Encoding.ASCII.GetBytes(localBasePath + "\0" + commonPathSuffix + "\0");
            byte[] lnk = new byte[76 + 4 + 28 + paths.Length];
            BitConverter.GetBytes(76).CopyTo(lnk, 0);
            new Guid("00021401-0000-0000-C000-000000000046").ToByteArray().CopyTo(lnk, 4);
            BitConverter.GetBytes(0x1 | 0x2).CopyTo(lnk, 20);   // HasLinkTargetIDList, HasLinkInfo
            BitConverter.GetBytes((ushort)2).CopyTo(lnk, 76);   // IDListSize: the terminal ID alone
            int[] linkInfo = { 28 + paths.Length, 28, 1, 0, 28, 0, 28 + localBasePath.Length + 1 };
            Buffer.BlockCopy(linkInfo, 0, lnk, 80, 28);
            paths.CopyTo(lnk, 108);
            return lnk;
        }

        [Fact]
        public void SetDesktopShortcut_CopiesTheStartMenuShortcutOnce()
        {
            string tmp = Pwsh.TempFolder();
            string programs = Directory.CreateDirectory(Path.Combine(tmp, "ProgramData/Microsoft/Windows/Start Menu/Programs/App")).FullName;
            string desktop = Directory.CreateDirectory(Path.Combine(tmp, "Public/Desktop")).FullName;
            File.WriteAllBytes(Path.Combine(programs, "Other.lnk"), Lnk(@"C:\Program Files\Other\", "other.exe"));
            File.WriteAllBytes(Path.Combine(programs, "App.lnk"), Lnk(@"C:\Program Files\App\", "app.exe"));

            var run = Pwsh.Run($@"
$env:PUBLIC = '{tmp}/Public'
$env:ProgramData = '{tmp}/ProgramData'
[Module.ScriptInfos]::TU = $true
Start-WAPSession INSTALL
Set-DesktopShortcut 'c:\program files\app\APP.EXE'
Set-DesktopShortcut 'C:\Program Files\App\app.exe'
Set-DesktopShortcut 'C:\Program Files\None\none.exe'
Set-DesktopShortcut ''
'CODE=' + [Module.ScriptInfos]::TU_ERRORCODE");

            Assert.Equal(new[] { Path.Combine(desktop, "App.lnk") }, Directory.GetFiles(desktop));
            Assert.Contains("Desktop Shortcut already deployed : '" + Path.Combine(desktop, "App.lnk"), run.Output);
            Assert.Contains(@"There is no Desktop Shortcut .lnk available for TargetPath : 'C:\Program Files\None\none.exe'", run.Output);
            Assert.Equal("CODE=782", Pwsh.Marks(run.Output));
        }
    }
}
