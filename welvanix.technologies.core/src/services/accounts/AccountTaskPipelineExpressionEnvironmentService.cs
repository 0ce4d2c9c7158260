/*
 * Adds account-name functions to task pipeline expressions. The constructor builds one fixed table
 * of named functions, and GetFunctions returns that same dictionary for every pipeline definition.
 * GetVariables contributes no variables. accountNameToSidAccountReference turns one or two string
 * parameters into a domain and account name. It then asks the injected account reference utility
 * to test the combined name and rethrows any failure as an ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.services.tasks.taskPipeline;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.accounts;

namespace welvanix.technologies.core.services.accounts
{
    public sealed partial class AccountTaskPipelineExpressionEnvironmentService : TaskPipelineExpressionEnvironmentService
    {
        /// <summary>
        /// Keys are the names expressions call. The dictionary is built once and shared by every
        /// GetFunctions caller, so a change made through one caller is seen by all.
        /// </summary>
        private readonly Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> functions;

        /// <summary>
        /// Injected at RunLevel.Load and used only when accountNameToSidAccountReference runs.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IAccountReferenceUtility accountReferenceUtility;

        public AccountTaskPipelineExpressionEnvironmentService()
        {
            functions = new Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>>
            {
                { "accountNameToAccountReferences", accountNameToAccountReferences },
                { "accountNamesToAccountReferences", accountNamesToAccountReferences },
                { "accountNameToSidAccountReference", accountNameToSidAccountReference }
            };
        }

        public override Dictionary<string, Func<IExpressionEvaluationEnvironment, object[], object>> GetFunctions(TaskPipelineDefinitionData taskPipelineDefinition)
        {
            // Returns the same instance whatever the definition, without copying it.
            return functions;
        }

        public override ExpressionVariableData[] GetVariables(TaskPipelineDefinitionData taskPipelineDefinition)
        {
            // Returns null rather than an empty array.
            return null;
        }

        private object accountNameToSidAccountReference(IExpressionEvaluationEnvironment environment,
                                                        object[] parameters)
        {
            // Cast<string> throws InvalidCastException for any non-string parameter, while null
            // entries pass through unchanged.
            string[] stringParameters = parameters.Cast<string>().ToArray();

            if (stringParameters.Length == 0)
                throw new ArgumentException("Missing parameter: account name");
            if (stringParameters.Length > 2)
                throw new ArgumentException("To many parameters for account name");

            string domainName;
            string accountName;

            // A single parameter is split by TrySplit, and a false result is reported as an
            // ambiguous name. Two parameters are taken as domain then account.
            if (stringParameters.Length == 1)
            {
                if (!stringParameters[0].TrySplit(out domainName,
                                                  out accountName))
                    throw new ArgumentException("Ambiguous account name");
            }
            else
            {
                domainName = stringParameters[0];
                accountName = stringParameters[1];
            }

            AccountReferenceData accountReference = null;
            Exception exception = null;

            // Example: domain "corp" and account "svc" give "corp\svc". An empty or null domain
            // sends just "svc".
            accountReferenceUtility.TestAccountReference(String.IsNullOrEmpty(domainName)
                                                             ? accountName
                                                             : domainName + "\\" + accountName,
                                                         new[] { 1 },
                                                         false,
                                                         false,
                                                         accountTestResult => accountReference = accountTestResult,
                                                         failedAccountTestResult => exception =
                                                                                        new ArgumentException(
                                                                                            failedAccountTestResult));

            // The callbacks only store their results in locals, and a recorded failure takes
            // precedence. If neither callback fires, the method returns null.
            if (exception != null)
                throw exception;
            return accountReference;
        }
    }
}
