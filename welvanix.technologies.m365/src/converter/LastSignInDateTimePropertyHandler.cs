/*
 * Reduces a Graph sign-in activity record to one read-only date-time value.
 */
using Microsoft.Graph.Models;

using welvanix.technologies.m365.extensions;

namespace welvanix.technologies.m365.converter;

public sealed class LastSignInDateTimePropertyHandler : DateTimePropertyHandler
{
    public LastSignInDateTimePropertyHandler()
    {
        IsReadOnly = true;
        // Takes the last successful sign-in if set. Otherwise it takes the later of the
        // interactive and non-interactive times when both are set, with interactive winning ties.
        // After that it takes whichever one is set, else null.
        ConvertToPropertyDataValues = value => value is not SignInActivity signIn ? null
            : signIn.LastSuccessfulSignInDateTime.HasValue ? signIn.LastSuccessfulSignInDateTime.Value.ToString().GetArray()
            : signIn.LastSignInDateTime.HasValue && signIn.LastNonInteractiveSignInDateTime.HasValue &&
              signIn.LastSignInDateTime >= signIn.LastNonInteractiveSignInDateTime ? signIn.LastSignInDateTime.ToString().GetArray()
            : signIn.LastNonInteractiveSignInDateTime.HasValue ? signIn.LastNonInteractiveSignInDateTime.ToString().GetArray()
            : signIn.LastSignInDateTime.HasValue ? signIn.LastSignInDateTime.ToString().GetArray()
            : null;
        ConvertToPropertyObjectValue = null;
    }
}
