using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Backend.Tests.p022;
using Xunit;

namespace Backend.Tests.p021
{
    /// <summary>
    /// The cmdlets, a group a test, run in PowerShell (pwsh: the file PWSH names, else pwsh on PATH) as a user runs them: the module is imported from the
    /// build and $s holds a session of admin, against the Web API on loopback over the back end of <see cref="WebApiBackEnd"/>.
    /// </summary>
    [Collection(nameof(WebApiBackEnd))]
    public class CmdletTests
    {
        private static readonly string module = Path.Combine(Path.GetDirectoryName(typeof(CmdletTests).Assembly.Location), "welvanix.suite.powerShell.commands.dll");
        private readonly WebApiBackEnd backEnd;

        public CmdletTests(WebApiBackEnd backEnd) => this.backEnd = backEnd;

        /// <summary>Runs the script after the import and the login; returns the lines it writes. Any error fails the run.</summary>
        private string pwsh(string script)
        {
            // The password is a parameter of login, so the same line serves the admin login and a
            // wrong one.
            var login = $"Connect-CARO -HostName 127.0.0.1 -Port {backEnd.Port} -NoSsl -Credential ([pscredential]::new('admin', (ConvertTo-SecureString $password -AsPlainText -Force)))";
            // 'Stop' turns every error into a terminating one, so pwsh exits non-zero. The doubled
            // braces are literal braces in the interpolated string.
            script = $"$ErrorActionPreference = 'Stop'; Import-Module '{module}'; function login($password) {{ {login} }}; $s = login admin\n{script}";
            // -EncodedCommand takes Base64 of UTF-16LE text (Encoding.Unicode). This passes the
            // multi-line script without any command-line quoting.
            using var process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("PWSH") ?? "pwsh", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            // Standard error is drained asynchronously while standard output is read, so neither
            // full pipe blocks pwsh.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(120000), "pwsh did not end");
            Assert.True(process.ExitCode == 0, error.Result + output);
            // Carriage returns are dropped and the text trimmed, so expectations use "\n" only.
            return output.Replace("\r", "").Trim();
        }

        [Fact]
        public void ConnectOpensASessionThatDisconnectEnds() =>
            Assert.Equal("admin\nTrue\nTrue\nWebException\nWebException", pwsh(@"$s.UserToken.UserInformation.Name
$null -ne (Get-CaroAllCredentials -CaroSession $s)
Disconnect-CARO -CaroSession $s
try { Get-CaroAllCredentials -CaroSession $s } catch { $_.Exception.GetType().Name }
try { login guess } catch { $_.Exception.GetType().Name }"));

        [Fact]
        public void CredentialIsCreatedReadAndRemoved() =>
            Assert.Equal("True\nTrue\nTrue\nFalse", pwsh(@"$id = New-CaroCredential -CaroSession $s -UserReferenceId 'DOM1\scanner' -UserReferenceType 2 -UserReferenceClaim CARO -Password (ConvertTo-SecureString 'p@ss' -AsPlainText -Force)
(Get-CaroAllCredentials -CaroSession $s).AccountReferenceId -contains 'DOM1\scanner'
$id -eq (Get-CaroCredentials -CaroSession $s -UserReferenceId 'DOM1\scanner' -UserReferenceType 2 -UserReferenceClaim CARO)
Remove-CaroCredentialId -CaroSession $s -credentialId $id
(Get-CaroAllCredentials -CaroSession $s).AccountReferenceId -contains 'DOM1\scanner'"));

        [Fact]
        public void SystemIsAddedAndListed() =>
            Assert.Equal("True\nTrue", pwsh(@"$system = New-CaroSystem -CaroSession $s -Name fs1 -Uri '\\fs1'
(Get-CaroAllSystemIds -CaroSession $s) -contains $system.Id
(Get-CaroSystems -CaroSession $s) -contains $system.Id"));

        [Fact]
        public void ScriptIsAddedReadAndRemoved()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "Write-Output 1");
            Assert.Equal("True\nWrite-Output 1\n0\nFalse", pwsh($@"Add-CaroScript -CaroSession $s -ScriptId cleanup -Type 1 -Path '{file}'
(Get-CaroScriptIds -CaroSession $s) -contains 'cleanup'
(Get-CaroScript -CaroSession $s -ScriptId cleanup).ScriptText
(Get-CaroScriptExecutionResults -CaroSession $s -ScriptId cleanup).Count
Remove-CaroScript -CaroSession $s -ScriptId cleanup
(Get-CaroScriptIds -CaroSession $s) -contains 'cleanup'"));
            File.Delete(file);
        }

        // A relative path is read from the session's location, and the ids bind by position after the session.
        [Fact]
        public void ScriptIsAddedFromTheLocationAndIdsBindByPosition()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "Write-Output 2");
            // 5 and 99 1 bind by position to the parameters after the session. Both queries return
            // no entries.
            Assert.Equal("Write-Output 2\n0\n0", pwsh($@"Set-Location '{Path.GetDirectoryName(file)}'
Add-CaroScript $s nightly 1 '{Path.GetFileName(file)}'
(Get-CaroScript $s nightly).ScriptText
(Get-CaroScriptExecutionResults $s nightly 5).Count
(Get-CaroResource $s 99 1).Count
Remove-CaroScript $s nightly"));
            File.Delete(file);
        }

        // The refusal is the API's error answer, which New-CaroExecution raises.
        [Fact]
        public void NoToolIsOfferedOrStartedWithoutALicence() =>
            Assert.Equal("True\n0\nWebException\n0", pwsh($@"(Get-CaroVersion -HostName 127.0.0.1 -Port {backEnd.Port} -NoSsl).StartsWith('CARO-Suite ')
@(Get-CaroTools -CaroSession $s).Count
try {{ New-CaroExecution -CaroSession $s -ToolIds welvanix.clean.dars -ToolConfiguration ([pscustomobject]@{{}}) -Name scan }} catch {{ $_.Exception.GetType().Name }}
@(Get-CaroAllExecution -CaroSession $s).Count"));

        [Fact]
        public void ModificationIsCreatedAndCounted() =>
            Assert.Equal("0", pwsh(@"$id = New-CaroModification -CaroSession $s -taskPipelineId ([guid]::NewGuid()) -scanIds 1 -analysisIds 1
Get-CaroModificationCount -CaroSession $s -ModificationId $id"));

        [Fact]
        public void ReportsResourcesAndBuiltInAccessRightCategories() =>
            Assert.Equal("0\nTrue\n0", pwsh(@"(Get-CaroReports -CaroSession $s).Count
@(Get-CaroAccessRightCategories -CaroSession $s).Code.Id -contains 1
(Get-CaroResource -CaroSession $s -ScanId 99 -ResourceId 1).Count"));
    }
}
