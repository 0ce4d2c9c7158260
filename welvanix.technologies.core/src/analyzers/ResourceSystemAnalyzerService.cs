/*
 * Loads analyzer definitions from JSON files during the service's Load stage and stores those that
 * pass filtering in AnalyzerDefinitions, which subclasses read at later run levels. Only the top
 * level of etc/analyzers under the installation binary path is read. If that directory is missing,
 * the array stays empty. A file that fails to deserialize is dropped instead of stopping the load.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.analyzer;
using System;
using System.IO;
using System.Linq;

namespace welvanix.technologies.core.analyzers
{
   public abstract class ResourceSystemAnalyzerService : Service
   {
      #region Properties

      protected AnalyzerDefinitionData[] AnalyzerDefinitions { get; private set; } = new AnalyzerDefinitionData[0];

      #endregion

      #region Fields

      [InjectedService(RunLevel.Load)] protected IApplicationPath applicationPath = default!;
      [InjectedService(RunLevel.Load)] protected IFileSystem fileSystem = default!;
      [InjectedService(RunLevel.Load)] protected IObjectSerializer objectSerializer = default!;

      #endregion

      #region Construction

      #endregion

      #region Methods

      protected override void Load()
      {
         base.Load();
         // For example, an installation binary path of /opt/app gives /opt/app/etc/analyzers.
         var analyzerPath = Path.Combine(applicationPath.InstallationBinaryPath, "etc", "analyzers");

         if (fileSystem.DirectoryExists(analyzerPath))
         {
            var analyzerFiles = fileSystem.GetFiles(analyzerPath, "*.json", SearchOption.TopDirectoryOnly);
            AnalyzerDefinitions = analyzerFiles
                                  .Select(fileName => fileSystem.ReadAllText(fileName))
                                  .Select(fileContent =>
                                          {
                                             try
                                             {
                                                return objectSerializer.Deserialize<AnalyzerDefinitionData>(fileContent);
                                             }
                                             catch
                                             {
                                                // The null marks a file that could not be parsed;
                                                // the Where clause below removes it.
                                                return null!;
                                             }
                                          })
                                  .Where(definition => definition?.TechnologyIds?.Any(id => id > 0) == true && HandleAnalyzerDefinition(definition))
                                  .ToArray();
         }
      }

      protected virtual Boolean HandleAnalyzerDefinition(AnalyzerDefinitionData? analyzerDefinition)
      {
         // Besides a non-empty TechnologyIds list, the base rule also requires at least one
         // resource object type.
         if (analyzerDefinition == null || analyzerDefinition.TechnologyIds == null || analyzerDefinition.TechnologyIds.Length == 0 || analyzerDefinition.ResourceObjectTypes == null || analyzerDefinition.ResourceObjectTypes.Length == 0)
         {
            return false;
         }

         return true;
      }

      #endregion
   }
}
