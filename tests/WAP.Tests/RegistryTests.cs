using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Module;
using Xunit;

namespace WAP.Tests
{
    /// Mono's registry keeps its keys as files under MONO_REGISTRY_PATH (a temp folder, set before the first registry call), their names in lower case.
    public class RegistryTests
    {
        private const string UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string UNINSTALL_WOW = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

        static RegistryTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Pwsh.TempFolder());
        }

        public RegistryTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            GlobaleVariables.ACTION = "INSTALL";
            ScriptInfos.TU = true;
            ScriptInfos.TU_ERRORCODE = 0;
        }

        private static void Key(string path, params string[] nameValues)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                for (int i = 0; i < nameValues.Length; i += 2)
                {
                    key.SetValue(nameValues[i], nameValues[i + 1]);
                }
            }
        }

        [Fact]
        public void GetUninstallEXE_ListsMatchingExeUninstallers()
        {
            Key(UNINSTALL + "wapa", "DisplayName", "WapApp A", "Publisher", "Wap Corp", "DisplayVersion", "1.2", "UninstallString", "\"C:\\Program Files\\WapA\\unins000.exe\" /SILENT");
            Key(UNINSTALL_WOW + "wapb", "DisplayName", "WapApp B", "Publisher", "Wap Corp", "DisplayVersion", "1.5", "UninstallString", "C:\\WapB\\uninstall.exe");
            Key(UNINSTALL + "wapmsi", "DisplayName", "WapApp Msi", "Publisher", "Wap Corp", "DisplayVersion", "1.0", "UninstallString", "MsiExec.exe /X{12345678-ABCD-ABCD-ABCD-123456789012}");
            Key(UNINSTALL + "wapnoname", "Publisher", "Wap Corp", "DisplayVersion", "1.0", "UninstallString", "C:\\x.exe");
            Key(UNINSTALL + "wapnouninstall", "DisplayName", "WapApp NoUninstall", "Publisher", "Wap Corp", "DisplayVersion", "1.0");
            Key(UNINSTALL + "wapother", "DisplayName", "WapApp Other", "Publisher", "Other", "DisplayVersion", "1.0", "UninstallString", "C:\\x.exe");
            Key(UNINSTALL + "wapold", "DisplayName", "WapApp Old", "Publisher", "Wap Corp", "DisplayVersion", "0.9", "UninstallString", "C:\\x.exe");

            var found = FctGetUninstallEXE.GetUninstallEXE("^wapapp", "Wap Corp", @"^1\.").OrderBy(e => e.DisplayName).ToList();

            Assert.Equal(new[] { "WapApp A", "WapApp B" }, found.Select(e => e.DisplayName));
            Assert.Equal(@"C:\Program Files\WapA\unins000.exe", found[0].UninstallExe);
            Assert.Equal("/SILENT", found[0].UninstallArg);
            Assert.Equal("HKLM:\\" + UNINSTALL_WOW + "wapb", found[1].Location);

            Assert.Empty(FctGetUninstallEXE.GetUninstallEXE("", null, null));
            Assert.Equal(682, ScriptInfos.TU_ERRORCODE);
        }

        [Fact]
        public void GetUninstallMSI_ListsProductCodes()
        {
            Key(UNINSTALL + "{11111111-2222-3333-4444-555555555555}", "DisplayName", "WapMsi One");
            Key(UNINSTALL_WOW + "wapmsitwo", "DisplayName", "WapMsi Two", "UninstallString", "MsiExec.exe /X{22222222-ABCD-ABCD-ABCD-123456789012}");
            Key(UNINSTALL + "wapmsiexe", "DisplayName", "WapMsi Exe", "UninstallString", "C:\\WapMsi\\uninstall.exe");

            var found = FctGetUninstallMSI.GetUninstallMSI("^WapMsi", null, null).OrderBy(e => e.DisplayName).ToList();

            Assert.Equal(new[] { "{11111111-2222-3333-4444-555555555555}", "{22222222-ABCD-ABCD-ABCD-123456789012}" }, found.Select(e => e.GUID));

            Assert.Empty(FctGetUninstallMSI.GetUninstallMSI(null, null, null));
            Assert.Equal(662, ScriptInfos.TU_ERRORCODE);
        }

        [Fact]
        public void GetUserInfos_ListsProfilesThenDefault()
        {
            Assert.Empty(FctGetUsersInfos.GetUserInfos());

            string profiles = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\";
            Key(profiles + "s-1-5-21-1111111111-2222222222-3333333333-1001", "ProfileImagePath", Pwsh.TempFolder());
            Key(profiles + "s-1-5-18", "ProfileImagePath", Pwsh.TempFolder());
            StringWriter console = new StringWriter();
            TextWriter stdout = Console.Out;
            Console.SetOut(console);
            try
            {
                var users = FctGetUsersInfos.GetUserInfos(log: true);

                Assert.Equal(new[] { "Default" }, users.Select(u => u.Login));
                Assert.Contains("SID 's-1-5-21-1111111111-2222222222-3333333333-1001' cannot be traduct to account name", console.ToString());
            }
            finally
            {
                Console.SetOut(stdout);
            }
        }
    }
}
