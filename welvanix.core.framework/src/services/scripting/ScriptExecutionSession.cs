/*
 * Base for engine sessions: it stores the service manager, user name, password and host passed at
 * construction, for subclasses to use when connecting and running scripts. Dispose does nothing
 * here, so a subclass that holds resources overrides it, as the PowerShell session does.
 */
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.interfaces.scripting;
using System;
using System.Security;

namespace welvanix.core.framework.services.scripting
{
    public abstract class ScriptExecutionSession : IScriptExecutionSession
    {
        protected ScriptExecutionSession(ServiceManager serviceManager, string userName, SecureString password,
            string host)
        {
            Host = host;
            ServiceManager = serviceManager;
            UserName = userName;
            Password = password;
        }

        protected ServiceManager ServiceManager { get; }
        protected string UserName { get; }
        protected SecureString Password { get; }
        protected string Host { get; }

        public abstract ScriptExecutionResultData ExecuteScript(ScriptData script, ScriptExecutionData scriptExecution,
            Action<string> outputProcessor = null);

        public virtual void Dispose()
        {
        }
    }
}
