/*
 * Text helpers that classify M365 URIs by how many '/' characters they contain, plus
 * case-insensitive search and capitalization.
 */
using System;
using System.Linq;
using welvanix.technologies.m365.constants;

namespace welvanix.technologies.m365.extensions;
public static class StringExtensions
{
    /// <summary>
    ///     Check if exception message contains the given text. Ignores casing.
    /// </summary>
    public static bool ContainsIgnoreCase(this string exceptionMessage, string text) => 
        exceptionMessage.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Example: "contoso.onmicrosoft.com" has no slash and three dot-separated parts, so it is a
    /// tenant. "host." has only one non-empty part, so it is not.
    /// </summary>
    public static bool IsTenantUri(this string uri) => 
        !uri.Contains("/") && uri.Contains('.') && 
        uri.Split(['.'], StringSplitOptions.RemoveEmptyEntries).Length > 1;

    /// <summary>
    /// Only a slash count of exactly one decides the result. containerId is the last split element
    /// and is set even when false is returned.
    /// </summary>
    public static bool IsEntraIdContainerUri(this string uri, out string containerId)
    {
        var pathElements = uri.Split(M365Pathes.UriSeparators);
        containerId = pathElements.Last();
        return uri.Count(c=>c=='/') == 1;
    }

    /// <summary>
    /// Two slashes mark an object URI. containerId is null when the split gives fewer than three
    /// elements.
    /// </summary>
    public static bool IsEntraIdObjectUri(this string uri, out string containerId, out string entityId)
    {
        var pathElements = uri.Split(M365Pathes.UriSeparators);
        containerId = pathElements.Length > 2 ? pathElements[pathElements.Length - 2] : null;
        entityId = pathElements.Last();
        return uri.Count(c=>c=='/') == 2;
    }

    /// <summary>
    /// Three slashes mark a child URI. Container and entity are taken counting back from the end
    /// and stay null if too few elements exist.
    /// </summary>
    public static bool IsEntraIdObjectChildUri(this string uri, out string containerId, out string entityId, out string childId)
    {
        var pathElements = uri.Split(M365Pathes.UriSeparators);
        containerId = pathElements.Length > 3 ? pathElements[pathElements.Length - 3] : null;
        entityId    = pathElements.Length > 2 ? pathElements[pathElements.Length - 2] : null;
        childId     = pathElements.Last();
        return uri.Count(c=>c=='/') == 3;
    }

    /// <summary>
    /// Uses the same one-slash rule as a container URI, so the two checks cannot tell their inputs
    /// apart.
    /// </summary>
    public static bool IsTeamsObjectUri(this string uri, out string entityId)
    {
        var pathElements = uri.Split(M365Pathes.UriSeparators);
        entityId = pathElements.Last();
        return uri.Count(c=>c=='/') == 1;
    }
    
    /// <summary>
    /// An empty string throws because First finds no character; only the first character changes.
    /// </summary>
    public static string FirstCharToUpper(this string text) => 
        text.First().ToString().ToUpper() + text.Substring(1);
}
