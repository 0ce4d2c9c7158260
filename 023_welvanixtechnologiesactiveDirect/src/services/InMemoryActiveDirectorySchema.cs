namespace welvanix.technologies.activeDirectory.services
{
    public partial class InMemoryActiveDirectorySchema
    {
        /// <summary>
        /// Parameterless public constructor; creating an instance needs no arguments or setup.
        /// </summary>
        public InMemoryActiveDirectorySchema()
        {
        }
    }
}
