/*
 * Compares Graph ServicePlanInfo objects by value, so they can serve as keys in hash sets or
 * dictionaries or be filtered for duplicates. Equals checks the AdditionalData entries and five
 * plain properties. GetHashCode mixes the AdditionalData entry count with the same five
 * properties, so plans that compare equal also hash alike.
 */
using System.Collections.Generic;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.comparer
{
    public sealed class ServicePlanComparer : IEqualityComparer<ServicePlanInfo>
    {
        public bool Equals(ServicePlanInfo x, ServicePlanInfo y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (ReferenceEquals(x, null)) return false;
            if (ReferenceEquals(y, null)) return false;
            // An object of a derived type never equals a plain ServicePlanInfo, even when every
            // value matches.
            if (x.GetType() != y.GetType()) return false;
            // AdditionalData is compared entry by entry. BackingStore is not compared, since the
            // properties it holds are compared directly below.
            return AdditionalDataEquals(x.AdditionalData, y.AdditionalData) && x.AppliesTo == y.AppliesTo && x.OdataType == y.OdataType && x.ProvisioningStatus == y.ProvisioningStatus && x.ServicePlanId.Equals(y.ServicePlanId) && x.ServicePlanName == y.ServicePlanName;
        }

        private static bool AdditionalDataEquals(IDictionary<string, object> a, IDictionary<string, object> b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            // Each dictionary holds unique keys, so equal counts plus every key of a being found
            // in b means b has no extra keys. For example, {x:1} and {y:1} have the same count but
            // fail at the lookup.
            if (a.Count != b.Count) return false;
            foreach (var pair in a)
            {
                // Values are compared with object.Equals, so nested lists or dictionaries match
                // only if their own Equals says they do.
                if (!b.TryGetValue(pair.Key, out var value) || !object.Equals(pair.Value, value)) return false;
            }
            return true;
        }

        public int GetHashCode(ServicePlanInfo obj)
        {
            unchecked
            {
                // The AdditionalData entry count and ServicePlanId are hashed without null checks,
                // unlike the string fields below, so a null AdditionalData throws.
                var hashCode = obj.AdditionalData.Count;
                // Each step multiplies by the odd number 397 before the XOR, so the order of the
                // fields matters. The unchecked block lets the product wrap around instead of
                // throwing on overflow.
                hashCode = (hashCode * 397) ^ (obj.AppliesTo != null ? obj.AppliesTo.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (obj.OdataType != null ? obj.OdataType.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (obj.ProvisioningStatus != null ? obj.ProvisioningStatus.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ obj.ServicePlanId.GetHashCode();
                hashCode = (hashCode * 397) ^ (obj.ServicePlanName != null ? obj.ServicePlanName.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
