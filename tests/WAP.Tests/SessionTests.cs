using System;
using System.IO;
using Xunit;

namespace WAP.Tests
{
    public class SessionTests
    {
        [Fact]
        public void StartWAPSession_ThenWriteLog_WritesConsoleAndSessionLog()
        {
            string name = "WapLog" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var run = Pwsh.Run($@"
[Module.Software]::Infos.Name = '{name}'
Start-WAPSession install
Write-Log 'hello from the test'
[Module.ScriptInfos]::TU = $true
Start-WAPSession REMOVE
'CODE=' + [Module.ScriptInfos]::TU_ERRORCODE");

            Assert.Contains("hello from the test", run.Output);
            Assert.Contains("CODE=502", run.Output);
            string log = File.ReadAllText(Path.Combine(Module.Fonctions.LogFolder(), name + "_1.0.log"));
            Assert.Contains("Action               : INSTALL", log);
            Assert.Contains("hello from the test", log);
        }

        [Theory]
        [InlineData("UNINSTALL", 12)]   // severity 2 goes on under UNINSTALL, severity 1 exits
        [InlineData("INSTALL", 14)]     // severity 3 goes on, severity 2 exits under INSTALL
        public void NewError_ExitsWithItsCodeBySeverity(string action, int expected)
        {
            int first = action == "UNINSTALL" ? 2 : 3;
            var run = Pwsh.Run($@"
Start-WAPSession {action}
New-Error 'first' 11 'none' {first}
New-Error 'second' {expected} 'none' {first - 1}
'NOT REACHED'");

            Assert.Equal(expected, run.Code);
            Assert.Contains("Script continue anyway", run.Output);
            Assert.DoesNotContain("NOT REACHED", run.Output);
        }

        [Fact]
        public void TestMode_RecordsFirstCode_AndCmdletsNeedASession()
        {
            var run = Pwsh.Run(@"
[Module.ScriptInfos]::TU = $true
Exit-Process 'wapnosession'
New-Error 'later' 42
'CODE=' + [Module.ScriptInfos]::TU_ERRORCODE");

            Assert.True(run.Code == 0, run.Output);
            Assert.Contains("CODE=701", run.Output);
        }
    }
}
