// Stands in for Microsoft.Graph.Beta.Models.UnifiedRoleDefinition: the v1.0 role definition and the beta-only isPrivileged.
using System;
using System.Collections.Generic;
using Microsoft.Kiota.Abstractions.Serialization;

namespace Microsoft.Graph.Beta.Models
{
    /// <summary>
    /// Unlike the Graph beta model, this type is also a v1.0
    /// Microsoft.Graph.Models.UnifiedRoleDefinition, because it derives from that class.
    /// </summary>
    public class UnifiedRoleDefinition : Microsoft.Graph.Models.UnifiedRoleDefinition, IParsable
    {
        public bool? IsPrivileged
        {
            get => BackingStore.Get<bool?>("isPrivileged");
            set => BackingStore.Set("isPrivileged", value);
        }

        public static new UnifiedRoleDefinition CreateFromDiscriminatorValue(IParseNode parseNode) => new UnifiedRoleDefinition();

        public override IDictionary<string, Action<IParseNode>> GetFieldDeserializers() =>
            new Dictionary<string, Action<IParseNode>>(base.GetFieldDeserializers()) { { "isPrivileged", n => IsPrivileged = n.GetBoolValue() } };

        public override void Serialize(ISerializationWriter writer)
        {
            base.Serialize(writer);
            writer.WriteBoolValue("isPrivileged", IsPrivileged);
        }
    }
}
