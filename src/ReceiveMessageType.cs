/// <summary>
/// Request kinds a client sends, byte-backed, numbered in declaration order from Login at 0.
/// </summary>
public enum ReceiveMessageType : byte
{
	Login,

	GetFreeCoin,
	GetFriendInfo,
	FriendshipOffer,
	FriendshipAccept,
	FriendshipReject,
	UpdateUser,
	GetUserInfo,
	RemoveFriend,

	GetLeaderboard,

	CheckVersion,

	ChangeServer,

	SendFeedback,
	FindUserByName
}
