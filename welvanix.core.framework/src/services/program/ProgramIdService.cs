/*
 * Builds a program identifier at Load from the host name, process id, app domain id and the
 * service manager's instance id, joined by underscores, for example "host_1234_1_0". It declares
 * IEnvironment as a Load prerequisite so that service is available when the id is built.
 */
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.services;

using System;
using System.Collections.Generic;

namespace welvanix.core.framework.services.program
{
    /// <summary>
    /// Implementation of an unique program id. Current value combination of:
    ///  * host name
    ///  * process id
    ///  * application domain id.
    /// </summary>
    public sealed class ProgramIdService : Service, IServicePreRequisites, IProgramId
    {
        /// <summary>
        /// Null until Load has run.
        /// </summary>
        public string Id { get; private set; } = null!;

        public IEnumerable<Type>? GetPreRequisiteServiceInterfaceTypes(RunLevel runLevel)
        {
            // Only Load has a prerequisite; every other run level returns null.
            return runLevel switch
            {
                RunLevel.Load => new[] { typeof(IEnvironment) },
                _ => null
            };
        }

        public override IEnumerable<Type> GetImplementedFeatures()
        {
            return new[] { typeof(IProgramId) };
        }

        protected override void Load()
        {
            base.Load();

            this.Id = this.GetDependentService<IEnvironment>().HostName + "_" + this.GetDependentService<IEnvironment>().ProcessId + "_" + this.GetDependentService<IEnvironment>().AppDomainId + "_" + this.ServiceManager.InstanceId;
        }
    }
}
