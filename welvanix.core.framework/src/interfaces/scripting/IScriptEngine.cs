/*
 * Describes a script engine identified by an integer Type, whose CreateSession opens a disposable
 * session for a user name, SecureString password and host.
 */
using welvanix.core.framework.services;
using System;
using System.Security;

namespace welvanix.core.framework.interfaces.scripting
{
   public interface IScriptEngine
   {
      int Type { get; }

      IScriptExecutionSession CreateSession(ServiceManager serviceManager, string userName, SecureString password, string host);
   }
}
