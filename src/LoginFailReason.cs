/// <summary>
/// Why a login is refused, held in one byte for messages.
/// </summary>
public enum LoginFailReason : byte
{
    UserDoesNotExist, WrongLoginOrPassword, UsedLogin, InvalidSign
}
