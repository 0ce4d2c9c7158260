/*
 * Service lifecycle: Start receives the ServiceManager. Stop and Kill end the service.
 */
using System;

namespace welvanix.core.framework.services.program
{
	public interface IMicroService : IDisposable
	{
		#region methods
		void Start(ServiceManager serviceManager);
		void Stop();
		void Kill();
		#endregion
	}
}
