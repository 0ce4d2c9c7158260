// Stands in for Microsoft.Graph.Beta.Models.ServicePrincipalSignInActivity (beta only: reports/servicePrincipalSignInActivities).
using System;
using System.Collections.Generic;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions.Serialization;

namespace Microsoft.Graph.Beta.Models
{
    /// <summary>
    /// Only appId and lastSignInActivity are mapped. The Graph beta model has more sign-in activity
    /// properties, which this stub drops on both read and write.
    /// </summary>
    public class ServicePrincipalSignInActivity : Entity, IParsable
    {
        public string AppId
        {
            get => BackingStore.Get<string>("appId");
            set => BackingStore.Set("appId", value);
        }

        public SignInActivity LastSignInActivity
        {
            get => BackingStore.Get<SignInActivity>("lastSignInActivity");
            set => BackingStore.Set("lastSignInActivity", value);
        }

        public static new ServicePrincipalSignInActivity CreateFromDiscriminatorValue(IParseNode parseNode) => new ServicePrincipalSignInActivity();

        public override IDictionary<string, Action<IParseNode>> GetFieldDeserializers() =>
            new Dictionary<string, Action<IParseNode>>(base.GetFieldDeserializers())
            {
                { "appId", n => AppId = n.GetStringValue() },
                { "lastSignInActivity", n => LastSignInActivity = n.GetObjectValue(SignInActivity.CreateFromDiscriminatorValue) },
            };

        public override void Serialize(ISerializationWriter writer)
        {
            base.Serialize(writer);
            writer.WriteStringValue("appId", AppId);
            writer.WriteObjectValue("lastSignInActivity", LastSignInActivity);
        }
    }
}
