/*
 * Holds one scanned directory entry: its LDAP path, access control list, properties and detected
 * problems, the last defaulting to an empty array.
 */
using welvanix.core.framework.data.io;
using welvanix.technologies.core.data;

namespace welvanix.technologies.activeDirectory.data.scanner;

public sealed class ActiveDirectoryEntryData
{
	public string LdapPath { get; set; }

	public AccessControlListData Acl { get; set; }

	public PropertyData[] Properties { get; set; }

	public string[] DetectedProblems { get; set; } = new string[0];
}
