/// <summary>
/// Reply kinds, written as the first byte of each server reply.
/// </summary>
public enum SendMessageType : byte
{
	Logined,
	UnableToLogin,

	GetFreeCoin,
	GetFriendInfo,
	FriendshipOffer,
	FriendshipAccept,
	GetUserInfo,
	RemoveFriend,

	GetLeaderboard,

	UpdateUser,

	CheckVersion,

	FindUsersByName
}
