/*
 * Traces the order in which ServiceManager calls each lifecycle hook of two services at every run
 * level, both going up and coming down. Each Recorder appends "level:name" to a shared log, and it
 * throws at one chosen level. Reader gets IJournal injected at Startup, so its logged name shows
 * whether the injection has happened yet. The first test runs up to Run and then to Terminate. The
 * second makes the journal fail at Startup and checks which hooks still run afterwards.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using Xunit;

namespace Backend.Tests.p009
{
    public class ServiceManagerTests
    {
        public interface IJournal : IFeature
        {
        }

        /// <summary>
        /// log is shared by both services, so its entries give one global call order; failAt names
        /// the level whose hook throws.
        /// </summary>
        private abstract class Recorder(List<string> log, RunLevel failAt) : Service
        {
            protected virtual string Name => "journal";

            private void enter()
            {
                // The entry is written before the throw, so a failing hook still shows up in the
                // log, as Startup:journal does in the second test.
                log.Add(ServiceManager.CurrentRunLevel + ":" + Name);
                if (ServiceManager.CurrentRunLevel == failAt)
                    throw new InvalidOperationException();
            }

            protected override void Configure() => enter();
            protected override void Load() => enter();
            protected override void Instantiate() => enter();
            protected override void Register() => enter();
            protected override void Initialize() => enter();
            protected override void Startup() => enter();
            protected override void Activate() => enter();
            protected override void Run() => enter();
            protected override void Deactivate() => enter();
            protected override void Shutdown() => enter();
            protected override void Exit() => enter();
        }

        private sealed class Journal(List<string> log, RunLevel failAt = RunLevel.None) : Recorder(log, failAt), IJournal
        {
        }

        private sealed class Reader(List<string> log) : Recorder(log, RunLevel.None)
        {
            /// <summary>
            /// Until Startup this field is null and the service logs as "reader"; once the journal
            /// has been injected, it logs as "reader+journal".
            /// </summary>
            [InjectedService(RunLevel.Startup)] private IJournal journal;
            protected override string Name => journal == null ? "reader" : "reader+journal";
        }

        [Fact]
        public void ServicesRunUpInDependencyOrderAndDownReversed()
        {
            var log = new List<string>();
            var journal = new Journal(log);
            var serviceManager = new ServiceManager(new Reader(log), journal);

            Assert.True(serviceManager.RunServices(RunLevel.Run));
            Assert.Same(journal, serviceManager.GetFeature<IJournal>());
            Assert.True(serviceManager.RunServices(RunLevel.Terminate));

            // Up to Initialize, services go in constructor order, reader first. At Startup and
            // Activate, the journal comes first because the reader depends on it. From Run down
            // through Exit the order is reversed, reader first.
            Assert.Equal("Configure:reader Configure:journal Load:reader Load:journal Instantiate:reader Instantiate:journal Register:reader Register:journal "
                + "Initialize:reader Initialize:journal Startup:journal Startup:reader+journal Activate:journal Activate:reader+journal "
                + "Run:reader+journal Run:journal Deactivate:reader+journal Deactivate:journal Shutdown:reader+journal Shutdown:journal "
                + "Exit:reader+journal Exit:journal", string.Join(" ", log));
            // No hook logs Terminate, yet the manager still records it as the level reached.
            Assert.Equal(RunLevel.Terminate, serviceManager.CurrentRunLevel);
        }

        [Fact]
        public void FailureAtStartupSkipsToShutdown()
        {
            var log = new List<string>();
            var serviceManager = new ServiceManager(new Reader(log), new Journal(log, RunLevel.Startup));

            Assert.False(serviceManager.RunServices(RunLevel.Run));
            serviceManager.RunServices(RunLevel.Terminate);

            // The first nine entries are Configure through Register for both services plus
            // Initialize:reader, so they are skipped. After Startup:journal throws, the reader's
            // Startup, Activate, Run and Deactivate never run. Shutdown and Exit still run for
            // both, and the reader logs as plain "reader" because it was never injected.
            Assert.Equal("Initialize:journal Startup:journal Shutdown:reader Shutdown:journal Exit:reader Exit:journal", string.Join(" ", log.GetRange(9, log.Count - 9)));
        }
    }
}
