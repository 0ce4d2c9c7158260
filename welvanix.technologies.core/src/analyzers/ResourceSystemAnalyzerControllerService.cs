/*
 * Extends the analyzer loading service with a registration step. At the Register run level, it
 * records each loaded analyzer definition's information in the injected registry under its
 * analyzer id.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.technologies.core.interfaces.analysis;

namespace welvanix.technologies.core.analyzers
{
   public abstract class ResourceSystemAnalyzerControllerService : ResourceSystemAnalyzerService
   {
      #region Fields

      [InjectedService(RunLevel.Register)] protected IAnalyzerInformationRegistry analyzerInformationRegistry = default!;

      #endregion

      #region Construction

      #endregion

      #region Methods

      protected override void Register()
      {
         // The base registration runs first; the definitions used here were loaded at the earlier
         // Load run level.
         base.Register();

         foreach (var analyzerDefinition in AnalyzerDefinitions)
         {
            analyzerInformationRegistry.RegisterAnalyzer(analyzerDefinition.Information.AnalyzerId, analyzerDefinition.Information);
         }
      }

      #endregion
   }
}
