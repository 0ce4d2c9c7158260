/*
 * Carries out directory changes for a modification run through the IActiveDirectory service: it
 * creates and deletes objects, changes properties, ACLs and group members, and moves objects. It
 * also turns exceptions into result codes and decides which actions may run side by side. Every
 * public entry point except the mappers, the ordering and grouping methods, and ChangeAcl calls
 * initializeMembers before any other work; ChangeAcl does so inside its try block, and the mappers
 * call it first. initializeMembers fills the service fields from the ServiceManager it is given,
 * and they stay on the instance after that. A move goes straight to the directory unless a
 * configuration flag routes it to a PowerShell script. That script runs either through the script
 * storage and execution services with stored credentials, or as a separate process that is started
 * and awaited on a worker thread. Its outcome is copied into the single ModifyResultData the move
 * returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.services;
using welvanix.core.framework.services.expressions;
using welvanix.core.framework.services.program;
using welvanix.technologies.activeDirectory.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.exceptions;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.connector;
using Newtonsoft.Json;

namespace welvanix.technologies.activeDirectory.connector
{
    /// <summary>
    /// The service fields are instance state that every call shares. The first call that finds a
    /// service fills its field, and later calls reuse it even if they pass a different
    /// ServiceManager.
    /// </summary>
    public class ActiveDirectoryTechnologyModificationConnector : ITechnologyModificationConnector
    {
        #region Variables

        /// <summary>
        /// These fields stay null until initializeMembers runs. A field whose feature is missing
        /// stays null and is looked up again on each call, which is why the logging, credential and
        /// script code checks for null before use.
        /// </summary>
        private IActiveDirectory activeDirectory;
        private ICredentialStorage credentialStorage;
        private IExpressionEvaluator expressionEvaluator;
        private ILogger log;
        private IScriptExecution scriptExecution;
        private IScriptStorage scriptStorage;
        private IThreadCredentialImpersonation threadCredentialImpersonation;

        /// <summary>
        /// Maps a Win32Exception's NativeErrorCode to a connector result code. Only these two keys
        /// exist, and any other code falls through to int.MaxValue in ResultCodeMapper; for
        /// example, native code 5 maps to result code 2.
        /// </summary>
        private readonly Dictionary<int, int> win32ErrorToResultCodes = new Dictionary<int, int>
                                                                   {
                                                                       { 3, 3 },
                                                                       { 5, 2 }
                                                                   };
        #endregion

        /// <summary>
        /// The six action ids this connector reports as supported, created once per instance by the
        /// property initializer.
        /// </summary>
        public int[] SupportedModifyActionIds { get; } =
        {
            51,
            42,
            52,
            40,
            41,
            50
        };

        /// <summary>
        /// Virtual, so a derived connector can turn impersonation off. The login type of 2 is the
        /// same value MoveObject passes as LoginType when it runs a script through the execution
        /// service.
        /// </summary>
        public virtual bool RequireImpersonation => true;
        public int ImpersonationLoginType => 2;

        #region Utilities

        /// <summary>
        /// Each field keeps an existing non-null value through ??, so repeated calls cost only null
        /// checks once every service has been found.
        /// </summary>
        private void initializeMembers(ServiceManager serviceManager)
        {
            activeDirectory = activeDirectory ?? serviceManager.GetFeature<IActiveDirectory>();
            expressionEvaluator = expressionEvaluator ?? serviceManager.GetFeature<IExpressionEvaluator>();
            log = log ?? serviceManager.GetFeature<ILogger>();
            credentialStorage = credentialStorage ?? serviceManager.GetFeature<ICredentialStorage>();
            scriptStorage = scriptStorage ?? serviceManager.GetFeature<IScriptStorage>();
            scriptExecution = scriptExecution ?? serviceManager.GetFeature<IScriptExecution>();
            threadCredentialImpersonation = threadCredentialImpersonation ?? serviceManager.GetFeature<IThreadCredentialImpersonation>();
        }

        /// <summary>
        /// The result code comes only from the table: a Win32Exception whose native code is a key
        /// returns the mapped value, and anything else returns int.MaxValue. For example, native
        /// code 3 gives 3, while native code 2 or an IOException gives int.MaxValue. The connection
        /// and action arguments are not read.
        /// </summary>
        public int ResultCodeMapper(ServiceManager serviceManager,
                                    IDisposable resourceConnection,
                                    ModifyActionData modifyAction,
                                    Exception exception)
        {
            initializeMembers(serviceManager);

            return exception is Win32Exception win32Exception && win32ErrorToResultCodes.TryGetValue(win32Exception.NativeErrorCode, out int value) ? value : int.MaxValue;
        }

        /// <summary>
        /// Prefers the Win32 native code and falls back to HResult for every other exception type.
        /// A null exception fails the type test and then throws NullReferenceException when HResult
        /// is read.
        /// </summary>
        public int NativeErrorCodeMapper(ServiceManager serviceManager, IDisposable resourceConnection, ModifyActionData modifyAction, Exception exception)
        {
            initializeMembers(serviceManager);

            return exception is Win32Exception win32Exception ? win32Exception.NativeErrorCode : exception.HResult;
        }

        /// <summary>
        /// Passes the exception message through unchanged, with no mapping or localisation.
        /// </summary>
        public string NativeErrorMessageMapper(ServiceManager serviceManager, IDisposable resourceConnection, ModifyActionData modifyAction, Exception exception)
        {
            initializeMembers(serviceManager);

            return exception.Message;
        }

        /// <summary>
        /// The arguments are swapped, so a sort with this comparer is descending and ordinal
        /// (case-sensitive) on ChangedObjectUri. For example, "OU=a,DC=x" sorts before "DC=x", and
        /// a URI that extends another one sorts ahead of it.
        /// </summary>
        public int CompareModifyActions(ModifyActionData x, ModifyActionData y) => string.CompareOrdinal(y.ChangedObjectUri, x.ChangedObjectUri);

        /// <summary>
        /// Returns every action unchanged as an array. No actions are merged, and
        /// removedModifyActionIds is left as it was passed in.
        /// </summary>
        public ModifyActionData[] SummarizeUriModifyActions(IEnumerable<ModifyActionData> uriModifyActions, ref HashSet<Guid> removedModifyActionIds) => uriModifyActions.ToArray();

        /// <summary>
        /// Two actions count as independent only when their URIs differ ignoring case. The ordering
        /// comparer above is case-sensitive, so it can separate URIs that this method treats as the
        /// same object.
        /// </summary>
        public bool AreModifyActionsIndependent(ModifyActionData modifyAction1, ModifyActionData modifyAction2) => !modifyAction1.ChangedObjectUri.Equals(modifyAction2.ChangedObjectUri, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Maps the numeric object type to a directory class name and creates the object under
        /// parentObjectUri in one call. Any exception from the directory leaves the method uncaught
        /// instead of being turned into a result.
        /// </summary>
        public ModifyResultData[] CreateObject(ServiceManager serviceManager, IDisposable resourceConnection,
                                               int modificationId,
                                               ModifyActionData modifyAction,
                                               string parentObjectUri,
                                               string objectName,
                                               int objectType,
                                               PropertyData[] properties,
                                               bool inheritAcl)
        {
            initializeMembers(serviceManager);

            // Property names become dictionary keys, so two PropertyData entries with the same
            // Name make ToDictionary throw ArgumentException. OfType<object> drops null elements
            // from each Values list.
            var propertiesDictionary = properties.ToDictionary(data => data.Name, data => data.Values.OfType<object>().ToArray());
            // Only these four type numbers are accepted. For example, 536871424 becomes "group",
            // and any other number throws NotSupportedException before the directory is touched.
            string objectTypeName = objectType switch
                                    {
                                        1073745920 => "container",
                                        1073743872 => "organizationalUnit",
                                        536871424 => "group",
                                        536871168 => "user",
                                        _ => throw new NotSupportedException($"objectType '{objectType}' not supported")
                                    };

            // The success result below is returned only when this call comes back without
            // throwing.
            activeDirectory.CreateObject(parentObjectUri, objectTypeName, objectName, propertiesDictionary);

            return
            [
                new ModifyResultData { IsFinished = true, ResultCode = 0 }
            ];
        }

        /// <summary>
        /// Deletes the object in one directory call. Failures propagate as exceptions, and success
        /// returns a single finished result with code 0.
        /// </summary>
        public ModifyResultData[] DeleteObject(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId,
                                               ModifyActionData modifyAction,
                                               string objectUri)
        {
            initializeMembers(serviceManager);

            activeDirectory.DeleteObject(objectUri);

            return
            [
                new ModifyResultData { IsFinished = true, ResultCode = 0 }
            ];
        }

        /// <summary>
        /// Reads the current values of just the changed properties and applies any merge
        /// expressions. It then writes all changed properties back in a single SetProperties call
        /// on the same scan resource.
        /// </summary>
        public virtual ModifyResultData[] ChangeObjectProperties(ServiceManager serviceManager, IDisposable resourceConnection, int modificationId,
                                                                 ModifyActionData modifyAction,
                                                                 string objectUri,
                                                                 ModifyObjectPropertyData[] propertyChanges)
        {
            initializeMembers(serviceManager);

            // The scan resource binds objectUri to a native directory object.
            // InitializeScanResource runs before the try, so if it throws, the finally that
            // disposes NativeObject is never entered.
            var scanResource = new ScanResourceData { Uri = objectUri };
            activeDirectory.InitializeScanResource(scanResource);

            // The finally disposes the native object whether the read, the merge or the write
            // fails.
            try
            {
                // The filter passed to GetProperties is built as ^name$ alternatives joined by |.
                // For example, changes to "mail" and "cn" give "^mail$|^cn$". The Where then keeps
                // only keys that exactly and case-sensitively equal a changed name.
                var propertyChangeNames = propertyChanges.Select(change => change.PropertyName).ToArray();
                // Only properties the object currently holds appear here. A changed property with
                // no current value gets no CurrentValue and is added to the dictionary later, at
                // the loop's write step.
                var currentValuesDictionary = activeDirectory.GetProperties(
                    scanResource,
                    string.Join("|", propertyChanges.Select(pc => $"^{pc.PropertyName}$"))).Where(pair => propertyChangeNames.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value)!;

                // One environment is shared across the loop. CurrentValue and NewValue are
                // overwritten for each change that has a merge expression, so no values carry over
                // between properties.
                var expressionEvaluationEnvironment = new ExpressionEvaluationEnvironment(serviceManager);
                foreach (var change in propertyChanges)
                {
                    var newValue = change.NewValue;
                    // A merge runs only when there is an expression and the property already has a
                    // value. For example, a merge expression on a property the object lacks writes
                    // NewValue as given.
                    if (!string.IsNullOrEmpty(change.MergeExpression) && currentValuesDictionary.TryGetValue(change.PropertyName, out string[] currentValue))
                    {
                        // Both variables are exposed to the expression as List<object> built from
                        // the string arrays, so the expression sees list values, not string
                        // arrays.
                        expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("CurrentValue", currentValue.Cast<object>()
                                                                                                                                          .ToList()));
                        expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("NewValue", change.NewValue.Cast<object>()
                                                                                                                                     .ToList()));
                        object expressionResult = expressionEvaluator.Evaluate<object>(change.MergeExpression, expressionEvaluationEnvironment);

                        // An enumerable result becomes one string per element. A string result
                        // is kept as one value.
                        if (expressionResult is IEnumerable enumerableResult && !(expressionResult is string))
                        {
                            newValue = enumerableResult.Cast<object>().Select(v => v.ToString()).ToArray();
                        }
                        else
                        {
                            newValue = [expressionResult.ToString()];
                        }
                    }

                    // The indexer adds or replaces. When the same property name appears twice in
                    // propertyChanges, the second change merges against the first one's result and
                    // its value is the one written.
                    currentValuesDictionary[change.PropertyName] = newValue;
                }

                // Every key in the dictionary belongs to a changed property, so only those
                // properties are written, together in one call.
                activeDirectory.SetProperties(scanResource, currentValuesDictionary);

                return
                [
                    new ModifyResultData { IsFinished = true, ResultCode = 0 }
                ];
            }
            finally
            {
                (scanResource.NativeObject as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Virtual, so a derived connector can provide ACL inheritance changes. Here the call
        /// always throws NotSupportedException after initializing the services.
        /// </summary>
        public virtual ModifyResultData[] ChangeAclInheritance(ServiceManager serviceManager, IDisposable resourceConnection,
                                                               int modificationId,
                                                               ModifyActionData modifyAction,
                                                               string objectUri,
                                                               bool setProtectedOnly,
                                                               bool setInheritanceFromParent,
                                                               bool pushToChildren,
                                                               bool removeProtectedAceEntries)
        {
            initializeMembers(serviceManager);

            throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike the other change methods, this one turns every failure, including one from
        /// initializeMembers, into a finished result instead of throwing.
        /// </summary>
        public virtual ModifyResultData[] ChangeAcl(ServiceManager serviceManager, IDisposable resourceConnection,
                                                    int modificationId,
                                                    ModifyActionData modifyAction,
                                                    string objectUri,
                                                    AccountReferenceData[] ownerAccountReferences,
                                                    bool changeChildrenOwner,
                                                    bool changeDocumentsOwner,
                                                    AccessControlListEntryData[] removeAccessControlListEntries,
                                                    AccessControlListEntryData[] addAccessControlListEntries,
                                                    AccessControlListEntryData[] requiredAccessControlListEntries)
        {
            // ResultCode starts at 0, and IsFinished is set on both the success and the failure
            // path.
            var result = new ModifyResultData { ResultCode = 0 };

            try
            {
                initializeMembers(serviceManager);

                var scanResource = new ScanResourceData { Uri = objectUri };
                activeDirectory.InitializeScanResource(scanResource);
                activeDirectory.ChangeSecurity(scanResource,
                                              ownerAccountReferences,
                                              changeChildrenOwner,
                                              changeDocumentsOwner,
                                              removeAccessControlListEntries, addAccessControlListEntries, requiredAccessControlListEntries);

                result.IsFinished = true;
            }
            catch (Exception exception)
            {
                // Failure reports int.MaxValue together with the exception's HResult and message.
                // ResultCodeMapper's Win32 table is not consulted here.
                result.IsFinished = true;
                result.ResultCode = int.MaxValue;
                result.NativeErrorCode = exception.HResult;
                result.NativeErrorMessage = exception.Message;
            }

            return
            [
                result
            ];
        }

        /// <summary>
        /// Chooses between the script path and a direct directory move. Each outcome ends up in one
        /// result, and a missing document returns null instead of an array.
        /// </summary>
        public virtual ModifyResultData[] MoveObject(ServiceManager serviceManager, IDisposable resourceConnection,
                                                     int modificationId,
                                                     ModifyActionData modifyAction,
                                                     string objectUri,
                                                     string newParentUri)
        {
            // The services are initialized outside the try, so a failure here propagates instead
            // of becoming a result.
            initializeMembers(serviceManager);

            var result = new ModifyResultData { ResultCode = 0 };
            try
            {
                // The configuration is fetched on every call rather than cached. A missing
                // configuration service or a false or absent flag selects the direct move.
                var appSetting = serviceManager.GetFeature<IApplicationConfiguration>();
                if (appSetting != null && appSetting.GetValue<bool>("moveObject.activeDirectory.usePowerShellScript", false))
                {
                    log?.Info("MoveObject", objectUri + " ==> " + newParentUri);

                    // Each setting defaults to an empty string, and ?? "" also covers a null
                    // return. The process-mode switch defaults to "False", which selects the
                    // script-engine path.
                    var fileName = appSetting.GetValue<string>("moveObject.activeDirectory.PowerShellScriptFile", "") ?? "";
                    var startArguments = appSetting.GetValue<string>("moveObject.activeDirectory.PowerShellStartArguments", "") ?? "";
                    var arguments = appSetting.GetValue<string>("moveObject.activeDirectory.PowerShellArguments", "") ?? "";
                    var powerShellPath = appSetting.GetValue<string>("moveObject.activeDirectory.PowerShellFullPathName", "") ?? "";
                    var runAs = appSetting.GetValue<string>("moveObject.activeDirectory.PowerShellRunAs", "") ?? "";
                    var cAsProcess = appSetting.GetValue<string>("moveObject.activeDirectory.PowerShellRunAsProcess", "False") ?? "";
                    // The placeholder is replaced with the quoted objectUri. For example,
                    // CN=A,OU=B becomes "CN=A,OU=B" with surrounding double quotes.
                    if (!string.IsNullOrEmpty(arguments) && arguments.Contains("%%userCN%%"))
                    {
                        arguments = arguments.Replace("%%userCN%%", quoteCommandLineArgument(objectUri ?? ""));
                    }

                    log?.Info("MoveObject", "fileName: " + fileName);
                    log?.Info("MoveObject", "startArguments: " + startArguments);
                    log?.Info("MoveObject", "arguments: " + arguments);
                    log?.Info("MoveObject", "powerShellPath " + powerShellPath);
                    log?.Info("MoveObject", "runAs " + runAs);
                    log?.Info("MoveObject", "native " + cAsProcess);


                    // The id is created before either path runs, so the finally below can delete
                    // it even when AddScript never ran.
                    var scriptId = Guid.NewGuid().ToString();
                    // When no script file is configured, nothing runs and the move fails.
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        try
                        {
                            try
                            {
                                // An empty runAs goes through the throw below into the catch. That
                                // path runs the script as a process without credentials.
                                if (!string.IsNullOrEmpty(runAs))
                                {
                                    // Only a value equal to "false" ignoring case picks the script
                                    // engine. Any other value, such as "True" or "yes", starts a
                                    // process.
                                    if (cAsProcess.ToLower()=="false")
                                    {
                                        log?.Info("MoveObject", "----------- PowerShell Start with User " + runAs + " with CARO PowerShell ---------");
                                        var split = runAs.Split('\\');
                                        // When these checks fail, an error is logged and the
                                        // move fails. No fallback process runs.
                                        if (credentialStorage != null && split.Length == 2 && scriptStorage != null && scriptExecution != null)
                                        {
                                            log?.Info("MoveObject", "Can start PowerShell with credentials");
                                            // The credential id is looked up by user name and
                                            // domain, in that argument order.
                                            var credId = credentialStorage.GetCredentialId(split[1], 0, split[0]);
                                            log?.Info("MoveObject", $"credentialIdId: {credId}");
                                            // The script text is read from disk on every move. A
                                            // missing or unreadable file throws, and the catch
                                            // below then retries as a process.
                                            var script = new ScriptData
                                                         {
                                                             Id = scriptId,
                                                             InitialScriptExecutionEnvironment = new Dictionary<string, object>(),
                                                             Type = 1,
                                                             ScriptText = File.ReadAllText(fileName, Encoding.UTF8)
                                                         };
                                            scriptStorage.AddScript(script);
                                            log?.Info("MoveObject", "Add Script successful");
                                            // This local has the same name as the field, so the
                                            // execute call below uses this.scriptExecution to
                                            // reach the service.
                                            var scriptExecution = new ScriptExecutionData
                                                                  {
                                                                      ScriptId = scriptId,
                                                                      CredentialId = credId,
                                                                      Host = "localhost",
                                                                      LoginType = 2,
                                                                      ScriptExecutionEnvironment =
                                                                          new Dictionary<string, object>()
                                                                  };
                                            log?.Info("MoveObject", "Start Script");
                                            var scriptResult = this.scriptExecution.ExecuteScript(scriptExecution);
                                            log?.Info("MoveObject", "Run Script finished");
                                            // The move counts as successful only when both
                                            // ExitCode and NativeErrorCode are zero or less. For
                                            // example, ExitCode 1 gives int.MaxValue. A null
                                            // ErrorOutput becomes an empty message.
                                            result = createResultForTaskExecution(true, scriptResult.NativeErrorCode, string.Join(Environment.NewLine, scriptResult.ErrorOutput ?? Array.Empty<string>()),
                                                                                  scriptResult.ExitCode > 0 || scriptResult.NativeErrorCode > 0 ? int.MaxValue : 0);
                                        }
                                        else
                                        {
                                            log?.Error("MoveObject", "Credentials Store is null");
                                            // This branch sets a failure result without throwing,
                                            // so no process run follows.
                                            result = createResultForTaskExecution(true, int.MaxValue, "Can't start the script engine for runAs " + runAs, int.MaxValue);
                                        }
                                    }
                                    else
                                    {
                                        log?.Info("MoveObject", "----------- PowerShell Start with PowerShell Process ---------");
                                        // The process path uses the same runAs, file and argument
                                        // settings and writes its outcome into result through the
                                        // ref parameter.
                                        runPowerShellAsProcess(ref result, runAs, fileName, arguments, powerShellPath, startArguments, serviceManager);
                                    }
                                }
                                else
                                {
                                    throw new Exception("Run without Credentials");
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure on the script-engine path, including the deliberate
                                // throw for an empty runAs, is retried as a process. If that retry
                                // throws, the outer catch replaces the result with the exception's
                                // HResult and message.
                                log?.Error("MoveObject", $"Script Engine Error, try normal run --> {ex}");
                                runPowerShellAsProcess(ref result, runAs, fileName, arguments, powerShellPath, startArguments, serviceManager);
                            }
                        }
                        finally
                        {
                            // Deletion is attempted for every generated id, even when AddScript
                            // never ran; it is skipped only when no script storage service was
                            // found.
                            scriptStorage?.DeleteScript(scriptId);
                        }
                    }
                    else
                    {
                        // An empty script-file setting is reported as a finished failure, and no
                        // process starts.
                        result = createResultForTaskExecution(true, int.MaxValue, "No PowerShell script file is configured.", int.MaxValue);
                    }
                }
                else
                {
                    // Without the script flag, the move is one directory call from objectUri to
                    // newParentUri.
                    activeDirectory.MoveObject(objectUri, newParentUri);
                    result.IsFinished = true;
                }
            }
            catch (ContainerNotFoundException exception)
            {
                // A missing target container maps to result code 3 and keeps the native code and
                // message that the exception carries.
                result.IsFinished = true;
                result.NativeErrorCode = exception.NativeErrorCode;
                result.NativeErrorMessage = exception.NativeErrorMessage;
                result.ResultCode = 3;
            }
            catch (DocumentNotFoundException)
            {
                // A missing document makes the method return null instead of a result array.
                result = null;
            }
            catch (Exception exception)
            {
                // Any other exception becomes a finished result with int.MaxValue, HResult and the
                // message.
                result.IsFinished = true;
                result.NativeErrorCode = exception.HResult;
                result.NativeErrorMessage = exception.Message;
                result.ResultCode = int.MaxValue;
            }

            return
                result == null
                ? null
                : [result];
        }

        /// <summary>
        /// Finds the group and each member by their type 4 account reference and passes those
        /// reference Ids to the directory as one batch of additions and removals.
        /// </summary>
        public ModifyResultData[] ChangeGroupMembers(ServiceManager serviceManager, IDisposable resourceConnection,
                                                     int modificationId,
                                                     ModifyActionData modifyAction,
                                                     string objectUri,
                                                     AccountReferenceData[] groupAccountReferences,
                                                     AccountReferenceData[][] removeMembers,
                                                     AccountReferenceData[][] addMembers)
        {
            initializeMembers(serviceManager);

            // When several type 4 references exist, the first one wins.
            var groupReference = groupAccountReferences.FirstOrDefault(ar => ar.Type == 4);
            if (groupReference == null)
            {
                string messageString = "change group members error: no 'PathType' account reference found for group.\r\navailable account references are:\r\n" +
                                       JsonConvert.SerializeObject(groupAccountReferences, Formatting.Indented);
                // Behaviour depends on the logger: with one, the error is logged and result code 3
                // is returned; without one, ArgumentException is thrown.
                if (log != null)
                {
                    log.Error(nameof(ActiveDirectoryTechnologyModificationConnector), messageString);
                }
                else
                {
                    throw new ArgumentException(messageString, nameof(groupAccountReferences));
                }

                return [new ModifyResultData { ResultCode = 3 }];
            }

            // A null array gives an empty list. Members with no type 4 reference are logged and
            // dropped by the empty-value filter instead of failing the action; for example, three
            // members with one unresolved give two ids.
            string[] addMemberIds = (addMembers?.Select(getMemberToAddPath).Where(accountPath => !string.IsNullOrEmpty(accountPath)) ?? Array.Empty<string>()).ToArray();
            string[] removeMemberIds = (removeMembers?.Select(getMemberToRemovePath).Where(accountPath => !string.IsNullOrEmpty(accountPath)) ?? Array.Empty<string>()).ToArray();

            // The directory call is made even when both lists are empty.
            activeDirectory.ChangeGroupMembers(groupReference.Id, addMemberIds, removeMemberIds);

            // Success sets only ResultCode to 0, just as the failure result for a missing group
            // sets only ResultCode.
            return new List<ModifyResultData>
                   {
                       new ModifyResultData { ResultCode = 0 }
                   }.ToArray();

            // The two local functions differ only in the wording of their log message. Both return
            // null for an unresolved member, and the caller filters that null out.
            string? getMemberToAddPath(AccountReferenceData[] accountReferences)
            {
                var reference = accountReferences.FirstOrDefault(ar => ar.Type == 4);
                if (reference == null)
                {
                    string messageString = "change group members error: no 'PathType' account reference found for member to add.\r\navailable account references are:\r\n" +
                                           JsonConvert.SerializeObject(accountReferences, Formatting.Indented);
                    log?.Error(nameof(ActiveDirectoryTechnologyModificationConnector), messageString);
                }

                return reference?.Id;
            }

            string? getMemberToRemovePath(AccountReferenceData[] accountReferences)
            {
                var reference = accountReferences.FirstOrDefault(ar => ar.Type == 4);
                if (reference == null)
                {
                    string messageString = "change group members error: no 'PathType' account reference found for member to remove.\r\navailable account references are:\r\n" +
                                           JsonConvert.SerializeObject(accountReferences, Formatting.Indented);
                    log?.Error(nameof(ActiveDirectoryTechnologyModificationConnector), messageString);
                }

                return reference?.Id;
            }
        }

        #endregion

        #region Script

        /// <summary>
        /// Runs the script file as a separate process, with the stored credentials for runAs when
        /// they resolve. Its finally copies the outcome into the caller's result whether the run
        /// succeeds or throws.
        /// </summary>
        private void runPowerShellAsProcess(ref ModifyResultData result, string runAs, string fileName, string? arguments, string? powerShellPath, string? startArguments,
                                            ServiceManager serviceManager)
        {
            log?.Info("MoveObject", "PowerShell Start with User " + runAs + " as normal function");

            string[]? splitRunAs = null;
            int credId = 0;
            LoginCredentialData? credData = null;
            // The result starts as a preparation-phase failure with int.MaxValue. Any path that
            // does not overwrite it, such as a wait that times out, reports that failure.
            var processResult = new ModifyResultData { IsFinished = true, NativeErrorCode = int.MaxValue, NativeErrorMessage = "PowerShell Preparation Phase", ResultCode = int.MaxValue };

            if (!string.IsNullOrEmpty(runAs))
            {
                splitRunAs = runAs.Split('\\');
                if (credentialStorage != null && splitRunAs.Length == 2)
                {
                    log?.Info("MoveObject", "Getting credential id for " + splitRunAs[0] + "\\" + splitRunAs[1]);
                    credId = credentialStorage.GetCredentialId(splitRunAs[1], 0, splitRunAs[0]);
                    log?.Info("MoveObject", "Getting credential data for " + splitRunAs[0] + "\\" + splitRunAs[1]);
                    credData = credentialStorage.GetCredential(credId);
                }
                else
                {
                    log?.Error("MoveObject", "Can not get Credentials for runAs " + runAs);
                }
            }
            else
            {
                log?.Info("MoveObject", "No credential id for PowerShell runAs.");
            }

            // Runs even without credentials and then returns null, which leaves Password empty on
            // the start info.
            SecureString? password = getSecurePasswordFromUser(serviceManager, credData);

            try
            {
                log?.Info("MoveObject", "Start PowerShell " + startArguments + " -File \"" + fileName + "\" " + arguments + " and PowerShell Path: '" + powerShellPath + "'");
                ProcessStartInfo processStartInfo;
                // Credentials are used only when a positive credential id was found. Otherwise the
                // process runs as the current identity with no output redirection.
                if (credId > 0 && splitRunAs != null && splitRunAs.Length == 2)
                {
                    log?.Info("MoveObject", "Start PowerShell runAs " + splitRunAs[0] + "\\" + splitRunAs[1] + " and *******");
                    log?.Info("MoveObject", string.IsNullOrEmpty(startArguments) ? "Arguments: -executionpolicy bypass -inputformat none -File \"" + fileName + "\" " + arguments : "Arguments:  " + startArguments + " -File " + fileName + " " + arguments);
                    log?.Info("MoveObject", string.IsNullOrEmpty(powerShellPath) ? "FileName: PowerShell.exe" : "FileName: " + powerShellPath);
                    processStartInfo = new ProcessStartInfo
                                       {
                                           Arguments = string.IsNullOrEmpty(startArguments) ? "-executionpolicy bypass -inputformat none -File \"" + fileName + "\" " + arguments : startArguments + " -File " + fileName + " " + arguments,
                                           CreateNoWindow = true,
                                           FileName = string.IsNullOrEmpty(powerShellPath) ? "PowerShell.exe" : powerShellPath,
                                           RedirectStandardInput = true,
                                           RedirectStandardError = true,
                                           RedirectStandardOutput = true,
                                           UserName = splitRunAs[1],
                                           Password = password,
                                           Domain = splitRunAs[0],
                                           UseShellExecute = false,
                                           WorkingDirectory = AppDomain.CurrentDomain.SetupInformation
                                                                       .ApplicationBase,
                                           WindowStyle = ProcessWindowStyle.Hidden
                                       };
                }
                else
                {
                    log?.Info("MoveObject", "Create Process Structure without");
                    log?.Info("MoveObject", string.IsNullOrEmpty(startArguments) ? "Arguments: -executionpolicy bypass -inputformat none -File \"" + fileName + "\" " + arguments : "Arguments:  " + startArguments + " -File " + fileName + " " + arguments);
                    log?.Info("MoveObject", string.IsNullOrEmpty(powerShellPath) ? "FileName: PowerShell.exe" : "FileName: " + powerShellPath);

                    // This start info sets no user, so the catch below does not try the fallback
                    // start for this case.
                    processStartInfo = new ProcessStartInfo
                                       {
                                           Arguments = string.IsNullOrEmpty(startArguments) ? "-executionpolicy bypass -inputformat none -File \"" + fileName + "\" " + arguments : startArguments + " -File " + fileName + " " + arguments,
                                           CreateNoWindow = true,
                                           FileName = string.IsNullOrEmpty(powerShellPath) ? "PowerShell.exe" : powerShellPath,
                                           RedirectStandardOutput = false,
                                           UseShellExecute = false
                                       };
                }

                Process? powerShellProcess = null;
                // The worker thread started here writes processResult and powerShellProcess, which
                // this method reads after the Join.
                IThreadCreator threadCreator = serviceManager.GetFeature<IThreadCreator>();
                // The process is started and awaited on a separate thread; the waits inside that
                // thread bound how long the Join below can block.
                var handle = threadCreator.StartThread(new Action(() =>
                {
                    try
                    {
                        log?.Info("MoveObject", "Start PowerShell Prozess");
                        powerShellProcess = Process.Start(processStartInfo);
                        if (powerShellProcess != null && !powerShellProcess.HasExited)
                        {
                            // The asynchronous reads are started only for redirected streams. They
                            // keep the pipes drained, and with no handler attached the lines are
                            // discarded.
                            if (processStartInfo.RedirectStandardOutput)
                            {
                                powerShellProcess.BeginOutputReadLine();
                            }
                            if (processStartInfo.RedirectStandardError)
                            {
                                powerShellProcess.BeginErrorReadLine();
                            }
                            log?.Info("MoveObject", "Warte für 30 Sekunden");
                            // WaitForExit takes milliseconds, so 300000 is five minutes, not the
                            // 30 seconds in the log text. If the wait times out, processResult keeps its
                            // preparation-phase failure values.
                            if (powerShellProcess.WaitForExit(300000))
                            {
                                log?.Info("MoveObject", $"Stop Power Shell with {powerShellProcess.ExitCode} ");
                                // A non-zero exit code becomes the native error code with result
                                // int.MaxValue. Exit code 0 gives result 0.
                                if (powerShellProcess.ExitCode != 0)
                                {
                                    processResult = createResultForTaskExecution(true, powerShellProcess.ExitCode, "Error during run PowerShell, see external Log when the script provide a log file.", int.MaxValue);
                                }
                                else
                                {
                                    processResult = createResultForTaskExecution(true, powerShellProcess.ExitCode, "", 0);
                                }
                            }

                            log?.Info("MoveObject", "Warten zu Ende");
                        }
                        else
                        {
                            // A process that has already exited by this check is reported the same
                            // way as one that never started.
                            log?.Info("MoveObject", "Prozess nicht gestartet");
                            processResult = createResultForTaskExecution(true, int.MaxValue, "PowerShell does not exist within 5 Minutes.", int.MaxValue);
                        }
                    }
                    catch (Exception e)
                    {
                        // When Process.Start throws and the start info has a user,
                        // ApplicationLoader.Start is tried with a 5000 timeout and the same file,
                        // arguments and credentials. Its boolean result alone decides success or
                        // failure.
                        log?.Info("MoveObject", $"Error Start PowerShell Prozess with Managed Code {e}");

                        int timeOut = 5000;
                        if (!string.IsNullOrEmpty(processStartInfo.UserName))
                        {
                            log?.Info("MoveObject", "Try to start unamanged as user");
                            if (ApplicationLoader.Start(timeOut, processStartInfo.FileName, processStartInfo.Arguments, processStartInfo.Domain, processStartInfo.UserName, processStartInfo.Password, log, ProcessPriorityClass.Normal))
                            {
                                log?.Info("MoveObject", "PowerShell run successfully in nativ mode");
                                processResult = createResultForTaskExecution(true, 0, "", 0);
                            }
                            else
                            {
                                log?.Info("MoveObject", "No user for starting unmanaged");
                                processResult = createResultForTaskExecution(true, int.MaxValue, "Can't Start PowerShell with unmanaged code.", int.MaxValue);
                            }
                        }
                        else
                        {
                            log?.Info("MoveObject", "No user for starting unmanaged");
                            processResult = createResultForTaskExecution(true, int.MaxValue, "PowerShell does not exist within 5 Minutes.", int.MaxValue);
                        }
                    }
                }), true, ThreadPriority.Normal);
                // Join waits until the thread ends, so the finally block copies the final processResult,
                // after the process wait or the fallback start has finished.
                handle.Join();
                log?.Info("MoveObject", $"After Join - Process Start Success {(powerShellProcess != null && powerShellProcess.HasExited ? powerShellProcess.ExitCode : 12345)} --> ResultCode {processResult.ResultCode}");
            }
            catch (Exception e2)
            {
                // The exception is written to the console and rethrown. The finally still fills
                // the caller's result first.
                Console.WriteLine(e2);
                throw;
            }
            finally
            {
                // The caller's result is filled in the finally block, so it always receives
                // processResult's values, even when an exception is rethrown.
                result.ResultCode = processResult.ResultCode;
                result.IsFinished = processResult.IsFinished;
                result.NativeErrorCode = processResult.NativeErrorCode;
                result.NativeErrorMessage = processResult.NativeErrorMessage;
            }
        }

        /// <summary>
        /// Gets the stored password on a separate worker thread and waits for it with Join. It
        /// returns null when there is no credential data or no ICertificates service.
        /// </summary>
        private SecureString? getSecurePasswordFromUser(ServiceManager serviceManager, LoginCredentialData? credData)
        {
            SecureString? password = null;
            IThreadCreator threadCreator = serviceManager.GetFeature<IThreadCreator>();
            var handle = threadCreator.StartThread(new Action(() =>
            {
                try
                {
                    log?.Info("MoveObject", "Vor dem Password holen");
                    if (credData != null)
                    {
                        log?.Info("MoveObject", "Vor dem Password hole mit credData");
                        var certificates = serviceManager.GetFeature<ICertificates>();
                        if (certificates != null)
                        {
                            log?.Info("MoveObject", "Hole Password mit Certificate Interface");
                            // The stored password is read as plain text through the certificates
                            // service and converted straight into a SecureString.
                            string passwd = credData.Password.GetPassword(certificates);
                            password = passwd.ToSecureString();
                        }
                        else
                        {
                            log?.Info("MoveObject", "Kein Zertifikat Service");
                        }

                        log?.Info("MoveObject", "Nach dem Password holen");
                    }
                    else
                    {
                        log?.Info("MoveObject", "keine Credential Data");
                    }
                }
                catch (Exception e)
                {
                    // A failure here is written to the console and rethrown on the worker thread,
                    // not on the caller's thread.
                    Console.WriteLine(e);
                    throw;
                }
            }), true, ThreadPriority.Normal);
            handle.Join();
            return password;
        }

        /// <summary>
        /// Quotes one command-line argument the way Windows argument parsing reads it back. A run
        /// of backslashes is copied as-is unless a quote follows it; before a quote the run is
        /// doubled and one more backslash escapes the quote. For example, a\"b becomes "a\\\"b".
        /// </summary>
        private static string quoteCommandLineArgument(string value)
        {
            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }

                builder.Append(c);
                backslashes = 0;
            }

            // Trailing backslashes are doubled because the closing quote follows them. For
            // example, C:\dir\ becomes "C:\dir\\".
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Builds a result from the four given values, used by every script and process outcome in
        /// this class.
        /// </summary>
        private static ModifyResultData createResultForTaskExecution(bool isFinished, int nativeErrorCode, string nativeErrorMessage, int resultCode)
        {
            var result = new ModifyResultData
                         {
                             IsFinished = isFinished,
                             NativeErrorCode = nativeErrorCode,
                             NativeErrorMessage = nativeErrorMessage,
                             ResultCode = resultCode
                         };
            return result;
        }
        #endregion
    }
}
