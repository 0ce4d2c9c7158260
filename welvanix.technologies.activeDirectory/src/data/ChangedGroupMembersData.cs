/*
 * Holds the distinguished names of accounts added to and removed from a group; both default to
 * empty arrays, not null.
 */
using System;

namespace welvanix.technologies.activeDirectory.data;

public sealed class ChangedGroupMembersData
{
	public string[] AddedMemberAccountDistinguishedNames { get; set; } = Array.Empty<string>();

	public string[] RemovedMemberAccountDistinguishedNames { get; set; } = Array.Empty<string>();
}
