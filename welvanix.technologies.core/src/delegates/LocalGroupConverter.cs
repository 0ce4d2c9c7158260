/*
 * Builds a T from a local group's name, description, SID and member SIDs.
 */
namespace welvanix.technologies.core.delegates
{
    public delegate T LocalGroupConverter<T>(string groupName, string description, string sid, string[] memberSids);
}
