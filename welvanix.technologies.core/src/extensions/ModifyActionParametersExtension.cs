namespace welvanix.technologies.core.extensions
{
    using welvanix.core.framework.extensions;
    using welvanix.technologies.core.data;
    using welvanix.core.framework.data.io;
    using welvanix.technologies.core.data.modification;
    using welvanix.technologies.core.interfaces.connector;

    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Provides methods to work with modify action parameters extension.
    /// </summary>
    public static class ModifyActionParametersExtension
    {
        /// <summary>
        /// Looks for the first parameter with name.
        /// </summary>
        /// <param name="actionParameters">The action parameters <see cref="ModifyActionParameterData"/> collection.</param>
        /// <param name="name">The name of action parameter.</param>
        /// <param name="value">The parameter value.</param>
        /// <typeparam name="T">Required type of the value.</typeparam>
        /// <returns>True if action parameter is in collection and value converted to type successfully, False otherwise.</returns>
        public static bool TryGetValue<T>(this ModifyActionParameterData[] actionParameters, string name, out T value)
        {
            value = default;

            if ((actionParameters == null) || (actionParameters.Length == 0))
            {
                return false;
            }

            foreach (var actionParameter in actionParameters)
            {
                // Names compare case sensitively; a matching name whose value does not convert is
                // skipped and later entries are still tried.
                if (String.Equals(actionParameter.Name, name) && actionParameter.Value.TryConvert<T>(out value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Set <see cref="AccessControlListEntryData.AccessRightCategoryId"/> by calculating it based on the <see cref="AccessControlListEntryData.AccessMask"/> and the technology specific category implementation.
        /// </summary>
        /// <param name="actionParameters">The action parameters <see cref="ModifyActionParameterData"/> collection (e.g. <see cref="ModifyActionParameterData"/>[parameter]<see cref="AccessControlListEntryData"/>).</param>
        /// <param name="technologyConnector">The technology <see cref="ITechnologyConnector"/>.</param>
        /// <param name="accessRightCategories">The <see cref="AccessRightCategoryData"/> collection.</param>
        public static ModifyActionParameterData[] SetAccessRightCategories(this ModifyActionParameterData[] actionParameters,
            ITechnologyConnector technologyConnector,
            Dictionary<string, AccessRightCategoryData> accessRightCategories)
        {
            if ((actionParameters == null) || (actionParameters.Length == 0))
            {
                return actionParameters;
            }

            foreach (var actionParameter in actionParameters)
            {
                // Category ids are written into the parameter values in place; the same array is
                // returned for chaining.
                setAccessRightCategories(actionParameter.Value, technologyConnector, accessRightCategories);
            }

            return actionParameters;
        }

        /// <summary>
        /// Walks nested collections recursively so entries inside lists or arrays get categories
        /// too; other values are ignored.
        /// </summary>
        private static void setAccessRightCategories(object value, ITechnologyConnector technologyConnector, Dictionary<string, AccessRightCategoryData> accessRightCategories)
        {
            if (value is AccessControlListEntryData ace)
            {
                ace.AccessRightCategoryId = technologyConnector.AccessRightConnector.CalculateCategory(accessRightCategories, ace);
            }
            else if (value is IEnumerable enumerable)
            {
                foreach (var childValue in enumerable)
                {
                    setAccessRightCategories(childValue, technologyConnector, accessRightCategories);
                }
            }
        }
    }
}
