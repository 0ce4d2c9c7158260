/*
 * Reports component health as an integer severity with a localized message and a details
 * dictionary keyed by int, either all together or message and details separately.
 */
using welvanix.core.framework.data.localization;
using welvanix.core.framework.interfaces.services;
using System.Collections.Generic;

namespace welvanix.core.framework.interfaces.system
{
   public interface ISystemHealthClient : IFeature
   {
      void SetComponentHealth(int severity, LanguageStringData message, Dictionary<int, object> details);
      void SetComponentHealthMessage(int severity, LanguageStringData message);
      void SetComponentHealthDetails(Dictionary<int, object> details);
   }
}
