/*
 * Reads the last non-interactive sign-in time from a SignInActivity value as one string.
 */
using Microsoft.Graph.Models;
using welvanix.technologies.m365.extensions;

namespace welvanix.technologies.m365.converter
{
    public sealed class LastNonInteractiveSignInDateTimePropertyHandler : DateTimePropertyHandler
    {
        public LastNonInteractiveSignInDateTimePropertyHandler()
        {
            IsReadOnly = true;
            ConvertToPropertyDataValues = value => (value as SignInActivity)?.LastNonInteractiveSignInDateTime?.ToString().GetArray();
            // Clearing the inherited parser makes this property read-only, so SetProperty throws
            // at the IsReadOnly check.
            ConvertToPropertyObjectValue = null;
        }
    }
}
