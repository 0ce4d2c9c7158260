/*
 * Defines the '/' separator and the character sets used to split and join M365 URIs.
 */
namespace welvanix.technologies.m365.constants;

public static class M365Pathes
{
    public const char Seperator = '/';
    public const string TenantUriPrefix = "www.";
    
    public static readonly char[] Seperators = { Seperator };
    public static readonly char[] UriSeparators = { '.', Seperator };
}
