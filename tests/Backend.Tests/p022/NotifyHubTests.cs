using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Web.Http;
using welvanix.core.framework;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.suite.webApi;
using welvanix.suite.webApi.plugins;
using welvanix.suite.webApi.services;
using Backend.Tests.p009;
using Xunit;

namespace Backend.Tests.p022
{
    /// <summary>
    /// Every test class in this collection sets WebApiApplication's static service manager, and
    /// xUnit runs the tests of one collection one after another, so they never overwrite it under
    /// each other.
    /// </summary>
    [Collection("WebApiApplication")]
    public class NotifyHubTests : IDisposable
    {
        /// <summary>The client's end of the event stream: the events written to it, one per entry.</summary>
        private sealed class EventSink : Stream
        {
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            public override void Write(byte[] buffer, int offset, int count)
            {
                // One write may carry several lines of the event stream. Only the "data: " lines
                // are events, and the six characters of that prefix are cut off.
                foreach (var line in Encoding.UTF8.GetString(buffer, offset, count).Split('\n').Where(l => l.StartsWith("data: ")))
                    Events.Add(line.Substring(6));
            }
            public override void Flush() { }
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }

        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hub-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly ServiceManager serviceManager;

        public NotifyHubTests()
        {
            // The Web API's service manager with the forwarders of its core plugin on the in-memory bus, in place of the one
            // that Global.asax builds against the running back end.
            var services = new List<IFeature> { new NotifyForwarderRegistryService() };
            new CoreWebApiPluginService().GetPluginServices(services);
            serviceManager = FolderApplicationPath.Run(folder, "{\"messageBusType\":\"inMemory\"}", FrameworkServiceClusters.CommunicationServices, services.ToArray());
            // WebApiApplication keeps its service manager in a private static field. Setting it by
            // reflection makes the hub send over the in-memory bus.
            typeof(WebApiApplication).GetField("serviceManager", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, serviceManager);
        }

        public void Dispose()
        {
            // The Web API is shut down before its folder is deleted.
            WebApiApplication.ShutDownWebApi();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void TaskPipelineFinishedReachesEveryConnectedClientOnce()
        {
            using (var client = new HttpClient(new HttpServer(SelfHostProgram.CreateConfiguration(8090))))
            {
                var sinks = Enumerable.Range(0, 2).Select(_ =>
                {
                    var sink = new EventSink();
                    // The copy is not awaited. It keeps pumping the open response into the sink
                    // for as long as the connection lasts.
                    client.GetAsync("http://127.0.0.1:8090/signalr/connect?hub=notify", HttpCompletionOption.ResponseHeadersRead).Result.Content.CopyToAsync(sink);
                    // The connect event ({"C":...) shows the client is registered. Both clients
                    // must be registered before the broadcast.
                    Assert.True(sink.Events.TryTake(out var connected, 10000));
                    Assert.StartsWith("{\"C\":", connected);
                    return sink;
                }).ToArray();

                var pipelineId = Guid.NewGuid();
                serviceManager.GetFeature<INotification>().BroadcastNotify("welvanix.taskPipelines.taskPipelineFinished", pipelineId);

                foreach (var sink in sinks)
                {
                    Assert.True(sink.Events.TryTake(out var message, 10000));
                    // Only the last segment of the notification name arrives, as method M of hub
                    // "Notify", with the pipeline id as its one argument.
                    Assert.Equal("{\"H\":\"Notify\",\"M\":\"taskPipelineFinished\",\"A\":[\"" + pipelineId + "\"]}", message);
                    // No second copy arrives within half a second, so each client gets the
                    // notification once.
                    Assert.False(sink.Events.TryTake(out _, 500));
                }
            }
        }
    }
}
