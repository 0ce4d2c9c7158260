using System.Collections.Generic;
using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.comparer
{
    public sealed class ServicePlanComparer : IEqualityComparer<ServicePlanInfo>
    {
        /// <summary>
        /// Two null references are equal, and null never equals an instance. Instances of different
        /// runtime types never match.
        /// </summary>
        public bool Equals(ServicePlanInfo x, ServicePlanInfo y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (ReferenceEquals(x, null)) return false;
            if (ReferenceEquals(y, null)) return false;
            if (x.GetType() != y.GetType()) return false;
            // AdditionalData and BackingStore are compared with their own Equals, so equality
            // depends on how those types define it. A null AdditionalData or BackingStore on x
            // throws.
            return x.AdditionalData.Equals(y.AdditionalData) && x.AppliesTo == y.AppliesTo && x.BackingStore.Equals(y.BackingStore) && x.OdataType == y.OdataType && x.ProvisioningStatus == y.ProvisioningStatus && x.ServicePlanId.Equals(y.ServicePlanId) && x.ServicePlanName == y.ServicePlanName;
        }

        public int GetHashCode(ServicePlanInfo obj)
        {
            // The unchecked block lets the multiply and xor wrap on overflow instead of throwing.
            unchecked
            {
                // AdditionalData, BackingStore and ServicePlanId are hashed without null checks,
                // unlike the string fields below, so a null AdditionalData or BackingStore throws.
                var hashCode = obj.AdditionalData.GetHashCode();
                hashCode = (hashCode * 397) ^ (obj.AppliesTo != null ? obj.AppliesTo.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ obj.BackingStore.GetHashCode();
                hashCode = (hashCode * 397) ^ (obj.OdataType != null ? obj.OdataType.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (obj.ProvisioningStatus != null ? obj.ProvisioningStatus.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ obj.ServicePlanId.GetHashCode();
                hashCode = (hashCode * 397) ^ (obj.ServicePlanName != null ? obj.ServicePlanName.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
