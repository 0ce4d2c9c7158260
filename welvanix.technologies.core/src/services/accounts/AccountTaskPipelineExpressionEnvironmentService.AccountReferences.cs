/*
 * Two expression functions turn account names into account references. Both reduce their arguments
 * to name strings and pass them to accountReferenceUtility.BuildAccountReferences with
 * AccountReferenceScope.AnyKind as the allowed types, then return the array it gives back.
 */
using System;
using System.Collections;
using System.Linq;
using welvanix.core.framework.interfaces.expressions;
using welvanix.technologies.core.data.common;

namespace welvanix.technologies.core.services.accounts
{
    public sealed partial class AccountTaskPipelineExpressionEnvironmentService
    {
        /// <summary>
        /// accountNameToAccountReferences(name) or (domain, name): the references of one account;
        /// an unresolvable name gives an empty array.
        /// </summary>
        private object accountNameToAccountReferences(IExpressionEvaluationEnvironment environment, object[] parameters)
        {
            // Cast throws InvalidCastException for any argument that is not a string, so a number
            // or a list fails here rather than being converted.
            string[] stringParameters = parameters.Cast<string>().ToArray();

            if (stringParameters.Length == 0)
                throw new ArgumentException("Missing parameter: account name");
            if (stringParameters.Length > 2)
                throw new ArgumentException("To many parameters for account name");

            // With one argument, or an empty first one, the last argument is the full name;
            // otherwise domain and name are joined with a backslash, e.g. ("DOMAIN", "name") gives
            // "DOMAIN\name" and ("", "name") gives "name".
            var accountName = stringParameters.Length == 1 || String.IsNullOrEmpty(stringParameters[0])
                ? stringParameters[stringParameters.Length - 1]
                : stringParameters[0] + "\\" + stringParameters[1];
            return accountReferenceUtility.BuildAccountReferences(new[] { accountName }, AccountReferenceScope.AnyKind);
        }

        /// <summary>
        /// accountNamesToAccountReferences(name, ...) or (list of names): the references of all
        /// accounts that resolve.
        /// </summary>
        private object accountNamesToAccountReferences(IExpressionEvaluationEnvironment environment, object[] parameters)
        {
            // Flattens one level: a non-string enumerable argument contributes its items and any
            // other argument stays as one item; each then becomes its ToString text, null staying
            // null, e.g. ("a", ["b", "c"]) gives ["a", "b", "c"].
            var accountNames = parameters
                .SelectMany(parameter => parameter is IEnumerable list && parameter is not string ? list.Cast<object>() : new[] { parameter })
                .Select(name => name?.ToString())
                .ToArray();
            return accountReferenceUtility.BuildAccountReferences(accountNames, AccountReferenceScope.AnyKind);
        }
    }
}
