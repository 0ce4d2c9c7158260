/*
 * Reads JSON command collections from up to four "sql" directories during instantiation and
 * registers their commands with the shared command collection. Each existing directory is searched
 * recursively for *.json files, and each file is read as a signed JSON collection. A command with
 * no inline SQL text but a referenced file name gets its text from that signed file, resolved
 * against the directory being scanned. The commands of each file are then registered, one file at
 * a time.
 */
namespace welvanix.core.framework.services.database
{
    using System.IO;
    using welvanix.core.framework.attributes;
    using welvanix.core.framework.constants.services;
    using welvanix.core.framework.data.database;
    using welvanix.core.framework.extensions;
    using welvanix.core.framework.interfaces.database;
    using welvanix.core.framework.interfaces.environment;
    using welvanix.core.framework.interfaces.io;
    using welvanix.core.framework.interfaces.serialization;
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    public sealed class DataBaseCommandCollectionLoaderService : Service
    {
        [InjectedService(RunLevel.Instantiate)] private IApplicationPath applicationPath;
        [InjectedService(RunLevel.Instantiate)] private IFileSystem fileSystem;
        [InjectedService(RunLevel.Instantiate)] private IDataBaseCommandCollection dataBaseCommandCollection;
        [InjectedService(RunLevel.Instantiate)] private IObjectSerializer objectSerializer;

        protected override void Instantiate()
        {
            base.Instantiate();

            // The set compares paths ignoring case, so if two locations resolve to the same string
            // (for example equal binary and configuration paths), that directory is scanned only
            // once and its commands are not registered twice.
            HashSet<string> commandsDirectories = new(StringComparer.OrdinalIgnoreCase)
            {
                Path.Combine(applicationPath.InstallationBinaryPath, "sql"),
                Path.Combine(applicationPath.InstallationConfigurationPath, "sql"),
                Path.Combine(applicationPath.MachineConfigurationPath, "sql"),
            };
            // The directory of the running assembly; when Path.GetDirectoryName yields null or
            // empty, this extra location is skipped.
            var executionDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrEmpty(executionDirectory))
                commandsDirectories.Add(Path.Combine(executionDirectory, "sql"));

            foreach (var commandsDirectory in commandsDirectories)
                loadCommands(commandsDirectory);
        }

        private void loadCommands(string commandsDirectory)
        {
            // A directory that does not exist is skipped without error.
            if (fileSystem.DirectoryExists(commandsDirectory))
                foreach (var commandsFile in fileSystem.GetFiles(commandsDirectory, "*.json", SearchOption.AllDirectories))
                {
                    var commandCollection = fileSystem.ReadSignedJsonFile<DataBaseCommandCollectionData>(ServiceManager, commandsFile);
                    // A "/" in the file name becomes the platform separator, so collections can
                    // use forward slashes. A command that already has text, or whose file does not
                    // exist, keeps its text unchanged.
                    foreach (var command in commandCollection.Commands)
                        if (string.IsNullOrEmpty(command.SqlCommandText) && !string.IsNullOrEmpty(command.SqlCommandFileName) && fileSystem.FileExists(Path.Combine(commandsDirectory, command.SqlCommandFileName.Replace('/', Path.DirectorySeparatorChar))))
                            command.SqlCommandText = fileSystem.ReadSignedFile(ServiceManager, Path.Combine(commandsDirectory, command.SqlCommandFileName.Replace('/', Path.DirectorySeparatorChar)), true);
                    // Registration happens per JSON file, after all SQL files referenced by that
                    // collection have been read.
                    dataBaseCommandCollection.RegisterCommands(commandCollection.Commands);
                }
        }
    }
}
