/*
 * Keeps one value of type T consistent between program instances over a message bus. It uses the
 * exchanges sync.request and sync.response, with typeof(T).Name as the routing key. On activation
 * an instance broadcasts the data it already holds or asks its peers for theirs; after an optional
 * delay it also starts answering peers' requests. Incoming responses are adopted when they carry a
 * newer version and answered with a broadcast when they carry an older one.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.communication;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.timer;
using System;

namespace welvanix.core.framework.services.communication.sync
{
    public abstract class SynchronizationService<T> : Service
    {
        private const string SyncRequestExchangeName = "sync.request";
        private const string SyncResponseExchangeName = "sync.response";

        private readonly int initializationMilliseconds;

        private readonly string notifyDataChangedMessage;
        private int responseConsumerId;
        private int requestConsumerId;

        [InjectedService(RunLevel.Load)] 
        private IMessageBus messageBus;

        [InjectedService(RunLevel.Load)] 
        private IObjectSerializer objectSerializer;

        [InjectedService(RunLevel.Load)] 
        ICurrentTime currentTime;

        [InjectedService(RunLevel.Load)] 
        IProgramId programId;

        [InjectedService(RunLevel.Load)]
        ITimer timer;

        [InjectedService(RunLevel.Load)]
        INotification notification;

        /// <summary>
        /// Supplied by the derived class and compared with incoming versions to decide whether to
        /// adopt a response, ignore it or answer it.
        /// </summary>
        protected abstract long DataVersion { get; set; }

        protected abstract void OnUpdateDataFailed(Exception exception);

        protected T Data { get; private set; }

        protected bool IsDataUpToDate { get; set; }

        protected readonly object access = new object();

        protected SynchronizationService(string notifyDataChangedMessage, int initializationMilliseconds = 2000)
        {
            this.notifyDataChangedMessage = notifyDataChangedMessage;
            this.initializationMilliseconds = initializationMilliseconds;

            this.IsDataUpToDate = false;
        }

        protected override void Activate()
        {
            base.Activate();

            lock (this.access)
            {
                this.responseConsumerId = this.messageBus.Subscribe<SynchronizationData<T>>(SyncResponseExchangeName, this.onSynchronizationResponseReceived, false, true, new[] { typeof(T).Name });

                try
                {
                    // An instance that already has data announces it. One without data asks its
                    // peers, whose request handlers answer with a response.
                    if (this.Data != null)
                    {
                        this.broadcastData();
                    }
                    else
                    {
                        this.messageBus.Publish<object>(SyncRequestExchangeName, null, typeof(T).Name);
                    }
                }
                catch (Exception e)
                {
                    // If broadcasting fails, the local data is dropped and marked out of date, and
                    // the instance falls back to requesting the data from its peers.
                    this.Data = default(T);
                    this.IsDataUpToDate = false;
                    this.LogDebug($"Activate() - requesting data because of {e.Message}");
                    this.messageBus.Publish<object>(SyncRequestExchangeName, null, typeof(T).Name);
                }
            }

            // Requests from peers are not answered until this delay, 2000 ms by default, has
            // elapsed; a value of zero or less subscribes at once.
            if (this.initializationMilliseconds > 0)
            {
                this.LogDebug("Activate() - Registering RPC delayed");
                this.timer.RegisterTimeElapsedHandler(this.currentTime.GetCurrentUtcTime().AddMilliseconds(this.initializationMilliseconds), dt => this.activateService());
            }
            else
            {
                this.activateService();
            }
        }

        protected override void Exit()
        {
            this.messageBus.Unsubscribe(this.responseConsumerId, SyncResponseExchangeName, new[] { typeof(T).Name });
            this.messageBus.Unsubscribe(this.requestConsumerId, SyncRequestExchangeName, new[] { typeof(T).Name });

            base.Exit();
        }

        private void activateService()
        {
            this.LogDebug("activateService() - registering RPC");
            this.activateSynchronizationRequestReceiving();
        }

        private void onSynchronizationResponseReceived(SynchronizationData<T> synchronizationData)
        {
            lock (this.access)
            {
                // Responses whose source name equals this program's id are skipped, so the
                // instance's own broadcasts are ignored.
                if (this.programId.Id.Equals(synchronizationData.SourceName)) return;

                // Take a local version of 5. An incoming 7 is adopted through SetData without a
                // change notification, an incoming 5 is ignored, and an incoming 3 makes this
                // instance broadcast its version 5 so the stale sender can catch up. Without local
                // data, any incoming version is adopted.
                if (this.Data == null
                    || this.DataVersion < synchronizationData.Version)
                {
                    try
                    {
                        this.SetData(synchronizationData.Data, false);
                        return;
                    }
                    catch (Exception e)
                    {
                        // A failure while adopting the data is handed to the derived class, and
                        // nothing is broadcast.
                        this.OnUpdateDataFailed(e);
                        return;
                    }
                }

                if (this.DataVersion == synchronizationData.Version) return;

                this.broadcastData();
            }
        }

        private void activateSynchronizationRequestReceiving()
        {
            lock (this.access)
            {
                this.requestConsumerId = this.messageBus.Subscribe<object>(SyncRequestExchangeName, this.onDataSynchronizationRequestReceived, false, false, new[] { typeof(T).Name });
            }
        }

        private void onDataSynchronizationRequestReceived(object obj)
        {
            lock (this.access)
            {
                // Requests carry no payload. An instance without data stays silent and leaves the
                // answer to peers that have it.
                if (this.Data != null) this.broadcastData();
            }
        }

        private void broadcastData()
        {
            this.messageBus.Publish<SynchronizationData<T>>(SyncResponseExchangeName,
                                                            new SynchronizationData<T>
                                                            {
                                                                Data = this.GetData(),
                                                                Version = this.DataVersion,
                                                                SourceName = this.programId.Id
                                                            },
                                                            typeof(T).Name);
        }

        protected virtual T GetData()
        {
            // Publishes the result of a serialize and deserialize round trip through the object
            // serializer instead of the Data instance itself.
            return this.objectSerializer.Deserialize<T>(this.objectSerializer.Serialize<T>(this.Data, true), true);
        }

        /// <summary>
        /// Taking the lock here works even when called from onSynchronizationResponseReceived,
        /// which already holds access, because Monitor locks are reentrant on the same thread. The
        /// notification is sent after the lock is released, and only when notify is true.
        /// </summary>
        protected virtual void SetData(T data, bool notify)
        {
            lock (this.access)
            {
                Data = data;
                IsDataUpToDate = true;
            }
            if (notify) this.notification.BroadcastNotify<object>(this.notifyDataChangedMessage, null);
        }
    }
}
