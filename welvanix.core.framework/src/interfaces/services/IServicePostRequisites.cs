/*
 * Returns the service types named as post-requisites for a given run level.
 */
using welvanix.core.framework.constants.services;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.interfaces.services
{
   public interface IServicePostRequisites
   {
      IEnumerable<Type> GetPostRequisiteServiceTypes(RunLevel runLevel);
   }
}
