// Stand-in for Windows PowerShell's object model (PSObject, its properties and PSCredential):
// no PowerShell runtime exists under Mono.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace System.Management.Automation
{
    public abstract class PSPropertyInfo
    {
        public string Name { get; protected set; }
        public abstract object Value { get; set; }
        public virtual bool IsGettable => true;
    }

    public sealed class PSNoteProperty : PSPropertyInfo
    {
        public PSNoteProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public override object Value { get; set; }
    }

    public sealed class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private readonly List<T> members = new List<T>();

        public void Add(T member) => members.Add(member);

        public T this[string name] => members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<T> GetEnumerator() => members.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PSObject
    {
        public PSObject()
        {
            // Here the empty object is its own BaseObject; PowerShell uses a PSCustomObject.
            BaseObject = this;
        }

        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; }

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; } = new PSMemberInfoCollection<PSPropertyInfo>();

        public override string ToString() => ReferenceEquals(BaseObject, this) ? string.Join("; ", Properties.Select(p => p.Name + "=" + p.Value)) : BaseObject?.ToString();
    }

    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public SecureString Password { get; }
    }
}
