/*
 * Helpers that find a Microsoft Graph ODataError inside an exception and turn it into checks,
 * messages or resource error entries. GetODataError does the unwrapping: it accepts the error
 * itself, or the first inner exception of an AggregateException. ContainsODataErrorCode,
 * IsODataError, TryGetODataMessage and AddToResourceErrors all build on it. Plain message text
 * from any exception chain is collected recursively by GetAllMessageContent.
 */
using welvanix.core.framework.data;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using Microsoft.Graph.Models.ODataErrors;
using MessageData = welvanix.core.framework.data.MessageData;

namespace welvanix.technologies.m365.extensions;

public static class ExceptionExtensions
{
    public static bool ContainsODataErrorCode(this Exception exception, string oDataErrorCode)
    {
        // Equals here is an ordinal, case-sensitive comparison. When no ODataError is found, the
        // result is false.
        return exception.GetODataError()?.Error.Code.Equals(oDataErrorCode) ?? false;
    }

    public static ODataError GetODataError(this Exception exception)
    {
        ODataError oDataError = null;
        switch (exception)
        {
            case ODataError error: oDataError = error;
                break;
            case AggregateException aggregateException:
                // InnerException of an AggregateException is its first inner exception only. Later
                // inner exceptions and nested aggregates are not searched.
                if (aggregateException.InnerException is ODataError innerError)
                {
                    oDataError = innerError;
                }
                break;
        }

        return oDataError;
    }

    public static bool IsODataError(this Exception exception, out ODataError oDataError)
    {
        oDataError = exception.GetODataError();
        return oDataError is not null;
    }

    public static string TryGetODataMessage(this Exception exception)
    {
        // Non-OData exceptions fall back to ToString, which includes the type name and stack
        // trace, not just the message.
        return exception.IsODataError(out var oDataError) ? oDataError.GetODataMessage() : exception.ToString();
    }

    public static string GetODataMessage(this ODataError oDataError)
    {
        // For example, code "ErrorAccessDenied" and message "Access is denied." give
        // "ErrorAccessDenied: Access is denied.".
        return $"{oDataError.Error.Code}: {oDataError.Error.Message}";
    }

    public static bool IsMissingAppRoleError(this ODataError oDataError)
    {
        // These are ordinal, case-sensitive matches against exactly these three codes.
        return oDataError.Error.Code.Equals("Authorization_RequestDenied")
               || oDataError.Error.Code.Equals("Authentication_MSGraphPermissionMissing")
               || oDataError.Error.Code.Equals("ErrorAccessDenied");
    }

    public static bool MessageContains(this Exception exception, string text)
    {
        return exception.GetAllMessageContent().ContainsIgnoreCase(text);
    }

    /// <summary>
    /// Walks the chain recursively and puts a newline after each message. For example,
    /// Exception("a") with inner Exception("b") gives "a\nb\n". For an AggregateException, every
    /// inner exception is expanded in turn, and the aggregate's own message is not included.
    /// </summary>
    public static string GetAllMessageContent(this Exception exception)
    {
        var messageContent = string.Empty;
        if (exception is AggregateException aggregateException)
        {
            foreach (var innerException in aggregateException.InnerExceptions)
            {
                messageContent += innerException.GetAllMessageContent() + Environment.NewLine;
            }
        }
        else
        {
            messageContent += exception.Message + Environment.NewLine;
            if (exception.InnerException != null)
            {
                messageContent += exception.InnerException.GetAllMessageContent();
            }
        }
        return messageContent;
    }

    public static void AddToResourceErrors(this Exception exception, ResourceData resource)
    {
        // New errors are appended to the existing ones, and a null Errors array is treated as
        // empty.
        resource.Errors = (resource.Errors ?? Array.Empty<MessageData>()).Concat(
            new[]
            {
                new MessageData
                {
                    // The value 4 is the same technology id that the Entra Id plugins use to
                    // register their connector. NativeMessage holds the OData error as JSON when
                    // one is found, otherwise the exception message.
                    TechnologyId  = 4, //EntraId
                    NativeCode    = exception.HResult,
                    NativeMessage = exception.GetODataError()?.Error?.ToJsonString() ?? exception.Message,
                    Message       = "Resource failed to scan. Resource uri: ".ToLanguageString(resource.Uri),
                },
            }
        ).ToArray();
    }
}
