/*
 * Keeps a set of sharing participants keyed by user name and converts it into a publication ACL.
 * Each addition validates the user name, then either inserts a new participant or overwrites the
 * role of an existing one, so the last role given for a name wins. Single-name lookups, additions
 * and removals take a lock on the dictionary. Roles are mapped to permissions only when ToACL is
 * called.
 */
#region Using directives

using DORLERIA.Publications.Data;
using DORLERIA.Validation;
using Common;

#endregion

namespace DORLERIA.Publications;

public class SharingGroup
{
	private Dictionary<string, SharingParticipant> _pmap;

	public IEnumerable<SharingParticipant> Participants => _pmap.Values;

	public SharingGroup()
	{
		_pmap = new Dictionary<string, SharingParticipant>();
	}

	public string ToDebugString()
	{
		return (from p in _pmap.Values
				select $"- {p.Role,-16} {p.UserName}")
			.ToSeparatorList("\n");
	}

	/// <summary>
	/// Throws ApplicationException, using a default message when none is given.
	/// </summary>
	protected void Check(bool condition, string message = null)
	{
		if (!condition) throw new ApplicationException(message ?? "E4525-23: sharing group check.");
	}

	public SharingGroup WithParticipant(string username, SharingRole role = SharingRole.Contributor)
	{
		// Null or empty names are rejected first; any other name the validator refuses fails on
		// the next line.
		if (string.IsNullOrEmpty(username)) throw new ArgumentNullException(nameof(username));
		if (!UserNameValidator.IsValidUserName(username)) throw new ArgumentException($"E4525-55: sharing participant username {username.Quote()} was malformed.");

		lock (_pmap)
		{
			// An existing entry is updated in place, so a participant object returned earlier by
			// GetParticipant sees the new role.
			if (!_pmap.TryGetValue(username, out var p))
			{
				p = new SharingParticipant();
				p.UserName = username;
				p.Role = role;

				_pmap[username] = p;
			}
			else
				p.Role = role;
		}

		return this;
	}

	public SharingGroup WithParticipant(SharingParticipant participant)
	{
		// Copies only the name and role, so the passed object itself is never stored; a null
		// participant throws on reading UserName.
		WithParticipant(participant.UserName, participant.Role);
		return this;
	}

	public SharingGroup WithParticipants(IEnumerable<SharingParticipant> participants)
	{
		// participants must not be null; every entry is validated in turn, so one bad name throws
		// partway through and the entries before it stay added.
		foreach (var p in participants)
			WithParticipant(p);

		return this;
	}

	public SharingGroup WithGroup(SharingGroup other)
	{
		// Roles from other overwrite roles already held here for the same names.
		if (other != null)
			WithParticipants(other.Participants);

		return this;
	}

	/// <summary>
	/// Returns null when the name is absent; a null username makes the dictionary lookup throw.
	/// </summary>
	public SharingParticipant GetParticipant(string username)
	{
		SharingParticipant p;

		lock (_pmap)
		{
			_pmap.TryGetValue(username, out p);
		}

		return p;
	}

	public PublicationACL ToACL()
	{
		return new PublicationACL(Participants.Select(ConvertToACEntry));
	}

	public bool Remove(string username)
	{
		bool removed;

		lock (_pmap)
		{
			removed = _pmap.Remove(username);
		}
		return removed;
	}

	private PublicationACEntry ConvertToACEntry(SharingParticipant argument)
	{
		return new PublicationACEntry(argument.UserName, ConvertToPermission(argument.Role));
	}

	private PublicationPermission ConvertToPermission(SharingRole role)
	{
		// Administrator maps to write, Owner to owner, and every other role, Contributor included,
		// to read.
		return role switch
		{
			SharingRole.Administrator => PublicationPermission.write,
			SharingRole.Owner => PublicationPermission.owner,
			_ => PublicationPermission.read
		};
	}
}
