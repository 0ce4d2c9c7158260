using System.Threading;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.services;

namespace welvanix.suite.webApi.services
{
    /// <summary>
    /// This class provides a program service that aborts the current run level and shuts down the web API when a shutdown is initiated.
    /// </summary>
    public sealed class WebApiProgramService : Service, IProgram
    {
        [InjectedService(runLevel: RunLevel.Load)]
        private IThreadCreator threadCreator;
        
        public bool IsServiceProgram => false;

        public void InitiateShutdown()
        {
            base.LogInfo("Initiating shutdown!");
            ServiceManager.AbortRunLevel();
            threadCreator.CreateThread(WebApiApplication.ShutDownWebApi, true, ThreadPriority.Normal, "WebApiProgramService ShutDown").Start();
        }
    }
}
