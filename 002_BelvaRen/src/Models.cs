/*
 * Immutable records for presence exceptions, follow relationships, chat groups, group actions,
 * invitations and conversations; Conversation derives display values from its self, group and peer
 * fields.
 */
namespace BelvaRen;

internal sealed record PresenceException(
	Account User,
	bool Allowed,
	long Version);

internal sealed record Relationship(
	bool Following,
	bool Requested);

internal sealed record ChatGroup(string Title);

internal sealed record ChatGroupDetails(
	string Title,
	string OwnerId,
	Account[] Members,
	Account[] Invited);

internal sealed record ChatGroupAction(
	string Action,
	string Title = "",
	string Handle = "",
	string MemberId = "");

internal sealed record ChatGroupInvitation(
	string Id,
	string Title,
	string From);

internal sealed record Conversation(
	string Id,
	Account Peer,
	ChatGroup? Group,
	bool Self,
	bool CanSend,
	long VisibleFrom,
	string LastMessage,
	long Unread,
	long LastReadSequence,
	long LastMessageSequence,
	bool BlockedByMe = false)
{
	/// <summary>
	/// Gives the peer only for a one-to-one chat whose peer has a non-empty id and handle; self
	/// chats and groups give null.
	/// </summary>
	public Account? DirectPeer =>
		!Self && Group is null && Peer is { Id: { Length: > 0 }, Handle: { Length: > 0 } }
			? Peer
			: null;

	/// <summary>
	/// Self chat wins over group title, which wins over peer nickname, then a fixed fallback label.
	/// </summary>
	public string Name =>
		Self
			? "Избранное"
			: Group?.Title ?? Peer?.Nickname ?? "Диалог";

	public string Detail =>
		Group is not null
			? "Группа"
			: Peer?.Handle is { Length: > 0 } handle
				? "@" + handle
				: "";
}
