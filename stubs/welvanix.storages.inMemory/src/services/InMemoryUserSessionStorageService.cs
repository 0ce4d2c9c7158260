// Stand-in for SQL Server: the user session storage in memory, in place of 019's MsSqlUserSessionStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.interfaces.userManagement;

namespace welvanix.storages.inMemory.services
{
    /// <summary>Sessions by id; timed-out sessions are removed every minute and cannot be refreshed.</summary>
    public sealed class InMemoryUserSessionStorageService : InMemoryStorageService, IUserSessionStorage
    {
        private readonly Dictionary<Guid, UserSessionData> sessions = new Dictionary<Guid, UserSessionData>();
        private int intervalHandlerId;

        [InjectedService(RunLevel.Startup)] private IIntervalElapsed intervalElapsed;

        protected override string[] ServiceNames { get; } = { "welvanix.userManagement.userSessionStorage" };

        public int GetSessionCount()
        {
            lock (access)
                return sessions.Count;
        }

        public UserSessionData[] GetSessions()
        {
            lock (access)
                return sessions.Values.ToArray();
        }

        public UserSessionData AddSession(int userId, string hostName, DateTime validUntil)
        {
            var session = new UserSessionData { SessionId = Guid.NewGuid(), UserId = userId, HostName = hostName, ValidUntil = validUntil };
            lock (access)
                sessions[session.SessionId] = session;
            return session;
        }

        public UserSessionData GetSession(Guid sessionId)
        {
            lock (access)
                return sessions.TryGetValue(sessionId, out var session) ? session : null;
        }

        public UserSessionData RefreshSession(Guid sessionId, DateTime currentTime, DateTime validUntil)
        {
            lock (access)
            {
                if (!sessions.TryGetValue(sessionId, out var session) || session.ValidUntil < currentTime)
                    throw new TimeoutException("Session timed out");
                return sessions[sessionId] = new UserSessionData { SessionId = sessionId, UserId = session.UserId, HostName = session.HostName, ValidUntil = validUntil };
            }
        }

        public bool DeleteSession(Guid sessionId)
        {
            lock (access)
                return sessions.Remove(sessionId);
        }

        protected override void Activate()
        {
            base.Activate();
            intervalHandlerId = intervalElapsed.RegisterIntervalElapsedHandler(60, (lastIntervalTime, now) =>
            {
                lock (access)
                    foreach (var session in sessions.Values.Where(session => session.ValidUntil < now).ToArray())
                        sessions.Remove(session.SessionId);
            });
        }

        protected override void Deactivate()
        {
            intervalElapsed.UnregisterIntervalElapsedHandler(intervalHandlerId);
            base.Deactivate();
        }
    }
}
