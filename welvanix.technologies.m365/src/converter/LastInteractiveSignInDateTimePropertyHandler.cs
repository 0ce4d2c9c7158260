/*
 * Reads LastSignInDateTime from a SignInActivity as text; a missing activity or date yields null,
 * and the property cannot be set.
 */
using Microsoft.Graph.Models;
using welvanix.technologies.m365.extensions;

namespace welvanix.technologies.m365.converter
{
    /// <summary>
    /// Uses LastSignInDateTime, which is read-only with no parser.
    /// </summary>
    public sealed class LastInteractiveSignInDateTimePropertyHandler : DateTimePropertyHandler
    {
        public LastInteractiveSignInDateTimePropertyHandler()
        {
            IsReadOnly = true;
            
            ConvertToPropertyDataValues = value => (value as SignInActivity)?.LastSignInDateTime?.ToString().GetArray();

            // Drops the inherited back-conversion so values cannot be written.
            ConvertToPropertyObjectValue = null;
        }
    }
}
