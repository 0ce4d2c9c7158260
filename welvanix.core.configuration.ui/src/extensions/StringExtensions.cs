/*
 * Adds Fmt, a shorthand that passes the string and its arguments straight to string.Format.
 */
namespace welvanix.core.configuration.ui.extensions
{
    public static class StringExtensions
    {
        public static string Fmt(this string value, params object[] args)
        {
            return string.Format(value, args);
        }
    }
}
