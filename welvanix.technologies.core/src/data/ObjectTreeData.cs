/*
 * A generic tree node holding an object, its parent object and its child nodes. Children starts
 * null until assigned.
 */
using System.Diagnostics.CodeAnalysis;

namespace welvanix.technologies.core.data
{
    public sealed class ObjectTreeData<TObject>where TObject : class
    {
        public TObject Parent { get; set; }
        public TObject Object { get; set; }
        public ObjectTreeData<TObject>[] Children { get; set; }
    }
}
