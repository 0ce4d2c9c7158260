/*
 * Base class for attributes that tag a method with the Graph permission it calls for. Each
 * subclass supplies a read and a modify permission name and id, and the constructor flag picks the
 * name that RequiredPermissionName returns.
 */
using System;

namespace welvanix.technologies.m365.attributes.apiPermissionAttributes
{
    /// <summary>
    /// One method can carry several of these attributes, and overriding methods do not inherit
    /// them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public abstract class GraphApiPermissionAttribute : Attribute
    {
        protected GraphApiPermissionAttribute(bool needsModifyPermission)
        {
            NeedsModifyPermission = needsModifyPermission;
        }

        public bool NeedsModifyPermission { get; }

        /// <summary>
        /// Built with true, this returns ModifyPermissionName, otherwise ReadPermissionName; either
        /// may be empty where a subclass defines no such permission.
        /// </summary>
        public string RequiredPermissionName => NeedsModifyPermission ? ModifyPermissionName : ReadPermissionName;
        public abstract string ReadPermissionName { get; }
        public abstract string ReadPermissionId { get; }
        public abstract string ModifyPermissionName { get; }
        public abstract string ModifyPermissionId { get; }
    }
}
