/*
 * Integer codes for relation kinds: account reference 1, resource URI 2.
 */
namespace welvanix.core.storages.mssql.constants
{
    public static class RelationKinds
    {
        public const int AccountReference = 1;
        public const int ResourceUri = 2;
    }
}
