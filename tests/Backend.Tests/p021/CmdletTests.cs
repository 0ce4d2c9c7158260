using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Web.Http.SelfHost;
using welvanix.core.framework;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.licenses;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.userManagement;
using welvanix.core.framework.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.suite.core.interfaces;
using welvanix.suite.core.services;
using welvanix.suite.powerShell.commands.certificateCommands;
using welvanix.suite.powerShell.commands.informationCommands;
using welvanix.suite.powerShell.commands.sessionCommands;
using welvanix.suite.powerShell.data;
using welvanix.suite.webApi;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.modification;
using welvanix.technologies.core.interfaces.review;
using Backend.Tests.p009;
using Backend.Tests.p024;
using Xunit;

namespace Backend.Tests.p021
{
    /// <summary>
    /// The cmdlets against the self-hosted Web API, whose service manager has the certificates of the framework and, for the
    /// back end, a user management that knows one user, a credential storage with one credential and the suite API over empty storages.
    /// </summary>
    [Collection("WebApiApplication")]
    public class CmdletTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cmdlets-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly ServiceManager serviceManager;
        private readonly HttpSelfHostServer server;
        private readonly int port;

        public CmdletTests()
        {
            // The Web API's key pair as the configuration tool leaves it: 5.cer, 6.pfx and 6.pwd (its password under the built-in password certificate).
            var certificates = Directory.CreateDirectory(Path.Combine(folder, "certificates")).FullName;
            run($"req -x509 -newkey rsa:2048 -nodes -keyout {folder}/key.pem -out {certificates}/5.cer -subj /CN=welvanix.webApiPassword -days 2");
            run($"pkcs12 -export -in {certificates}/5.cer -inkey {folder}/key.pem -out {certificates}/6.pfx -passout pass:caro -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg SHA1");
            var session = new UserSessionData { SessionId = Guid.NewGuid(), UserId = 1 };
            var token = new UserTokenData { Session = session, UserInformation = new WelvanixAccountInformationData { Name = "admin", Roles = new[] { new WelvanixAccountRoleData { AccessRights = ".*" } } } };
            var backEnd = FakeService.Create((method, args) => method.Name switch
            {
                "LoginUser" => (string)args[0] == "admin" && ((PasswordData)args[1]).GetPassword(serviceManager.GetFeature<ICertificates>()) == "secret" ? token : throw new UnauthorizedAccessException("Wrong user name or password"),
                "LoginWindowsUser" => throw new UnauthorizedAccessException("Logon failure: unknown user name or bad password"),
                "RefreshToken" => (Guid)args[0] == session.SessionId ? token : throw new UnauthorizedAccessException("Session not found"),
                "GetCredentials" => new[] { new LoginCredentialData { DisplayName = "file server", AccountReferenceId = "scanner", AccountReferenceClaim = "CARO" } },
                _ => null
            }, typeof(IUserManagement), typeof(ICredentialStorage), typeof(ILicenseStorage), typeof(IToolManager), typeof(IToolController), typeof(IToolAnalysisResults),
               typeof(IModificationStorage), typeof(IReviewSystemStorage), typeof(ITaskConfigurationStorage), typeof(ITaskPipelineStorage), typeof(ISystemStorage),
               typeof(IAccessRightCategoryStorage), typeof(IAnalyzerInformationRegistry));
            var keys = FolderApplicationPath.Run(Directory.CreateDirectory(Path.Combine(folder, "keys")).FullName, "{}");
            File.WriteAllText(Path.Combine(certificates, "6.pwd"), keys.GetFeature<ICertificates>().Encrypt("caro", 1));
            keys.RunServices(RunLevel.Terminate);
            serviceManager = new ServiceManager(new welvanix.core.framework.interfaces.services.IFeature[] { new FolderApplicationPath(folder), backEnd, new SuiteApiService() }, FrameworkServiceClusters.CommonApplicationServices);
            Assert.True(serviceManager.RunServices(RunLevel.Run));
            typeof(WebApiApplication).GetField("serviceManager", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, serviceManager);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = new HttpSelfHostServer(SelfHostProgram.CreateConfiguration(port));
            server.OpenAsync().Wait();
        }

        private static void run(string arguments)
        {
            using (var openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                openssl.StandardError.ReadToEnd();
                openssl.WaitForExit();
                Assert.Equal(0, openssl.ExitCode);
            }
        }

        public void Dispose()
        {
            server.CloseAsync().Wait();
            server.Dispose();
            WebApiApplication.ShutDownWebApi();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ConnectOpensASessionThatTheCredentialCmdletsTake()
        {
            var session = new ConnectCommand { HostName = "127.0.0.1", Port = port, NoSsl = true, Credential = new PSCredential("admin", "secret".ToSecureString()) }.Invoke<PsCaroSessionData>().Single();
            Assert.Equal("admin", session.UserToken.UserInformation.Name);
            Assert.StartsWith("CARO-Suite ", (string)new GetCaroVersionCommand { HostName = "127.0.0.1", Port = port, NoSsl = true }.Invoke<object>().Single());

            var credentials = new GetAllCredentialCommand { CaroSession = session }.Invoke<LoginCredentialData[]>().Single();
            Assert.Equal("file server", credentials.Single().DisplayName);
        }

        [Fact]
        public void WrongPasswordAndUnknownSessionAreRefused()
        {
            Assert.Throws<WebException>(() => new ConnectCommand { HostName = "127.0.0.1", Port = port, NoSsl = true, Credential = new PSCredential("admin", "guess".ToSecureString()) }.Invoke<object>().ToList());

            var stranger = new PsCaroSessionData { BaseUri = $"http://127.0.0.1:{port}/api/v1", Timeout = 10000, UserToken = new UserTokenData { Session = new UserSessionData { SessionId = Guid.NewGuid() } } };
            Assert.Null(new GetAllCredentialCommand { CaroSession = stranger }.Invoke<object>().Single());
            using (var client = new HttpClient())
            {
                var response = client.GetAsync($"http://127.0.0.1:{port}/api/v1/credentials/all?sessionId={Guid.NewGuid()}").Result;
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Equal("{\"Message\":\"An error has occurred.\"}", response.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
