/*
 * Drives the Web API controllers over HTTP against the shared back end of WebApiBackEnd. Each test
 * instance logs in as admin, and its routes may hold a {session} placeholder that send fills in
 * with the session id. call requires a success status and parses the body as JSON, while send
 * returns the raw response for tests that expect a failure. The fixture is shared by every test,
 * so data one test writes stays for the tests that run after it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.interfaces.security;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.documentation;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.analysis;
using Xunit;

namespace Backend.Tests.p022
{
    /// <summary>
    /// The controllers, a group a test, through the Web API in memory over the back end of <see cref="WebApiBackEnd"/>.
    /// </summary>
    [Collection(nameof(WebApiBackEnd))]
    public class WebApiTests
    {
        private readonly WebApiBackEnd backEnd;
        private readonly Guid sessionId;

        /// <summary>
        /// xUnit builds an instance per test, so every test logs in and gets a session of its own.
        /// The password is sent encrypted, as a client sends it.
        /// </summary>
        public WebApiTests(WebApiBackEnd backEnd)
        {
            this.backEnd = backEnd;
            sessionId = (Guid)call(HttpMethod.Put, "session/login", new { UserName = "admin", Password = encrypt("admin"), HostName = "test" })["Session"]["SessionId"];
        }

        /// <summary>The password as a client sends it: encrypted with the Web API's certificate.</summary>
        private string encrypt(string password) => backEnd.WebApi.GetFeature<ICertificates>().Encrypt(password, 6);

        /// <summary>
        /// Replaces the literal {session}; interpolated routes write {{session}} to keep the
        /// braces. A null body sends no content, and any other body goes as UTF-8 JSON. The call
        /// blocks on Result.
        /// </summary>
        private HttpResponseMessage send(HttpMethod method, string route, object body = null) =>
            backEnd.Client.SendAsync(new HttpRequestMessage(method, route.Replace("{session}", sessionId.ToString()))
                { Content = body == null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") }).Result;

        private JToken call(HttpMethod method, string route, object body = null)
        {
            var response = send(method, route, body);
            var text = response.Content.ReadAsStringAsync().Result;
            // The failure message carries method, route, status and body text.
            Assert.True(response.IsSuccessStatusCode, $"{method} {route}: {response.StatusCode} {text}");
            // An empty body gives null instead of a parse error.
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        [Fact]
        public void SessionIsReadKeepsUserDataAndEndsAtLogout()
        {
            Assert.Equal(sessionId, (Guid)call(HttpMethod.Get, "session/login?sessionId={session}")["SessionId"]);
            // The body is serialized as a JSON string that holds JSON text, and the same string
            // comes back.
            call(HttpMethod.Post, "session/user-data?sessionId={session}", "{\"layout\":1}");
            Assert.Equal("{\"layout\":1}", (string)call(HttpMethod.Get, "session/user-data?sessionId={session}"));
            Assert.StartsWith("CARO-Suite ", (string)call(HttpMethod.Get, "information/version"));
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", (string)call(HttpMethod.Get, "certificate"));

            // A wrong password is answered with 401, and the open session keeps working.
            Assert.Equal(HttpStatusCode.Unauthorized, send(HttpMethod.Put, "session/login", new { UserName = "admin", Password = encrypt("guess"), HostName = "test" }).StatusCode);
            // After logout the session id no longer authorizes: the next call fails with 500 and
            // the Web API's generic error body, not with 401.
            Assert.True((bool)call(HttpMethod.Delete, "session/login?sessionId={session}"));
            var refused = send(HttpMethod.Get, "credentials/all?sessionId={session}");
            Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
            Assert.Equal("{\"Message\":\"An error has occurred.\"}", refused.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void UserIsAddedFoundDeactivatedAndDeleted()
        {
            // Adding a user returns its new id.
            var id = (int)call(HttpMethod.Put, "users?sessionId={session}", new { UserName = "auditor", Password = encrypt("s3cret"), RoleIds = new[] { 1 } });
            // Lookup by name returns a list, which here holds one match.
            Assert.Equal(id, (int)call(HttpMethod.Get, "users/auditor?sessionId={session}").Single()["Id"]);

            Assert.True((bool)call(HttpMethod.Post, $"users/{id}/deactivate?sessionId={{session}}"));
            Assert.False((bool)call(HttpMethod.Get, "users/auditor?sessionId={session}").Single()["IsActive"]);
            Assert.True((bool)call(HttpMethod.Delete, $"users/{id}?sessionId={{session}}"));
            // A deleted user may still be listed with IsDeleted set, so the check only rules out a
            // live entry with this id.
            Assert.DoesNotContain(call(HttpMethod.Get, "users?sessionId={session}"), user => (int)user["Id"] == id && !(bool)user["IsDeleted"]);
        }

        [Fact]
        public void TaskAgentIsSetAndPipelinesAreListed()
        {
            call(HttpMethod.Post, "taskAgents?sessionId={session}", new { HostName = "agent1", TaskEngineCount = 3 });
            Assert.Equal(3, (int)call(HttpMethod.Get, "taskAgents/agent1?sessionId={session}")["TaskEngineCount"]);
            // An unknown host name is answered with 404.
            Assert.Equal(HttpStatusCode.NotFound, send(HttpMethod.Get, "taskAgents/nobody?sessionId={session}").StatusCode);
            Assert.Empty(call(HttpMethod.Get, "pipelines?sessionId={session}"));
        }

        [Fact]
        public void ClaimsCredentialsAccountsAndResourcesOfAnEmptyStorage()
        {
            Assert.Equal(0, (int)call(HttpMethod.Get, "credentials/count?sessionId={session}"));
            Assert.Empty(call(HttpMethod.Get, "resources/scans?sessionId={session}"));
            Assert.Empty(call(HttpMethod.Get, "accounts/read-times/all?sessionId={session}"));
            // An unknown claim id comes back as JSON null, not as an error.
            Assert.Null(call(HttpMethod.Get, "claims/id/42?sessionId={session}").ToObject<object>());
        }

        [Fact]
        public void ToolStartIsRefusedWithoutALicenceAndAStoredAnalysisIsDeleted()
        {
            Assert.Empty(call(HttpMethod.Get, "information/tools?sessionId={session}"));
            // Starting an unlicensed tool fails with 500, and no execution is listed afterwards.
            Assert.Equal(HttpStatusCode.InternalServerError, send(HttpMethod.Put, "tools/execution?sessionId={session}&toolIds=welvanix.clean.dars&name=scan&description=d", new { }).StatusCode);
            Assert.Empty(call(HttpMethod.Get, "tools/execution?sessionId={session}"));
            Assert.Empty(call(HttpMethod.Get, "analysis?sessionId={session}"));

            // Written through the Web API manager's own feature, not over HTTP.
            var analyses = backEnd.WebApi.GetFeature<IAnalysisResultWriteStorage>(true);
            var analysisId = analyses.CreateAnalysis(1, 0, new ScanInformationData[0]);
            analyses.CloseAnalysis(analysisId, 1);
            analyses.CalculateAnalysisStatistics(-1); // what the end of a manual modification (analysis -1) asks for changes nothing
            Assert.Equal(analysisId, (int)call(HttpMethod.Get, "analysis?sessionId={session}").Single()["AnalysisId"]);
            Assert.True((bool)call(HttpMethod.Delete, $"analysis/{analysisId}?sessionId={{session}}"));
            Assert.Empty(call(HttpMethod.Get, "analysis?sessionId={session}"));
        }

        [Fact]
        public void ScriptIsReadItsResultsListedAndDeletedByTheIdInThePath()
        {
            // The script is stored over HTTP, and a result for it is added directly through the
            // script storage.
            Assert.Equal(HttpStatusCode.OK, send(HttpMethod.Put, "scripts/script?sessionId={session}", new { Id = "weekly", Type = 1, ScriptText = "Write-Output 1" }).StatusCode);
            backEnd.WebApi.GetFeature<IScriptStorage>(true).AddScriptExecutionResult(new ScriptExecutionResultData { Id = Guid.NewGuid(), ScriptId = "weekly", ExitCode = 3 });
            Assert.Equal("Write-Output 1", (string)call(HttpMethod.Get, "scripts/script/weekly?sessionId={session}")["ScriptText"]);
            // firstIndex and count page the results; the one stored result comes back with its
            // exit code.
            Assert.Equal(3, (int)call(HttpMethod.Get, "scripts/script/weekly/results?sessionId={session}&firstIndex=0&count=10").Single()["ExitCode"]);
            Assert.Equal(HttpStatusCode.OK, send(HttpMethod.Delete, "scripts/script/weekly?sessionId={session}").StatusCode);
            // Deleting by the id in the path removes the script from the id list.
            Assert.DoesNotContain("weekly", call(HttpMethod.Get, "scripts/script-ids?sessionId={session}").Values<string>());
        }

        [Fact]
        public void ObjectDocumentationIsThatOfTheSystemAndTechnologyAsked()
        {
            // Systems and documentation are written straight into the storage manager's features.
            var systems = backEnd.Storage.GetFeature<ISystemStorage>(true);
            var documentation = backEnd.Storage.GetFeature<IDocumentationWriteStorage>(true);
            var uri = @"\\srv\share\docs";
            // A user comment by admin, whose id is found by name; the modifications below are
            // documented under this comment.
            var commentId = documentation.WriteUserComment((int)call(HttpMethod.Get, "users/admin?sessionId={session}").Single()["Id"], 0, "tidy", DateTime.UtcNow);
            // The same URI documented on a file system (technology 2) of two systems.
            int documented(string name, int resultCode)
            {
                // Each call adds a system and an entry point on technology 2, then documents a
                // finished modification of the shared URI with the given result code.
                var system = systems.AddSystem(name, name);
                var entryPoint = systems.AddSystemEntryPoint(new SystemEntryPointData { SystemId = system.Id, TechnologyId = 2, Uri = name });
                documentation.WriteModifyDocumentation(commentId, "agent", DateTime.UtcNow, new[] { new ModifyResultData { ModifyActionId = Guid.NewGuid(), ModificationId = 1,
                    SystemEntryPointId = entryPoint.Id, TechnologyId = 2, ObjectUri = uri, ResultCode = resultCode, IsFinished = true } });
                return system.Id;
            }
            var asked = documented("doc1", 7);
            documented("doc2", 8);

            // The route carries the technology, then the system id; the URI goes escaped in the
            // query.
            var objectDocumentation = call(HttpMethod.Get, $"documentation/object/2/{asked}?sessionId={{session}}&objectUri=" + Uri.EscapeDataString(uri));
            // Only the asked system's result (7) appears, not the other system's 8.
            Assert.Equal(7, (int)objectDocumentation["ModifyDocumentations"].Single()["ModifyResult"]["ResultCode"]);
            // Technology 1 on the same system and URI has no documentation.
            Assert.Empty(call(HttpMethod.Get, $"documentation/object/1/{asked}?sessionId={{session}}&objectUri=" + Uri.EscapeDataString(uri))["ModifyDocumentations"]);
        }

        [Fact]
        public void SystemHealthListsTheRunningWebApiAsActive()
        {
            // Component type 256 is the one WebApiBackEnd gave the health client, and one running
            // instance is reported for it.
            var webApi = call(HttpMethod.Get, "information/system-health?sessionId={session}")["Components"].Single(c => (int)c["ComponentType"] == 256);
            Assert.Equal(1, (int)webApi["ActiveMicroServiceCount"]);
        }

        [Fact]
        public void LogEntryIsWritten()
        {
            // Log level and source travel in the query, and the message is the JSON body.
            Assert.True((bool)call(HttpMethod.Put, "logging?sessionId={session}&logLevel=2&sourceName=client", "hello"));
        }
    }
}
