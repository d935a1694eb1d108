using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WAP.Tests
{
    public class ExecutionTests
    {
        private readonly string tmp = Pwsh.TempFolder();

        private void Script(string name, string body)
        {
            string path = Path.Combine(tmp, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x " + path).WaitForExit();
        }

        // INSTALL session and test mode; Code prints the recorded error code and resets it
        private (int Code, string Output) Run(string script)
        {
            return Pwsh.Run(@"
[Module.ScriptInfos]::TU = $true
function Code { 'CODE=' + [Module.ScriptInfos]::TU_ERRORCODE; [Module.ScriptInfos]::TU_ERRORCODE = 0 }
Start-WAPSession INSTALL
" + script);
        }

        [Fact]
        public void StartExecution_Exe_ReturnsItsExitCode()
        {
            Script("setup.exe", "yes | head -n 100000"); // more output than a pipe holds
            Script("fail.exe", "exit 3");
            var run = Run($@"
'R=' + (Start-Execution -Exe '{tmp}/set*.exe')
Code
'R=' + (Start-Execution -Exe '{tmp}/fail.exe')
Code");

            Assert.Contains("> Success", run.Output);
            Assert.Equal("R=0 CODE=0 R=3 CODE=733", Pwsh.Marks(run.Output));
        }

        [Fact]
        public void StartExecution_Msi_RunsMsiExecWithTheAction()
        {
            File.WriteAllText(Path.Combine(tmp, "app.msi"), "");
            Directory.CreateDirectory(Path.Combine(tmp, @"C:\Windows\System32"));
            string logs = Module.Fonctions.LogFolder() + @"\WapTest_1.0-MSI-";
            File.Delete(logs + "INSTALL.log");
            File.Delete(logs + "UNINSTALL.log");
            var run = Run($@"
$env:PATH = '{Pwsh.Stubs}' + [IO.Path]::PathSeparator + $env:PATH
[Environment]::CurrentDirectory = '{tmp}'
'R=' + (Start-Execution -Msi '{tmp}/app.msi' -Arg 'ALLUSERS=1')
'R=' + (Start-Execution -Msi '{tmp}/missing.msi')
Code
Start-WAPSession UNINSTALL
'R=' + (Start-Execution -Msi '{{12345678-ABCD-ABCD-ABCD-123456789012}}')");

            Assert.Equal("R=0 R=-1 CODE=730 R=0", Pwsh.Marks(run.Output));
            Assert.StartsWith($"MsiExec.exe /i {tmp}/app.msi ALLUSERS=1 /qn /norestart /L*v {logs}INSTALL.log", File.ReadAllText(logs + "INSTALL.log"));
            Assert.StartsWith("MsiExec.exe /x {12345678-ABCD-ABCD-ABCD-123456789012} /qn /norestart /L*v", File.ReadAllText(logs + "UNINSTALL.log"));
        }

        [Fact]
        public void StartExecution_BadArguments_GiveTheirCodes()
        {
            Script("setup.exe", "exit 0");
            File.WriteAllText(Path.Combine(tmp, "readme.txt"), "");
            var run = Run($@"
Start-Execution | Out-Null; Code
Start-Execution -Exe '{tmp}/setup.exe' -Msi '{tmp}/app.msi' | Out-Null; Code
Start-Execution -Exe '{tmp}/none*.exe' | Out-Null; Code
Start-Execution -Exe '{tmp}/readme.txt' | Out-Null; Code
Start-Execution -Msi '{tmp}/readme.txt' | Out-Null; Code
Start-Execution -Exe '{tmp}/setup.exe' -Context 'SOMEONE' | Out-Null; Code");

            Assert.Equal("CODE=722 CODE=723 CODE=726 CODE=727 CODE=731 CODE=738", Pwsh.Marks(run.Output));
        }

        [Fact]
        public void StartExecution_NoWait_ReturnsWhileTheProgramRuns()
        {
            File.Copy("/bin/sleep", Path.Combine(tmp, "wapnowait.exe"));
            var run = Run($@"
'R=' + (Start-Execution -Exe '{tmp}/wapnowait.exe' -Arg 120 -NoWait)
'RUNNING=' + @(Get-Process -Name 'wapnowait.exe').Count
Get-Process -Name 'wapnowait.exe' | Stop-Process");

            Assert.Equal("R=0 RUNNING=1", Pwsh.Marks(run.Output));
        }

        [Fact]
        public void StartExecution_Detect_WaitsForTheFileToComeOrGo()
        {
            string flag = tmp + "/installed.flag";
            Script("waplauncher.exe", "sleep 2; touch " + flag);
            Script("wapremover.exe", "sleep 2; rm " + flag);
            var run = Run($@"
'R=' + (Start-Execution -Exe '{tmp}/waplauncher.exe' -Detect '{flag}' -Wait 0)
Code
Start-WAPSession UNINSTALL
'R=' + (Start-Execution -Exe '{tmp}/wapremover.exe' -Detect '{flag}' -Wait 0)
'GONE=' + !(Test-Path '{flag}')");

            Assert.Equal("R=0 CODE=0 R=0 GONE=True", Pwsh.Marks(run.Output));
            Assert.Contains("> Detection : " + flag, run.Output);
        }

        [Fact]
        public void ExitProcess_KillsEveryProcessOfTheName()
        {
            using (Process sleep = Pwsh.StartSleep(tmp, "wapexit1"))
            {
                var run = Run("Exit-Process 'wapexit1'\nExit-Process 'wapexitnone'");

                Assert.True(sleep.HasExited, run.Output);
                Assert.Contains("wapexitnone not found", run.Output);
            }
        }
    }
}
