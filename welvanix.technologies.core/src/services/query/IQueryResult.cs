/*
 * Marker interface with no members for query result types.
 */
namespace welvanix.technologies.core.services.query
{
    public interface IQueryResult
    {
    }
}
