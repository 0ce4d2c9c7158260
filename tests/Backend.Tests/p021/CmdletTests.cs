using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.extensions;
using welvanix.suite.powerShell.commands.accessRightCategoryCommands;
using welvanix.suite.powerShell.commands.certificateCommands;
using welvanix.suite.powerShell.commands.credentialsCommands;
using welvanix.suite.powerShell.commands.informationCommands;
using welvanix.suite.powerShell.commands.modificationCommands;
using welvanix.suite.powerShell.commands.reportCommands;
using welvanix.suite.powerShell.commands.resourceCommands;
using welvanix.suite.powerShell.commands.scriptCommands;
using welvanix.suite.powerShell.commands.sessionCommands;
using welvanix.suite.powerShell.commands.systemsCommands;
using welvanix.suite.powerShell.commands.toolsCommands;
using welvanix.suite.powerShell.data;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data;
using Backend.Tests.p022;
using Xunit;

namespace Backend.Tests.p021
{
    /// <summary>
    /// The cmdlets, a group a test, against the Web API on loopback over the back end of <see cref="WebApiBackEnd"/>.
    /// </summary>
    [Collection(nameof(WebApiBackEnd))]
    public class CmdletTests
    {
        private readonly WebApiBackEnd backEnd;

        public CmdletTests(WebApiBackEnd backEnd) => this.backEnd = backEnd;

        private PsCaroSessionData connect(string password = "admin") =>
            new ConnectCommand { HostName = "127.0.0.1", Port = backEnd.Port, NoSsl = true, Credential = new PSCredential("admin", password.ToSecureString()) }.Invoke<PsCaroSessionData>().Single();

        [Fact]
        public void ConnectOpensASessionThatDisconnectEnds()
        {
            var session = connect();
            Assert.Equal("admin", session.UserToken.UserInformation.Name);
            Assert.NotNull(new GetAllCredentialCommand { CaroSession = session }.Invoke<LoginCredentialData[]>().Single());

            Assert.True(new DisconnectCommand { CaroSession = session }.Invoke<bool>().Single());
            Assert.Null(new GetAllCredentialCommand { CaroSession = session }.Invoke<object>().Single());
            Assert.Throws<WebException>(() => connect("guess"));
        }

        [Fact]
        public void CredentialIsCreatedReadAndRemoved()
        {
            var session = connect();
            var id = new NewCredentialCommand { CaroSession = session, UserReferenceId = "DOM1\\scanner", UserReferenceType = 2, UserReferenceClaim = "CARO", Password = "p@ss".ToSecureString() }.Invoke<int>().Single();

            Assert.Contains(new GetAllCredentialCommand { CaroSession = session }.Invoke<LoginCredentialData[]>().Single(), c => c.AccountReferenceId == "DOM1\\scanner");
            Assert.Equal(id, new GetCredentialCommand { CaroSession = session, UserReferenceId = "DOM1\\scanner", UserReferenceType = 2, UserReferenceClaim = "CARO" }.Invoke<int>().Single());
            new RemoveCredentialIdCommand { CaroSession = session, credentialId = id }.Invoke<object>().ToList();
            Assert.DoesNotContain(new GetAllCredentialCommand { CaroSession = session }.Invoke<LoginCredentialData[]>().Single(), c => c.AccountReferenceId == "DOM1\\scanner");
        }

        [Fact]
        public void SystemIsAddedAndListed()
        {
            var session = connect();
            var system = new AddSystemCommand { CaroSession = session, Name = "fs1", Uri = "\\\\fs1" }.Invoke<SystemData>().Single();

            Assert.Contains(system.Id, new GetAllSystemIdsCommand { CaroSession = session }.Invoke<int[]>().Single());
            Assert.Contains(system.Id, new GetCaroSystemsCommand { CaroSession = session }.Invoke<int[]>().Single());
        }

        [Fact]
        public void ScriptIsAddedReadAndRemoved()
        {
            var session = connect();
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "Write-Output 1");
            new AddScriptCommand { CaroSession = session, ScriptId = "cleanup", Type = 1, Path = file }.Invoke<object>().ToList();
            File.Delete(file);

            Assert.Contains("cleanup", new GetScriptIdsCommand { CaroSession = session }.Invoke<string[]>().Single());
            Assert.Equal("Write-Output 1", new GetScriptCommand { CaroSession = session, ScriptId = "cleanup" }.Invoke<ScriptData>().Single().ScriptText);
            Assert.Empty(new GetScriptExecutionResultsCommand { CaroSession = session, ScriptId = "cleanup" }.Invoke<ScriptExecutionResultData[]>().Single());
            new RemoveScriptCommand { CaroSession = session, ScriptId = "cleanup" }.Invoke<object>().ToList();
            Assert.DoesNotContain("cleanup", new GetScriptIdsCommand { CaroSession = session }.Invoke<string[]>().Single());
        }

        [Fact]
        public void NoToolIsOfferedOrStartedWithoutALicence()
        {
            var session = connect();
            Assert.StartsWith("CARO-Suite ", (string)new GetCaroVersionCommand { HostName = "127.0.0.1", Port = backEnd.Port, NoSsl = true }.Invoke<object>().Single());
            Assert.Empty(new GetCaroToolsCommand { CaroSession = session }.Invoke<object>().Cast<object>());

            // The refusal is the API's error answer, which the cmdlet turns into no execution id.
            Assert.Equal(Guid.Empty, new NewCaroExecutionCommand { CaroSession = session, ToolIds = new[] { "welvanix.clean.dars" }, Name = "scan" }.Invoke<Guid>().Single());
            Assert.Empty(new GetAllExecutionCommand { CaroSession = session }.Invoke<object>().Cast<object>());
        }

        [Fact]
        public void ModificationIsCreatedAndCounted()
        {
            var session = connect();
            var id = new NewModificationCommand { CaroSession = session, taskPipelineId = Guid.NewGuid(), scanIds = new int[0], analysisIds = new int[0] }.Invoke<int>().Single();

            Assert.Equal(0, new GetCaroModificationCountCommand { CaroSession = session, ModificationId = id }.Invoke<int>().Single());
        }

        [Fact]
        public void ReportsResourcesAndBuiltInAccessRightCategories()
        {
            var session = connect();
            Assert.Empty((System.Collections.IEnumerable)new GetCaroReportsCommand { CaroSession = session }.Invoke<object>().Single());
            Assert.Contains(new GetAccessRightCategoriesCommand { CaroSession = session }.Invoke<AccessRightCategoryData>(), category => category.Code.Id == 1);
            Assert.Empty((System.Collections.IEnumerable)new GetResourceCommand { CaroSession = session, ScanId = 99, ResourceId = 1 }.Invoke<object>().Single() ?? new object[0]);
        }
    }
}
