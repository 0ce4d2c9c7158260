/*
 * Describes a program host exposing a ServiceManager, with Initialize, Run, Shutdown, a combined
 * Main entry and ShowProgress. Initialize and Main each accept two optional callbacks over the
 * feature list, named for before and after service setup. Initialize reports its outcome as a
 * bool.
 */
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.interfaces.program
{
   public interface IMainProgram
   {
      ServiceManager ServiceManager { get; }

      void ShowProgress(int value, int max);
      bool Initialize(Action<List<IFeature>> preServiceCustomization = null, Action<List<IFeature>> postServiceCustomization = null);
      void Run();
      void Shutdown();
      void Main(Action<List<IFeature>> preServiceCustomization = null, Action<List<IFeature>> postServiceCustomization = null);
   }
}
