/*
 * Returns the service interface types named as pre-requisites for a given run level.
 */
using welvanix.core.framework.constants.services;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.interfaces.services
{
   public interface IServicePreRequisites
   {
      IEnumerable<Type> GetPreRequisiteServiceInterfaceTypes(RunLevel runLevel);
   }
}
