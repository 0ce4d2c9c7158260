namespace welvanix.core.storages.mssql.data
{
    /// <summary>
    /// Links a message, by hash, to a mapping hash, an integer severity, and a related object's
    /// reference, type and technology id.
    /// </summary>
    public sealed class InputTaskPipelineTaskMessageData
    {
        public byte[] MappingHash { get; set; }
        public int Severity { get; set; }
        public string RelatedObjectReference { get; set; }
        public int RelatedObjectType { get; set; }
        public int RelatedObjectTechnologyId { get; set; }
        public byte[] MessageHash { get; set; }
    }
}
