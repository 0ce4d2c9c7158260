/*
 * Builds a T from a local user's name, comment and SID.
 */
namespace welvanix.technologies.core.delegates
{
    public delegate T LocalUserConverter<T>(string userName, string comment, string sid);
}
