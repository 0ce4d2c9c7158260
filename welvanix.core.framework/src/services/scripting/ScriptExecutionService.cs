/*
 * Runs stored scripts through registered engines and keeps a cache of idle sessions matched by
 * credential id, host and script type. ExecuteScript loads the script, picks the engine by type,
 * and takes a matching session out of the cache or creates one under impersonation. After the run
 * the session goes back into the cache with a fresh timestamp. A handler registered at Startup
 * disposes idle sessions on the thread pool, and Exit disposes whatever is still cached. Taking a
 * session out of the list while it runs stops two callers from using the same session at once.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.services.threads;
using welvanix.core.framework.stuff;
using System;
using System.Collections.Generic;
using System.Security;

namespace welvanix.core.framework.services.scripting
{
    public sealed class ScriptExecutionService : Service, IScriptExecution, IFeature
    {
        /// <summary>
        /// Keyed by IScriptEngine.Type; registering a second engine with the same Type replaces the
        /// first.
        /// </summary>
        private readonly Dictionary<int, IScriptEngine> scriptEngines = new Dictionary<int, IScriptEngine>();

        /// <summary>
        /// Holds only idle sessions, and every access locks the list itself. It can hold several
        /// entries with the same key, since each session is added back after its run.
        /// </summary>
        private readonly List<ExecutionSessionCacheEntry> sessionCache = new List<ExecutionSessionCacheEntry>();

        private int removeOldSessionsIntervalHandle;

        [InjectedService(RunLevel.Startup)] private IScriptStorage scriptStorage;

        [InjectedService(RunLevel.Startup)] private IThreadCredentialImpersonation threadCredentialImpersonation;

        [InjectedService(RunLevel.Startup)] private ICurrentTime currentTime;

        [InjectedService(RunLevel.Startup)] private IIntervalElapsed intervalElapsed;

        [InjectedService(RunLevel.Startup)] private IThreadPool threadPool;

        public void RegisterScriptEngine(IScriptEngine scriptEngine)
        {
            scriptEngines[scriptEngine.Type] = scriptEngine;
        }

        public ScriptExecutionResultData ExecuteScript(ScriptExecutionData scriptExecution, bool saveResult = true,
            Action<string> outputProcessor = null)
        {
            ScriptExecutionResultData scriptExecutionResult = null;
            var script = scriptStorage.GetScript(scriptExecution.ScriptId);

            if (script != null)
            {
                // Exit code 5 marks a script type with no registered engine; no session is made,
                // and the result is still saved when saveResult is true.
                if (!scriptEngines.TryGetValue(script.Type, out var scriptEngine))
                    scriptExecutionResult = new ScriptExecutionResultData
                    {
                        ScriptId = scriptExecution.ScriptId,
                        ExitCode = 5
                    };
                else
                {
                    ExecutionSessionCacheEntry executionSession = null;

                    lock (sessionCache)
                    {
                        // The first match wins; the entry is removed just before break, so the
                        // enumerator is never advanced over the changed list.
                        foreach (var entry in sessionCache)
                            if (entry.CredentialId == scriptExecution.CredentialId &&
                                string.Equals(entry.Host, scriptExecution.Host, StringComparison.OrdinalIgnoreCase) &&
                                entry.ScriptType == script.Type)
                            {
                                executionSession = entry;

                                sessionCache.Remove(entry);

                                break;
                            }
                    }

                    // A CredentialId of zero or less means no stored credential, leaving userName
                    // and password null.
                    var credential = scriptExecution.CredentialId > 0
                        ? ServiceManager?.GetFeature<ICredentialStorage>().GetCredential(scriptExecution.CredentialId)
                        : null;

                    var userName = credential != null
                        ? string.IsNullOrEmpty(credential.AccountReferenceClaim)
                            ? credential.AccountReferenceId
                            : credential.AccountReferenceClaim
                              + "\\" + credential.AccountReferenceId
                        : null;

                    // The stored password is resolved with the ICertificates feature and then
                    // converted to a SecureString for the session.
                    var password = credential?.Password?.GetPassword(ServiceManager.GetFeature<ICertificates>())
                        .ToSecureString();

                    // Impersonation covers both session creation and the script run;
                    // EmptyDisposable keeps the using block uniform when no credential applies.
                    using (scriptExecution.CredentialId <= 0
                               ? new EmptyDisposable()
                               : threadCredentialImpersonation.Impersonate(scriptExecution.CredentialId,
                                   scriptExecution.LoginType))
                    {
                        if (executionSession == null)
                        {
                            IScriptExecutionSession session = null;

                            // Any failure to create a session returns null, with nothing cached
                            // and no result saved.
                            try
                            {
                                if (scriptEngine != null)
                                {
                                    session = scriptEngine.CreateSession(ServiceManager, userName, password,
                                        scriptExecution.Host);

                                    if (session == null)
                                    {
                                        LogWarning("ScriptExecutionService - Try to create a session failed");
                                        return null;
                                    }
                                }
                                else
                                {
                                    LogError("ScriptExecutionService - script engine is null no script can execute!");
                                    return null;
                                }
                            }
                            catch (Exception e)
                            {
                                LogError("ScriptExecutionService - Exception: " + e.Message);
                                return null;
                            }

                            executionSession = new ExecutionSessionCacheEntry
                            {
                                CredentialId = scriptExecution.CredentialId,
                                ScriptType = script.Type,
                                Host = scriptExecution.Host,
                                Session = session
                            };
                        }

                        // The finally block returns the session to the cache even when
                        // ExecuteScript throws; the exception still reaches the caller and no
                        // result is saved.
                        try
                        {
                            scriptExecutionResult =
                                executionSession.Session.ExecuteScript(script, scriptExecution, outputProcessor);
                        }
                        finally
                        {
                            // This timestamp is what removeOldSessions compares against to decide
                            // when a session has been idle too long.
                            executionSession.LastExecutionTime = currentTime.GetCurrentUtcTime();

                            lock (sessionCache)
                            {
                                sessionCache.Add(executionSession);
                            }
                        }
                    }
                }
            }

            // Only produced results are saved; paths that return null save nothing.
            if (scriptExecutionResult != null && saveResult)
                scriptStorage.AddScriptExecutionResult(scriptExecutionResult);

            return scriptExecutionResult;
        }

        protected override void Startup()
        {
            base.Startup();

            removeOldSessionsIntervalHandle =
                intervalElapsed.RegisterIntervalElapsedHandler(10, removeOldSessions);
        }

        protected override void Exit()
        {
            // Disposes only the sessions currently in the cache, under the same lock ExecuteScript
            // uses.
            lock (sessionCache)
            {
                foreach (var session in sessionCache) session.Session.Dispose();

                sessionCache.Clear();
            }

            base.Exit();
        }

        private void removeOldSessions(DateTime lastIntervalTime, DateTime now)
        {
            lock (sessionCache)
            {
                // Iterates a copy so entries can be removed inside the loop. Minutes is the
                // minutes component of the idle time, so 90 seconds gives 1 and is evicted, while
                // 30 seconds gives 0 and is kept.
                foreach (var entry in sessionCache.ToArray())
                    if (now.Subtract(entry.LastExecutionTime).Minutes >= 1)
                    {
                        sessionCache.Remove(entry);

                        // Disposal is queued to the thread pool so a slow runspace shutdown does
                        // not run while the cache lock is held; exceptions from Dispose are
                        // swallowed.
                        threadPool.QueueUserWorkItem(cacheEntry =>
                        {
                            try
                            {
                                cacheEntry.Session.Dispose();
                            }
                            catch
                            {
                                // ignored
                            }
                        }, entry, ThreadPoolService.Priority.Normal);
                    }
            }
        }

        #region Nested type: ExecutionSessionCacheEntry

        /// <summary>
        /// One cached session together with the key it was created for and the time its last run
        /// finished.
        /// </summary>
        private sealed class ExecutionSessionCacheEntry
        {
            public int ScriptType { get; set; }

            public string Host { get; set; }

            public int CredentialId { get; set; }

            public DateTime LastExecutionTime { get; set; }

            public IScriptExecutionSession Session { get; set; }
        }

        #endregion
    }
}
