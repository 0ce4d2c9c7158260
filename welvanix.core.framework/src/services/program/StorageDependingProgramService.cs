/*
 * Delays the startup stage until the configuration storage answers a test query or a
 * ConfigurationStorageAvailable notification arrives, and gives up after 60 seconds. The
 * notification handler only sets an event. The loop polls the storage and otherwise waits on that
 * event for up to two seconds, so a notification ends a wait early. The handler is unregistered
 * however the loop ends, and Exit disposes the event.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants;
using welvanix.core.framework.constants.configuration;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;

using System;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Threading;

namespace welvanix.core.framework.services.program
{
    /// <summary>
    /// Holds the start of a program that works on the storage until the configuration storage
    /// answers or announces itself, so the later stages read their settings from the storage.
    /// </summary>
    public sealed class StorageDependingProgramService : Service
    {
        private const int MaxWaitSeconds = 60;

        /// <summary>
        /// Manual reset: once the notification sets it, it stays set, so every later WaitOne(0)
        /// returns true.
        /// </summary>
        private readonly ManualResetEvent storageAvailable = new ManualResetEvent(false);

        [InjectedService(RunLevel.Startup)]
        private INotification notification;

        protected override void Startup()
        {
            base.Startup();

            var handlerId = this.notification.RegisterNotifyHandler<int>(FrameworkNotifyMessages.ConfigurationStorageAvailable, _ => this.storageAvailable.Set());
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // Checks the event first, so the remote query is skipped once a notification has
                // arrived.
                while (!this.storageAvailable.WaitOne(0) && !this.isStorageAvailable())
                {
                    // The limit is checked before each wait, so the total can pass 60 seconds by
                    // up to one 2-second wait plus one query.
                    if (stopwatch.Elapsed.TotalSeconds >= MaxWaitSeconds)
                    {
                        LogWarning($"Storage not available after {MaxWaitSeconds} seconds. Continuing without it ...");
                        break;
                    }

                    LogInfo("Waiting for storage ...");
                    // Returns early if the notification sets the event during the wait.
                    this.storageAvailable.WaitOne(2000);
                }
            }
            finally
            {
                // Unregistering here keeps the handler from setting the event after Exit has
                // disposed it.
                this.notification.UnregisterNotifyHandler(handlerId);
            }
        }

        protected override void Exit()
        {
            this.storageAvailable.Dispose();

            base.Exit();
        }

        /// <summary>
        /// A program without a configuration storage reference has nothing to wait for.
        /// </summary>
        private bool isStorageAvailable()
        {
            try
            {
                // The children listing at depth 0 is only a probe, and its result is discarded.
                this.ServiceManager.GetFeature<IConfigurationStorage>(false)?.GetValuePathChildrenNames(ConfigurationScopes.Global, ConfigurationCategories.ApplicationConfiguration, 0, string.Empty);
                return true;
            }
            catch (RpcFailedException)
            {
                // Only these three exceptions mean "not reachable yet"; any other exception
                // escapes and aborts Startup.
                return false;
            }
            catch (RemotingException)
            {
                return false;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }
    }
}
