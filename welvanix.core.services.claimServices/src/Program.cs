/*
 * Starts the claim services process as a MainProgram hosting IClaimServicesPlugin plugins.
 * GetInternalServices assembles the framework features the process runs with: shared service
 * clusters, then claim-specific services. It then binds four storage interfaces to external
 * feature names through the RPC reference registration found in that list. Finally it appends the
 * ProgramService.
 */
using welvanix.core.framework;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.claim;
using welvanix.core.framework.services.notificationDestinations;
using welvanix.core.framework.services.program;
using welvanix.core.framework.services.system;
using System.Collections.Generic;
using welvanix.core.framework.services.security.impersonation;

namespace welvanix.core.services.claimServices
{
	public sealed class Program : MainProgram<IClaimServicesPlugin>
	{
		/// <summary>
		/// The instance id is appended to the name, so instance 3 is named "ClaimServices 3", while
		/// the parameterless constructor uses plain "ClaimServices".
		/// </summary>
		public Program(int instanceId) : base("ClaimServices " + instanceId)
		{
		}

		public Program() : base("ClaimServices")
		{
		}

		/// <summary>
		/// Runs a single instance under the default name, and the command-line args are not passed
		/// on.
		/// </summary>
		public static void Main(string[] args)
		{
			new Program().Main();
		}

		protected override List<IFeature> GetInternalServices()
		{
			var services = new List<IFeature>();
			services.AddRange(FrameworkServiceClusters.CommonApplicationServices);
			services.AddRange(FrameworkServiceClusters.ProcessApplicationServices);
			services.AddRange(FrameworkServiceClusters.CommunicationServices);
			services.AddRange(FrameworkServiceClusters.TimeServices);
			services.AddRange(FrameworkServiceClusters.RemoteLoggingServices);
			services.AddRange(FrameworkServiceClusters.ScriptServices);
			services.Add(new StorageDependingProgramService());
			services.Add(new SystemHealthClientService(512));
			services.Add(new SystemControlService(512));
			services.Add(new ClaimCacheService());
			services.Add(new ThreadCredentialImpersonationService());
			services.Add(new ScriptNotificationDestinationService());

			// The lookup searches only the features added above, so the registration service must
			// come from one of them; moving this before the clusters would leave nothing to find.
			var rpcReferenceRegistration = services.GetService<IRpcExternalReferenceRegistration>(true);
			// Each storage interface is bound to a named external feature rather than to a service
			// in this list.
			rpcReferenceRegistration.RegisterExternalFeatureReference<IClaimStorage>("welvanix.services.storage.claim");
			rpcReferenceRegistration.RegisterExternalFeatureReference<ICredentialStorage>("welvanix.services.storage.credential");
			rpcReferenceRegistration.RegisterExternalFeatureReference<IConfigurationStorage>("welvanix.services.storage.configuration");
			rpcReferenceRegistration.RegisterExternalFeatureReference<IScriptStorage>("welvanix.services.storage.scripting");

			// Added after the registrations, as the last entry in the list.
			services.Add(new ProgramService(true));
			return services;
		}
	}
}
