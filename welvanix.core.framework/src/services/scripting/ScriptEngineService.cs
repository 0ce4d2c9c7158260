/*
 * Base for script engine services: each subclass reports an engine Type and creates sessions for
 * it. On Load it registers itself with the injected IScriptExecution, so scripts of that Type are
 * routed to it.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.scripting;
using System.Security;

namespace welvanix.core.framework.services.scripting
{
    public abstract class ScriptEngineService : Service, IScriptEngine
    {
        [InjectedService(RunLevel.Load)] private IScriptExecution scriptExecution;

        public abstract int Type { get; }

        public abstract IScriptExecutionSession CreateSession(ServiceManager serviceManager, string userName,
            SecureString password, string host);

        protected override void Load()
        {
            base.Load();

            scriptExecution.RegisterScriptEngine(this);
        }
    }
}
