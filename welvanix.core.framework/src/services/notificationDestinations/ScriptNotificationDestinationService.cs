/*
 * Runs configured scripts when named notifications arrive. Activate reads every child of
 * scripts.notify, skips entries missing a required value, groups the rest by notification message
 * and registers one notify handler per distinct message. handleNotify then runs each script in the
 * group with the message name and payload placed in its environment. Exit unregisters the
 * handlers.
 */
using System.Collections.Generic;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.interfaces.security;

namespace welvanix.core.framework.services.notificationDestinations;

using welvanix.core.framework.services.expressions;

/// <summary>
/// Implements a script notification destination.
/// </summary>
public sealed class ScriptNotificationDestinationService
    : Service
{
    /// <summary>
    /// Each child key below this path holds the values message, scriptId, loginAccountId,
    /// loginAccountClaim, loginAccountType and host.
    /// </summary>
    private const string RootConfigPath = "scripts.notify";

    [InjectedService(RunLevel.Activate)]
    private IApplicationConfiguration applicationConfiguration;

    [InjectedService(RunLevel.Activate)]
    private INotification notification;

    [InjectedService(RunLevel.Activate)]
    private ICredentialStorage credentialStorage;

    [InjectedService(RunLevel.Activate)]
    private IExpressionEvaluator expressionEvaluator;

    [InjectedService(RunLevel.Activate)]
    private IScriptExecution scriptExecution;

    [InjectedService(RunLevel.Activate)]
    private IClone clone;

    /// <summary>
    /// Holds one id per distinct message, and Exit unregisters them all.
    /// </summary>
    private readonly List<long>
        handlerIds = new();

    /// <summary>
    /// Maps a notification message to the script configurations run for it, in the order they were
    /// added.
    /// </summary>
    private readonly Dictionary<string, List<ScriptExecutionConfigurationData>>
        scriptExecutions = new();

    /// <summary>
    /// Initializes data describing the current instance of type <see cref="ScriptNotificationDestinationService"/>.
    /// </summary>
    protected override void Activate()
    {
        base.Activate();

        foreach (var key in applicationConfiguration.GetValuePathChildrenNames(RootConfigPath))
        {
            // Empty when unset, which makes the entry be skipped below.
            var notifyMessage = applicationConfiguration.GetValue(
                $"{RootConfigPath}.{key}.message",
                string.Empty);

            // Built before validation; the host defaults to localhost and the account type to 0.
            var scriptExecutionConfigurationData = new ScriptExecutionConfigurationData
                                                   {
                                                       ScriptId = applicationConfiguration.GetValue(
                                                           $"{RootConfigPath}.{key}.scriptId",
                                                           string.Empty),

                                                       LoginAccountId = applicationConfiguration.GetValue(
                                                           $"{RootConfigPath}.{key}.loginAccountId",
                                                           string.Empty),

                                                       LoginAccountClaim = applicationConfiguration.GetValue(
                                                           $"{RootConfigPath}.{key}.loginAccountClaim",
                                                           string.Empty),

                                                       LoginAccountType = applicationConfiguration.GetValue(
                                                           $"{RootConfigPath}.{key}.loginAccountType",
                                                           0),

                                                       Host = applicationConfiguration.GetValue(
                                                           $"{RootConfigPath}.{key}.host",
                                                           "localhost"),

                                                       ScriptExecutionEnvironment = new()
                                                   };

            // Each required value is checked in turn, and the first empty one skips the entry with
            // a warning naming the key; later entries still load. For example, a key without
            // scriptId logs "script-id not defined" and is not registered.
            if (string.IsNullOrEmpty(notifyMessage))
            {
                LogWarning(
                    $"Skipping script {key}: message not defined");

                continue;
            }

            if (string.IsNullOrEmpty(scriptExecutionConfigurationData.ScriptId))
            {
                LogWarning(
                    $"Skipping script {key}: script-id not defined");

                continue;
            }

            if (string.IsNullOrEmpty(scriptExecutionConfigurationData.LoginAccountId))
            {
                LogWarning(
                    $"Skipping script {key}: login account id not defined");

                continue;
            }

            if (string.IsNullOrEmpty(scriptExecutionConfigurationData.LoginAccountClaim))
            {
                LogWarning(
                    $"Skipping script {key}: login account claim not defined");

                continue;
            }

            if (string.IsNullOrEmpty(scriptExecutionConfigurationData.Host))
            {
                LogWarning(
                    $"Skipping script {key}: host not defined");

                continue;
            }

            // Only the first entry for a message registers a handler. For example, keys a and b
            // that both name message X share one handler and one list of two configurations.
            if (!scriptExecutions.TryGetValue(notifyMessage, out var executions))
            {
                executions = new();
                scriptExecutions.Add(
                    notifyMessage,
                    executions);

                handlerIds.Add(
                    notification.RegisterNotifyHandler<object>(
                        notifyMessage,
                        (data) =>
                        {
                            // notifyMessage is declared inside the loop, so each handler keeps its
                            // own message. The list is looked up again at call time, so entries
                            // added later in this loop are included.
                            handleNotify(
                                notifyMessage,
                                data);
                        }));
            }

            executions.Add(
                scriptExecutionConfigurationData);
        }
    }

    protected override void Exit()
    {
        // Only the handlers are unregistered; the grouped configurations stay in scriptExecutions.
        foreach (var handlerId in handlerIds)
        {
            notification.UnregisterNotifyHandler(
                handlerId);
        }

        base.Exit();
    }

    /// <summary>
    /// Call scripts registered for the specified <paramref name="message"/>.
    /// </summary>
    /// <param name="message">The name of the notification.</param>
    /// <param name="data">The notification data.</param>
    private void handleNotify(
        string message,
        object data)
    {
        // A message without stored configurations does nothing.
        if (scriptExecutions.TryGetValue(
                message,
                out var executions))
        {
            // A failing script is logged, and the remaining scripts for the message still run.
            foreach (var scriptExecutionData in executions)
            {
                try
                {
                    // On every notification, a new script execution is converted from the stored
                    // configuration using the credential storage and the expression evaluator.
                    var scriptExecution = scriptExecutionData.ConvertToScriptExecution(
                        credentialStorage,
                        expressionEvaluator,
                        new ExpressionEvaluationEnvironment(ServiceManager));

                    // Replaces the environment set by the conversion, so the script sees the
                    // message name under NotifyMessage and the payload under NotifyData.
                    scriptExecution.ScriptExecutionEnvironment = new()
                                                                 {
                                                                     ["NotifyMessage"] = message,
                                                                     ["NotifyData"] = data
                                                                 };

                    this.scriptExecution.ExecuteScript(
                        scriptExecution,
                        false);
                }
                catch (System.Exception exception)
                {
                    LogError(
                        $"Error while executing script assigned to notification message {message}: {exception}");
                }
            }
        }
    }
}
