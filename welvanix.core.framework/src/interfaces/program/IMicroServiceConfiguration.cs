/*
 * Lets a caller register a handler taking an array of MicroServiceStartInfoData as the
 * configuration-changed callback.
 */
using welvanix.core.framework.data.program;
using welvanix.core.framework.interfaces.services;
using System;

namespace welvanix.core.framework.interfaces.program
{
   public interface IMicroServiceConfiguration : IFeature
   {
      void RegisterConfigurationChangedHandler(Action<MicroServiceStartInfoData[]> onConfigurationChanged);
   }
}
