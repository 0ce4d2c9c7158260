/*
 * Stores scripts, script libraries and script execution results through named database procedures,
 * mapping between the data objects and result rows. Script code, initial execution environments,
 * execution environments, outputs and results are serialized where needed and enciphered with the
 * ServiceName constant before writing, then deciphered with the same constant when read back.
 * AddScriptLibrary unpacks a library archive, turns each of its commands into a script through
 * AddScript, and only then writes the library record. Single-item reads return null when the
 * procedure yields no matching row, and list reads return an empty array when there are no rows.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.data.scripting.library;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.services;
using welvanix.core.storages.mssql.extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace welvanix.core.storages.mssql.services
{
    /// <summary>
    /// The members dataBaseCommandExecution, cipher, objectSerializer and currentTime, and the
    /// CastValue and logging helpers, are not declared in this class and are inherited from
    /// MsSqlCoreBaseStorageService.
    /// </summary>
    public sealed class MsSqlScriptStorageService:
        MsSqlCoreBaseStorageService,
        IScriptStorage
    {
        /// <summary>
        /// Writes and reads pass this same constant to the cipher, so the value used when a row was
        /// stored is the one used to decipher it later; keep it stable for as long as stored data
        /// must stay readable.
        /// </summary>
        private const string ServiceName = "welvanix.storages.script.mssql";

        /// <summary>
        /// Gets scripts.
        /// </summary>
        /// <returns>
        /// The script ids.
        /// </returns>
        public string[] GetScriptIds()
        {
            // No parameters are sent, and the first result table is read directly, so the
            // procedure must return at least one table; ids come back in the row order the
            // procedure gives.
            using (var dataSet = dataBaseCommandExecution.QueryCommand("core.getScriptIds", null))
            {
                List<string> scriptIds = new List<string>();
                foreach (DataRow dataRow in dataSet.Tables[0].Rows)
                {
                    // Each row contributes its _script_name column, and the direct cast expects a
                    // string in every row.
                    scriptIds.Add((string)dataRow["_script_name"]);
                }
                return scriptIds.ToArray();
            }
        }

        /// <summary>
        /// Gets script libraries.
        /// </summary>
        /// <returns>
        /// The script library ids.
        /// </returns>
        public string[] GetScriptLibraryIds()
        {
            // Same pattern as GetScriptIds, but library ids come from the _id column of the first
            // result table.
            using (var dataSet = dataBaseCommandExecution.QueryCommand("core.getScriptLibraryIds", null))
            {
                List<string> scriptLibraryIds = new List<string>();
                foreach (DataRow dataRow in dataSet.Tables[0].Rows)
                {
                    scriptLibraryIds.Add((string)dataRow["_id"]);
                }
                return scriptLibraryIds.ToArray();
            }
        }

        /// <summary>
        /// Adds a script to the storage.
        /// </summary>
        /// <param name="script">
        /// The script.
        /// </param>
        public void AddScript(ScriptData script)
        {
            // The stored write time comes from currentTime at the moment of the call, not from
            // script.EditTime, so an EditTime set by the caller (as AddScriptLibrary does) is not
            // what gets written. A null LibraryId becomes DBNull so the column is written as SQL
            // NULL. The initial environment is cast to Dictionary<string, object> before
            // serializing, so a non-null value of any other type throws InvalidCastException here;
            // the serialized environment and the script text are both enciphered.
            dataBaseCommandExecution.ExecuteCommand("core.addScript", new Dictionary<string, object>()
            {
                { "@ScriptName", script.Id },
                { "@LastWriteTime", currentTime.GetCurrentUtcTime().ToSqlDateTime() },
                { "@AuthorUserId", script.AuthorId },
                { "@Type", script.Type },
                { "@LibraryId", script.LibraryId ?? (object)(DBNull.Value) },
                { "@InitialExecEnv", cipher.CipherString(ServiceName, objectSerializer.Serialize<Dictionary<string, object>>((Dictionary<string, object>)script.InitialScriptExecutionEnvironment, false)) },
                { "@Code", cipher.CipherString(ServiceName, script.ScriptText) }
            });
        }

        /// <summary>
        /// Adds a script library archive to the storage.
        /// </summary>
        /// <param name="scriptLibraryBytes">
        /// The script library archive bytes.
        /// </param>
        public void AddScriptLibrary(byte[] scriptLibraryBytes)
        {
            // The archive is parsed first, and its commands, files and library information drive
            // everything below.
            var loadedScriptLibraryData = ServiceManager.LoadScriptLibrary(scriptLibraryBytes);

            // script executions

            foreach (var scriptLibraryCommandData in loadedScriptLibraryData.Commands)
            {
                // Each command becomes one script: its referenced files' contents in FileIds
                // order, each followed by a line break, then its ExecuteScript if present. For
                // example, FileIds [a, b] with ExecuteScript "run()" gives a's content, newline,
                // b's content, newline, run(), newline.
                StringBuilder scriptTextBuilder = new StringBuilder();
                foreach (var fileId in scriptLibraryCommandData.FileIds)
                {
                    // This is a linear search for each referenced id, and the first file whose Id
                    // equals fileId wins. An id referenced twice in FileIds is appended twice.
                    ScriptLibraryFileData libraryFileData = loadedScriptLibraryData.Files.FirstOrDefault((file) => file.Id.Equals(fileId));
                    if (libraryFileData == null)
                    {
                        // An unresolved reference is logged and skipped rather than aborting the
                        // load, so the script is still stored without that file's content.
                        LogWarning("Warning while loading script library " + loadedScriptLibraryData.LibraryInformation.Id + ": referenced file with id " + fileId + " is not part of the library.");
                    }
                    else
                    {
                        scriptTextBuilder.AppendLine(libraryFileData.Content);
                    }
                }
                // A null or empty ExecuteScript adds nothing, which leaves a script made only of
                // file contents.
                if (!string.IsNullOrEmpty(scriptLibraryCommandData.ExecuteScript))
                {
                    scriptTextBuilder.AppendLine(scriptLibraryCommandData.ExecuteScript);
                }
                // The script id is the library id and the command id joined by a dot; for example,
                // library "tools" with command "backup" gives "tools.backup". Every library script
                // gets AuthorId 0 and an empty environment. Scripts are written one by one before
                // the library row, so if a write fails partway, the scripts already written stay
                // and this call does not write the library row.
                AddScript(new ScriptData()
                {
                    Id = loadedScriptLibraryData.LibraryInformation.Id + "." + scriptLibraryCommandData.Id,
                    Type = loadedScriptLibraryData.LibraryInformation.Type,
                    LibraryId = loadedScriptLibraryData.LibraryInformation.Id,
                    EditTime = loadedScriptLibraryData.LibraryInformation.BuildTime,
                    AuthorId = 0,
                    InitialScriptExecutionEnvironment = new Dictionary<string, object>(),
                    ScriptText = scriptTextBuilder.ToString()
                });
            }

            // script library

            dataBaseCommandExecution.ExecuteCommand("core.addScriptLibrary", new Dictionary<string, object>()
            {
                { "@Id", loadedScriptLibraryData.LibraryInformation.Id },
                { "@Name", loadedScriptLibraryData.LibraryInformation.Name ?? (object)(DBNull.Value) },
                { "@Description", loadedScriptLibraryData.LibraryInformation.Description ?? (object)(DBNull.Value) },
                { "@ProductId", loadedScriptLibraryData.LibraryInformation.ProductId ?? (object)(DBNull.Value) },
                { "@Version", loadedScriptLibraryData.LibraryInformation.Version ?? (object)(DBNull.Value) },
                { "@Vendor", loadedScriptLibraryData.LibraryInformation.Vendor ?? (object)(DBNull.Value) },
                { "@Type", loadedScriptLibraryData.LibraryInformation.Type },
                { "@Runtime", loadedScriptLibraryData.LibraryInformation.Runtime ?? (object)(DBNull.Value) },
                { "@BuildTime", loadedScriptLibraryData.LibraryInformation.BuildTime.ToSqlDateTime() }
            });
        }

        /// <summary>
        /// Gets a script from the storage.
        /// </summary>
        /// <param name="scriptId">
        /// The script id.
        /// </param>
        /// <returns>
        /// The script or <see langword="null"/> if not found.
        /// </returns>
        public ScriptData GetScript(string scriptId)
        {
            // Looks up the script by the same name that AddScript stored as @ScriptName.
            using (var dataSet = dataBaseCommandExecution.QueryCommand("core.getScript", new Dictionary<string, object>()
            {
                { "@ScriptName", scriptId }
            }))
            {
                // No table or no row means the script does not exist. If several rows come back,
                // only the first is read.
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                {
                    var script = dataSet.Tables[0].Rows[0];
                    // Id is taken from the argument rather than the row. The environment and code
                    // are deciphered with ServiceName, and the environment is deserialized back
                    // into a Dictionary<string, object>, reversing the steps in AddScript.
                    return new ScriptData()
                    {
                        Id = scriptId,
                        Version = CastValue<int>(script["_version"]),
                        EditTime = CastValue<DateTime>(script["_last_write_time"]),
                        AuthorId = CastValue<int>(script["_author_user_id"]),
                        Type = CastValue<int>(script["_type"]),
                        LibraryId = CastValue<string>(script["_library_id"]),
                        InitialScriptExecutionEnvironment = objectSerializer.Deserialize<Dictionary<string, object>>(cipher.DecipherString(ServiceName, CastValue<string>(script["_initial_exec_env"])), false),
                        ScriptText = cipher.DecipherString(ServiceName, CastValue<string>(script["_code"]))
                    };
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets script library information.
        /// </summary>
        /// <param name="scriptLibraryId">
        /// The script library id.
        /// </param>
        /// <returns>
        /// The script library information or <see langword="null"/> if not found.
        /// </returns>
        public ScriptLibraryInformationData GetScriptLibraryInformation(string scriptLibraryId)
        {
            // Queries by the library id that AddScriptLibrary wrote as @Id and used as the prefix
            // of its scripts' ids.
            using (var dataSet = dataBaseCommandExecution.QueryCommand("core.getScriptLibraryInformation", new Dictionary<string, object>()
            {
                { "@LibraryId", scriptLibraryId }
            }))
            {
                // A missing table or row yields null, and any extra rows are ignored.
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                {
                    var script = dataSet.Tables[0].Rows[0];
                    // Id comes from the argument, and every other field is read from the first
                    // row, with Type converted to int and BuildTime to DateTime.
                    return new ScriptLibraryInformationData()
                    {
                        Id = scriptLibraryId,
                        Name = CastValue<string>(script["_Name"]),
                        Description = CastValue<string>(script["_description"]),
                        ProductId = CastValue<string>(script["product_id"]),
                        Version = CastValue<string>(script["_version"]),
                        Vendor = CastValue<string>(script["_vendor"]),
                        Type = CastValue<int>(script["_type"]),
                        Runtime = CastValue<string>(script["_runtime"]),
                        BuildTime = CastValue<DateTime>(script["_build_time"])
                    };
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Deletes a script from the storage.
        /// </summary>
        /// <param name="scriptId">
        /// The script id.
        /// </param>
        public void DeleteScript(string scriptId)
        {
            // Removes the script by the same name used as @ScriptName when adding. Nothing is
            // returned, so a script that does not exist is not reported here.
            dataBaseCommandExecution.ExecuteCommand("core.deleteScript", new Dictionary<string, object>()
            {
                { "@ScriptName", scriptId }
            });
        }

        /// <summary>
        /// Deletes a script library from the storage.
        /// </summary>
        /// <param name="scriptLibraryId">
        /// The script library id.
        /// </param>
        public void DeleteScriptLibrary(string scriptLibraryId)
        {
            // Only the library id is sent, so whatever happens to the scripts whose ids carry this
            // library id is left to the procedure.
            dataBaseCommandExecution.ExecuteCommand("core.deleteScriptLibrary", new Dictionary<string, object>()
            {
                { "@LibraryId", scriptLibraryId }
            });
        }

        /// <summary>
        /// Adds a script result to the storage.
        /// </summary>
        /// <param name="scriptExecutionResult">
        /// The result of a script execution.
        /// </param>
        public void AddScriptExecutionResult(ScriptExecutionResultData scriptExecutionResult)
        {
            // The end time is not held on the result object; it is computed as StartTime plus
            // ExecutionTime, and GetScriptExecutionResults turns it back into a duration. For
            // example, a start of 12:00:00 with an ExecutionTime of 90 seconds stores an end of
            // 12:01:30. Output and ErrorOutput are serialized and then enciphered, and the
            // environment must be a Dictionary<string, object> for the cast to succeed.
            dataBaseCommandExecution.ExecuteCommand("core.addScriptExecutionResult", new Dictionary<string, object>()
            {
                { "@ScriptName", scriptExecutionResult.ScriptId },
                { "@ResultId", scriptExecutionResult.Id },
                { "@ExecutionEnvironment", cipher.CipherString(ServiceName, objectSerializer.Serialize<Dictionary<string, object>>((Dictionary<string, object>)scriptExecutionResult.ExecutionEnvironment, false)) },
                { "@ExecutionStartTime", scriptExecutionResult.StartTime.ToSqlDateTime() },
                { "@ExecutionEndTime", scriptExecutionResult.StartTime.Add(scriptExecutionResult.ExecutionTime).ToSqlDateTime() },
                { "@ExecutionHost", scriptExecutionResult.Host },
                { "@ExecutionUser", scriptExecutionResult.User },
                { "@Output", cipher.CipherString(ServiceName, objectSerializer.Serialize(scriptExecutionResult.Output, false)) },
                { "@ErrorOutput", cipher.CipherString(ServiceName, objectSerializer.Serialize(scriptExecutionResult.ErrorOutput, false)) },
                { "@NativeErrorCode", scriptExecutionResult.NativeErrorCode },
                { "@ExitCode", scriptExecutionResult.ExitCode },
                { "@Result", cipher.CipherString(ServiceName, scriptExecutionResult.Result) }
            });
        }

        /// <summary>
        /// Gets a range of script results.
        /// </summary>
        /// <param name="scriptId">
        /// The script id.
        /// </param>
        /// <param name="firstIndex">
        /// The first index.
        /// </param>
        /// <param name="count">
        /// The number of results to return.
        /// </param>
        /// <returns>
        /// The script result.
        /// </returns>
        public ScriptExecutionResultData[] GetScriptExecutionResults(string scriptId, int firstIndex, int count)
        {
            // FirstIndex and Count are passed straight to the procedure, which does the paging; no
            // range check happens in this method.
            using (var dataSet = dataBaseCommandExecution.QueryCommand("core.getScriptExecutionResults", new Dictionary<string, object>()
            {
                { "@ScriptName", scriptId },
                { "@FirstIndex", firstIndex },
                { "@Count", count }
            }))
            {
                List<ScriptExecutionResultData> results = new List<ScriptExecutionResultData>();
                // The first result table must exist. When it has no rows, the method returns an
                // empty array.
                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    // Reverses AddScriptExecutionResult: ExecutionTime is the end time minus the
                    // start time, so a stored 12:00:00 and 12:01:30 give back 90 seconds. Output
                    // and ErrorOutput are deciphered and deserialized as string arrays, and
                    // ScriptId is copied from the argument.
                    results.Add(new ScriptExecutionResultData()
                    {
                        ScriptId = scriptId,
                        Version = (int)row["_version"],
                        Id = (Guid)row["_id"],
                        ExecutionEnvironment = objectSerializer.Deserialize<Dictionary<string, object>>(cipher.DecipherString(ServiceName, (string)row["_execution_environment"]), false),
                        StartTime = (DateTime)row["_execution_start_time"],
                        ExecutionTime = ((DateTime)row["_execution_end_time"]).Subtract((DateTime)row["_execution_start_time"]),
                        Host = (string)row["_execution_host"],
                        User = (string)row["_execution_user"],
                        Output = objectSerializer.Deserialize<string[]>(cipher.DecipherString(ServiceName, CastValue<string>(row["_output"])), false),
                        ErrorOutput = objectSerializer.Deserialize<string[]>(cipher.DecipherString(ServiceName, CastValue<string>(row["_error_output"])), false),
                        NativeErrorCode = (int)row["_native_error_code"],
                        ExitCode = (int)row["_exit_code"],
                        Result = cipher.DecipherString(ServiceName, (string)row["_result"])
                    });
                }
                return results.ToArray();
            }
        }

        /// <summary>
        /// Deletes script results from the storage.
        /// </summary>
        /// <param name="scriptId">
        /// The script id.
        /// </param>
        /// <param name="executionResultIds">
        /// The result ids of the script's execution results to delete.
        /// </param>
        public void DeleteScriptExecutionResults(string scriptId, Guid[] executionResultIds)
        {
            // The whole id array goes into one parameter, and how it is bound for the procedure is
            // up to dataBaseCommandExecution.
            dataBaseCommandExecution.ExecuteCommand("core.deleteScriptExecutionResults", new Dictionary<string, object>()
            {
                { "@ScriptName", scriptId },
                { "@ResultIds", executionResultIds }
            });
        }

        /// <summary>
        /// Gets the name of the service.
        /// </summary>
        protected override string[] ServiceNames { get; } = { "welvanix.services.storage.scripting" };
    }
}
