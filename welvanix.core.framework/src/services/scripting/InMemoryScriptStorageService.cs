/*
 * Keeps scripts and script libraries in memory and exposes itself as an RPC feature when the
 * service loads. Standalone scripts, libraries and commands assembled from libraries each live in
 * their own map, and all three compare ids ignoring case. A script that is not stored directly is
 * built from a matching library command on first request and cached. Adding or removing a library
 * empties that cache, so later lookups rebuild from the current set of libraries. Execution
 * results are not stored: adding or deleting them does nothing, and reading them returns an empty
 * array.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.data.scripting.library;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.scripting;

namespace welvanix.core.framework.services.scripting
{
    public class InMemoryScriptStorageService : Service, IScriptStorage
    {
        [InjectedService(RunLevel.Load)]
        private IRpcFeatureRegistration rpcFeatureRegistration = null!;

        /// <summary>
        /// Scripts added directly by id; these take precedence over library commands with the same
        /// id.
        /// </summary>
        private readonly ConcurrentDictionary<string, ScriptData> scripts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Loaded libraries, keyed by their LibraryInformation.Id.
        /// </summary>
        private readonly ConcurrentDictionary<string, ScriptLibraryData> libraries = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cache of ScriptData built by findLibraryCommand, keyed by the requested id.
        /// </summary>
        private readonly ConcurrentDictionary<string, ScriptData> libraryScripts = new(StringComparer.OrdinalIgnoreCase);

        public virtual string[] GetScriptIds()
        {
            return scripts.Keys.ToArray();
        }

        public string[] GetScriptLibraryIds()
        {
            return libraries.Keys.ToArray();
        }

        public virtual void AddScript(ScriptData script)
        {
            // Assigning by key replaces any script already stored under the same id.
            scripts[script.Id] = script;
        }

        public virtual void AddScriptLibrary(byte[] scriptLibraryBytes)
        {
            var scriptLibrary = ScriptLibraryDataExtension.LoadScriptLibrary(ServiceManager, scriptLibraryBytes);
            if (scriptLibrary == null)
            {
                throw new Exception("Invalid script library data.");
            }
            libraries[scriptLibrary.LibraryInformation.Id] = scriptLibrary;
            // Cached commands may have been built from a replaced library, so the whole cache is
            // dropped.
            libraryScripts.Clear();
        }

        public virtual ScriptData GetScript(string scriptId)
        {
            if (scripts.TryGetValue(scriptId, out var script))
            {
                return script;
            }
            // If no library command matches, findLibraryCommand throws KeyNotFoundException and
            // nothing is cached for that id.
            return libraryScripts.GetOrAdd(scriptId, findLibraryCommand);
        }

        public ScriptLibraryInformationData? GetScriptLibraryInformation(string scriptLibraryId)
        {
            if (!libraries.TryGetValue(scriptLibraryId, out var scriptLibrary))
            {
                return null;
            }
            return scriptLibrary.LibraryInformation;
        }

        /// <summary>
        /// Builds a script for an id of the form "libraryId.commandId". For example, "tools.backup"
        /// matches library "tools" and command "backup"; the result holds the content of each file
        /// in FileIds, in order, with each followed by a line break, and then ExecuteScript.
        /// </summary>
        private ScriptData findLibraryCommand(string id)
        {
            foreach (var library in libraries.Values)
            {
                if (id.StartsWith(library.LibraryInformation.Id + ".", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var command in library.Commands)
                    {
                        // This comparison is ordinal and case-sensitive, unlike the prefix test
                        // above.
                        if (id.Equals(library.LibraryInformation.Id + "." + command.Id))
                        {
                            var commandText = new System.Text.StringBuilder();
                            foreach (var fileId in command.FileIds)
                            {
                                // First throws if a listed file id has no matching file in the
                                // library.
                                commandText.AppendLine(library.Files.First(file => file.Id.Equals(fileId)).Content);
                            }
                            if (!string.IsNullOrEmpty(command.ExecuteScript))
                            {
                                commandText.AppendLine(command.ExecuteScript);
                            }
                            return new ScriptData
                            {
                                Id = id,
                                Type = library.LibraryInformation.Type,
                                LibraryId = library.LibraryInformation.Id,
                                ScriptText = commandText.ToString(),
                                InitialScriptExecutionEnvironment = new()
                            };
                        }
                    }
                }
            }
            throw new System.Collections.Generic.KeyNotFoundException("No script command found with id '" + id + "'");
        }

        public virtual void DeleteScript(string scriptId)
        {
            scripts.TryRemove(scriptId, out var _);
        }

        public virtual void DeleteScriptLibrary(string scriptLibraryId)
        {
            libraries.TryRemove(scriptLibraryId, out var _);
            // Cleared for the same reason as in AddScriptLibrary.
            libraryScripts.Clear();
        }

        public virtual void AddScriptExecutionResult(ScriptExecutionResultData scriptExecutionResult)
        {
        }

        public virtual ScriptExecutionResultData[] GetScriptExecutionResults(string scriptId, int firstIndex, int count)
        {
            return Array.Empty<ScriptExecutionResultData>();
        }

        public virtual void DeleteScriptExecutionResults(string scriptId, Guid[] executionResultIds)
        {
        }

        protected override void Load()
        {
            base.Load();

            // The factory hands out this same instance to callers of the feature.
            rpcFeatureRegistration.RegisterRpcFeature("welvanix.services.storage.scripting", () => this, true, true);
        }
    }
}
