/*
 * Hands out one id per name, and all instances linked through INotification agree on that id. Each
 * instance broadcasts the ids it creates and, on Load, asks the others to rebroadcast theirs. A
 * received id replaces the local one when it is older, and ties go to the smaller Guid. Every
 * access to the dictionary holds its lock.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.attributes;
using JetBrains.Annotations;

namespace welvanix.core.framework.services.environment;

public sealed class SingletonService : Service, ISingleton, IFeature
{
	[InjectedService(RunLevel.Load)] 
	#pragma warning disable CS0649 // Field is never assigned to, and will always have its default value null
	private ICurrentTime currentTime;
	
	[InjectedService(RunLevel.Load)] 
	private INotification notification;
	#pragma warning restore CS0649 // Field is never assigned to, and will always have its default value null

	/// <summary>
	/// Identifies this instance so that it can ignore its own broadcasts.
	/// </summary>
	private readonly Guid senderId = Guid.NewGuid();
	private readonly Dictionary<string, SingletonIdData> singletonIds = new Dictionary<string, SingletonIdData>();

	const string SingletonIdAddedMessage = "welvanix.singleton.added";
	const string SingletonSyncMessage = "welvanix.singleton.sync";

	long singletonIdAddedHandlerId;
	long singletonSyncHandlerId;

	public Guid GetSingletonId(string name)
	{
		lock (singletonIds)
		{
			// An unknown name gets a fresh id stamped with the current UTC ticks; an older id from
			// another instance may replace it later, so the value returned for a name can change.
			if (!singletonIds.TryGetValue(name, out var singletonId))
			{
				singletonId = new SingletonIdData
				{
					SenderId = senderId,
					Name = name,
					Time = currentTime.GetCurrentUtcTime().Ticks,
					Id = Guid.NewGuid()
				};
				singletonIds[name] = singletonId;
				notification.BroadcastNotify(SingletonIdAddedMessage, singletonId);
			}
			return singletonId.Id;
		}
	}

	protected override void Load()
	{
		base.Load();

		singletonIdAddedHandlerId = notification.RegisterNotifyHandler<SingletonIdData>(SingletonIdAddedMessage, singletonIdAdded);
		singletonSyncHandlerId = notification.RegisterNotifyHandler<Guid>(SingletonSyncMessage, singletonSync);
		// The handlers are registered before the sync request is sent, so replies reach a
		// registered handler.
		notification.BroadcastNotify(SingletonSyncMessage, senderId);
	}

	protected override void Exit()
	{
		notification.UnregisterNotifyHandler(singletonSyncHandlerId);
		notification.UnregisterNotifyHandler(singletonIdAddedHandlerId);
		
		base.Exit();
	}

	void singletonIdAdded(SingletonIdData singletonId)
	{
		if (singletonId.SenderId.Equals(senderId))
		{
			return;
		}
        
		lock (singletonIds)
		{
			// The received id is stored when the name is new, when its time is earlier, or when
			// the times are equal and its Guid compares lower; later times and equal Guids keep
			// the local entry.
			if (!singletonIds.TryGetValue(singletonId.Name, out var existingSingletonId) || singletonId.Time < existingSingletonId.Time || (singletonId.Time == existingSingletonId.Time && singletonId.Id.CompareTo(existingSingletonId.Id) < 0))
			{
				singletonIds[singletonId.Name] = singletonId;
			}
		}
	}
	
	void singletonSync(Guid senderId)
	{
		if (senderId.Equals(this.senderId))
		{
			return;
		}
        
		lock (singletonIds)
		{
			// Answers another instance's sync request by rebroadcasting every known id, including
			// ids received from other instances.
			foreach (var singletonId in singletonIds.Values)
			{
				notification.BroadcastNotify(SingletonIdAddedMessage, singletonId);
			}
		}
	}
	

	// ReSharper disable UnusedAutoPropertyAccessor.Local

	[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
	private sealed class SingletonIdData
	{
		public Guid SenderId { get; set; }
		public string Name { get; set; }
		public long Time { get; set; }
		public Guid Id { get; set; }
	}
	
	// ReSharper restore UnusedAutoPropertyAccessor.Local
}
