/*
 * Stores user sessions keyed by Guid: adding one for a user and host with a valid-until time,
 * fetching, counting, listing, deleting with a bool result, and refreshing with current and new
 * valid-until times.
 */
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.interfaces.services;
using System;

namespace welvanix.core.framework.interfaces.userManagement
{
   public interface IUserSessionStorage : IFeature
   {
      int GetSessionCount();
      UserSessionData[] GetSessions();
      UserSessionData AddSession(int userId, string hostName, DateTime validUntil);
      UserSessionData GetSession(Guid sessionId);
      UserSessionData RefreshSession(Guid sessionId, DateTime currentTime, DateTime validUntil);
      bool DeleteSession(Guid sessionId);
   }
}
