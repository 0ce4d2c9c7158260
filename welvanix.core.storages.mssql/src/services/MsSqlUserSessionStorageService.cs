/*
 * Stores user sessions through named database procedures and periodically removes expired ones.
 * Activate registers deleteTimedOutSessions with the injected interval service and keeps the
 * returned handler id, which Deactivate uses to unregister, so Activate must run before
 * Deactivate. Session ids are generated here as new GUIDs, and rows are mapped through
 * getUserSession. Single-row operations treat anything other than exactly one table with exactly
 * one row as not found, and RefreshSession turns that case into a TimeoutException.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.interfaces.userManagement;
using System;
using System.Collections.Generic;
using System.Data;

namespace welvanix.core.storages.mssql.services
{
    public sealed class MsSqlUserSessionStorageService:
        MsSqlCoreBaseStorageService,
        IUserSessionStorage
    {
        /// <summary>
        /// Supplied by injection at the Startup run level; Activate and Deactivate both depend on
        /// it being set.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IIntervalElapsed intervalElapsed;

        /// <summary>
        /// This is the handle returned by registration. It is only meaningful after Activate and is
        /// passed back when unregistering.
        /// </summary>
        private int intervalHandlerId;

        /// <summary>
        /// This row mapper is shared by GetSessions and GetSession. ValidUntil goes through
        /// GetUtcTime, while the other columns are cast directly.
        /// </summary>
        private UserSessionData getUserSession(DataRow dataRow)
        {
            return new UserSessionData()
            {
                SessionId = (Guid)dataRow["_id"],
                UserId = (int)dataRow["_user_id"],
                HostName = (string)dataRow["_host_name"],
                ValidUntil = GetUtcTime(dataRow["_valid_until"])
            };
        }

        private void deleteTimedOutSessions(DateTime lastIntervalTime, DateTime currentIntervalTime)
        {
            try
            {
                dataBaseCommandExecution.ExecuteCommand("core.deleteTimedOutSessions", new Dictionary<string, object>()
                {
                    { "@Now", currentIntervalTime },
                });
            }
            catch (Exception e)
            {
                LogError("Failed to delete timed out sessions: " + e.Message);
            }
        }

        protected override void Activate()
        {
            base.Activate();

            // Registered after base activation with an interval argument of 60, and the returned
            // id is kept for Deactivate.
            intervalHandlerId = intervalElapsed.RegisterIntervalElapsedHandler(60, deleteTimedOutSessions);
        }

        protected override void Deactivate()
        {
            // Unregisters before base deactivation, which reverses the order used in Activate.
            intervalElapsed.UnregisterIntervalElapsedHandler(intervalHandlerId);

            base.Deactivate();
        }

        public int GetSessionCount()
        {
            using (var dataSet = dataBaseCommandExecution.QueryCommand("core.getSessionCount", new Dictionary<string, object>()))
            {
                // Anything other than one table with one row counts as zero sessions. The count is
                // the first column of that row, cast to int.
                if (dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1)
                {
                    return (int)dataSet.Tables[0].Rows[0][0];
                }
                else
                {
                    return 0;
                }
            }
        }

        public UserSessionData[] GetSessions()
        {
            using (var dataSet = dataBaseCommandExecution.QueryCommand("core.getSessions", new Dictionary<string, object>()))
            {
                List<UserSessionData> sessions = new List<UserSessionData>();
                if (dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow dataRow in dataSet.Tables[0].Rows)
                    {
                        sessions.Add(getUserSession(dataRow));
                    }
                }

                return sessions.ToArray();
            }
        }

        /// <summary>
        /// The GUID is created here, not by the database, and the returned object is built from the
        /// arguments rather than read back.
        /// </summary>
        public UserSessionData AddSession(int userId, string hostName, DateTime validUntil)
        {
            Guid sessionId = Guid.NewGuid();

            dataBaseCommandExecution.ExecuteCommand("core.addSession", new Dictionary<string, object>()
            {
                { "@Id", sessionId },
                { "@UserId", userId },
                { "@HostName", hostName },
                { "@ValidUntil", validUntil },
            });

            return new UserSessionData()
            {
                SessionId = sessionId,
                UserId = userId,
                HostName = hostName,
                ValidUntil = validUntil
            };
        }

        public UserSessionData GetSession(Guid sessionId)
        {
            using (var dataSet = dataBaseCommandExecution.QueryCommand("core.getSession", new Dictionary<string, object>()
            {
                { "@Id", sessionId },
            }))
            {
                if (dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1)
                {
                    return getUserSession(dataSet.Tables[0].Rows[0]);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The procedure must return exactly one row carrying _user_id and _host_name for the
        /// refresh to count; otherwise the session is treated as timed out and TimeoutException is
        /// thrown. The returned ValidUntil is the argument, not a value read back.
        /// </summary>
        public UserSessionData RefreshSession(Guid sessionId, DateTime currentTime, DateTime validUntil)
        {
            using (var dataSet = dataBaseCommandExecution.QueryCommand("core.refreshSession", new Dictionary<string, object>()
            {
                { "@Id", sessionId },
                { "@Now", currentTime },
                { "@ValidUntil", validUntil },
            }))
            {
                if (dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1)
                {
                    return new UserSessionData()
                    {
                        SessionId = sessionId,
                        UserId = (int)dataSet.Tables[0].Rows[0]["_user_id"],
                        HostName = (string)dataSet.Tables[0].Rows[0]["_host_name"],
                        ValidUntil = validUntil
                    };
                }
                else
                {
                    throw new TimeoutException("Session timed out");
                }
            }
        }

        /// <summary>
        /// Returns true only when the procedure returns exactly one row, which this method treats
        /// as a deleted session. No table, no row or several rows all give false.
        /// </summary>
        public bool DeleteSession(Guid sessionId)
        {
            using (var dataSet = dataBaseCommandExecution.QueryCommand("core.deleteSession", new Dictionary<string, object>()
            {
                { "@Id", sessionId },
            }))
            {
                return (dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1);
            }
        }

        /// <summary>
        /// Gets the name of the service.
        /// </summary>
        protected override string[] ServiceNames { get; } = { "welvanix.userManagement.userSessionStorage" };
    }
}
