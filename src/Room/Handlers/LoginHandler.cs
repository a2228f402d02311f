/*
 * Handles a login request in two steps on the same instance. ReadMessage reads a provider byte and
 * that provider's fields into instance fields, and ExecuteMessage then acts on them, the order
 * that HandleMessage enforces. Auto and Login check credentials, Register converts the current
 * account, and Guest creates a user after an IP country lookup. Facebook and Google exchange a
 * sign code for a profile, then either log into a linked account or convert the current one.
 * Replies start with a SendMessageType byte: Logined plus the serialized user, or UnableToLogin
 * plus a LoginFailReason byte.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using WindCompany.Network;

namespace Room.Handlers
{
    public class LoginHandler : MessageHandler
    {
        /// <summary>
        /// Raw provider byte; the cast below does no range check, so a value with no matching
        /// ProviderType reads like Guest and gets no reply at all in ExecuteMessage.
        /// </summary>
        private byte providerByte;
        private ProviderType provider;

        /// <summary>
        /// Read only for Auto, which logs in by account ID and password instead of by login name.
        /// </summary>
        private long userID;

        private string nickname;
        private string login;
        private string password;

        /// <summary>
        /// Token from the client for Facebook or Google, handed to SignApi to fetch the profile.
        /// </summary>
        private string signCode;

        /// <summary>
        /// Account already bound to this connection in OnlineUsers; the Login, Register, Facebook
        /// and Google paths read it so they can delete, convert or replace that account.
        /// </summary>
        private long accountID;

        /// <summary>
        /// Fills the fields for the chosen provider in wire order, each Read also advancing
        /// receivedLength, and any failed read returns false so ExecuteMessage is skipped. For
        /// Register, the payload after the provider byte must be nickname, then login, then
        /// password.
        /// </summary>
        public override bool ReadMessage(Datagram receiveDatagram, int receivedLength)
        {
            if (!receiveDatagram.Read(ref providerByte, ref receivedLength))
                return false;

            provider = (ProviderType)providerByte;

            switch (provider)
            {
                case ProviderType.Auto:
                    if (!receiveDatagram.Read(ref userID, ref receivedLength))
                        return false;
                    if (!receiveDatagram.Read(ref password, ref receivedLength))
                        return false;
                    break;
                case ProviderType.Login:
                    // These providers need an earlier session, such as a Guest or Auto login,
                    // because the sender must already be in OnlineUsers; a fresh connection
                    // sending Login first is rejected here.
                    if (!Network.OnlineUsers.TryGetValue(senderID, out accountID))
                        return false;
                    if (!receiveDatagram.Read(ref login, ref receivedLength))
                        return false;
                    if (!receiveDatagram.Read(ref password, ref receivedLength))
                        return false;
                    break;
                case ProviderType.Register:
                    if (!Network.OnlineUsers.TryGetValue(senderID, out accountID))
                        return false;
                    if (!receiveDatagram.Read(ref nickname, ref receivedLength))
                        return false;
                    if (!receiveDatagram.Read(ref login, ref receivedLength))
                        return false;
                    if (!receiveDatagram.Read(ref password, ref receivedLength))
                        return false;
                    break;
                case ProviderType.Facebook:
                    if (!Network.OnlineUsers.TryGetValue(senderID, out accountID))
                        return false;
                    if (!receiveDatagram.Read(ref signCode, ref receivedLength))
                        return false;
                    break;
                case ProviderType.Google:
                    if (!Network.OnlineUsers.TryGetValue(senderID, out accountID))
                        return false;
                    if (!receiveDatagram.Read(ref signCode, ref receivedLength))
                        return false;
                    break;
                // Guest needs nothing beyond the provider byte.
                case ProviderType.Guest:
                default:
                    break;
            }

            // Runs after the reads for every provider, so even a Guest request from a connection
            // not in CheckedConnections is dropped without a reply.
            if (!Network.CheckedConnections.Contains(senderID))
                return false;

            return true;
        }

        public override void ExecuteMessage(Datagram sendDatagram)
        {
            switch (provider)
            {
                case ProviderType.Auto:
                    // Any null result is answered with UserDoesNotExist.
                    UserData autoUser = UsersDatabase.Login(userID, password);

                    if (!object.Equals(autoUser, null))
                    {
                        Network.Logined(autoUser, senderID);

                        // Reply layout: the Logined byte, then the user's serialized bytes written
                        // from offset 0.
                        sendDatagram.Reset().Write((byte)SendMessageType.Logined).Write(autoUser.Serialize(), 0);
                        Network.SendReliable(senderID);
                    }
                    else
                    {
                        sendDatagram.Reset().Write((byte)SendMessageType.UnableToLogin).Write((byte)LoginFailReason.UserDoesNotExist);
                        Network.SendReliable(senderID);
                    }

                    break;
                case ProviderType.Guest:
                    UserData newUser = new UserData();
                    // The password and nickname are made before the request, so the lookup
                    // callback only has to build and store the user.
                    string guestPassword = "p_" + UsersDatabase.GenerateCode(20);
                    string guestNickname = "Guest_" + UsersDatabase.GenerateCode(8);
                    string ipAddress = WindCompany.Network.WindNetwork.GetIPAddress(senderID);

                    // The user is created, stored, logged in and answered only inside this
                    // callback, so nothing is sent until the ipwhois request completes, and
                    // sendDatagram is written then rather than during ExecuteMessage.
                    Network.Request("https://ipwhois.app/json/" + ipAddress, data =>
                    {
                        IP_Info ip_Info = JsonUtility.FromJson<IP_Info>(data);

                        // The parse result is ignored, so on failure countryCode keeps its
                        // default, Unknown. For example "US" gives US, while "DE", a lowercase
                        // "us" or a missing code gives Unknown.
                        Enum.TryParse(ip_Info.country_code, out CountryCode countryCode);
                        newUser.Init(UsersDatabase.GenerateID, ProviderType.Guest, "guest", guestPassword, guestNickname, countryCode);
                        UsersDatabase.AddUser(newUser);
                        Network.Logined(newUser, senderID);

                        sendDatagram.Reset().Write((byte)SendMessageType.Logined).Write(newUser.Serialize(), 0);
                        Network.SendReliable(senderID);
                    });

                    break;
                case ProviderType.Login:
                    UserData loginUser = UsersDatabase.Login(login, password);

                    if (loginUser != null)
                    {
                        // A guest account the connection was using is deleted once a real login
                        // succeeds; a non-guest current account is kept.
                        if (UsersDatabase.FindUser(accountID).Provider.Equals(ProviderType.Guest))
                            UsersDatabase.RemoveUser(accountID);

                        Network.Logined(loginUser, senderID);

                        sendDatagram.Reset().Write((byte)SendMessageType.Logined).Write(loginUser.Serialize(), 0);
                        Network.SendReliable(senderID);
                    }
                    else
                    {
                        sendDatagram.Reset().Write((byte)SendMessageType.UnableToLogin).Write((byte)LoginFailReason.WrongLoginOrPassword);
                        Network.SendReliable(senderID);
                    }

                    break;
                case ProviderType.Register:
                    // Registering converts the connection's current account in place, so its ID
                    // and other data stay and only provider, nickname, login and password change.
                    // If that account is not found, no reply is sent.
                    UserData registerUser = UsersDatabase.FindUser(accountID);

                    if (!object.Equals(registerUser, null))
                    {
                        // CheckLogin returning true is treated as the login being free; false is
                        // answered with UsedLogin.
                        if (UsersDatabase.CheckLogin(login))
                        {
                            registerUser.Provider = ProviderType.Login;
                            registerUser.Nickname = nickname;
                            registerUser.Login = login;
                            registerUser.Password = password;
                            UsersDatabase.UpdateUser(registerUser);

                            Network.Logined(registerUser, senderID);

                            sendDatagram.Reset().Write((byte)SendMessageType.Logined).Write(registerUser.Serialize(), 0);
                            Network.SendReliable(senderID);
                        }
                        else
                        {
                            sendDatagram.Reset().Write((byte)SendMessageType.UnableToLogin).Write((byte)LoginFailReason.UsedLogin);
                            Network.SendReliable(senderID);
                        }
                    }

                    break;
                case ProviderType.Facebook:
                    // The profile arrives in a callback; any sign error is answered with
                    // InvalidSign and nothing else changes.
                    SignApi.Facebook.GetUserData(signCode, (userResponse, signError) =>
                    {
                        if (!object.Equals(signError, null))
                        {
                            sendDatagram.Reset().Write((byte)SendMessageType.UnableToLogin).Write((byte)LoginFailReason.InvalidSign);
                            Network.SendReliable(senderID);
                            return;
                        }

                        // Facebook accounts are keyed by a prefixed login, so a profile id 123
                        // becomes fb123 and AlternateLogin can find an account linked earlier.
                        string login = "fb" + userResponse.id;
                        UserData foundUser = UsersDatabase.AlternateLogin(login);

                        if (!object.Equals(foundUser, null))
                        {
                            Network.Logined(foundUser, senderID);

                            sendDatagram.Reset().Write((byte)SendMessageType.Logined).Write(foundUser.Serialize(), 0);
                            Network.SendReliable(senderID);

                            // Here the guest check runs after the reply, on the account that was
                            // current before the switch.
                            if (UsersDatabase.FindUser(accountID).Provider.Equals(ProviderType.Guest))
                                UsersDatabase.RemoveUser(accountID);
                        }
                        else
                        {
                            // With no linked account yet, the current account becomes the Facebook
                            // account, with a random password and the profile's first name. If the
                            // current account no longer exists, InvalidSign is sent.
                            foundUser = UsersDatabase.FindUser(accountID);

                            if (object.Equals(foundUser, null))
                            {
                                sendDatagram.Reset().Write((byte)SendMessageType.UnableToLogin).Write((byte)LoginFailReason.InvalidSign);
                                Network.SendReliable(senderID);
                                return;
                            }

                            foundUser.Provider = ProviderType.Facebook;
                            foundUser.Login = login;
                            foundUser.Password = GeneratePassword();
                            foundUser.Nickname = userResponse.first_name;
                            UsersDatabase.UpdateUser(foundUser);

                            Network.Logined(foundUser, senderID);

                            sendDatagram.Reset().Write((byte)SendMessageType.Logined).Write(foundUser.Serialize(), 0);
                            Network.SendReliable(senderID);
                        }
                    });

                    break;
                case ProviderType.Google:
                    // Same flow as Facebook, but with the go prefix and the given_name field, so
                    // Google id 123 becomes go123 and never matches fb123.
                    SignApi.Google.GetUserData(signCode, (userResponse, signError) =>
                    {
                        if (!object.Equals(signError, null))
                        {
                            sendDatagram.Reset().Write((byte)SendMessageType.UnableToLogin).Write((byte)LoginFailReason.InvalidSign);
                            Network.SendReliable(senderID);
                            return;
                        }

                        string login = "go" + userResponse.id;
                        UserData foundUser = UsersDatabase.AlternateLogin(login);

                        if (!object.Equals(foundUser, null))
                        {
                            Network.Logined(foundUser, senderID);

                            sendDatagram.Reset().Write((byte)SendMessageType.Logined).Write(foundUser.Serialize(), 0);
                            Network.SendReliable(senderID);

                            if (UsersDatabase.FindUser(accountID).Provider.Equals(ProviderType.Guest))
                                UsersDatabase.RemoveUser(accountID);
                        }
                        else
                        {
                            foundUser = UsersDatabase.FindUser(accountID);

                            if (object.Equals(foundUser, null))
                            {
                                sendDatagram.Reset().Write((byte)SendMessageType.UnableToLogin).Write((byte)LoginFailReason.InvalidSign);
                                Network.SendReliable(senderID);
                                return;
                            }

                            foundUser.Provider = ProviderType.Google;
                            foundUser.Login = login;
                            foundUser.Password = GeneratePassword();
                            foundUser.Nickname = userResponse.given_name;
                            UsersDatabase.UpdateUser(foundUser);

                            Network.Logined(foundUser, senderID);

                            sendDatagram.Reset().Write((byte)SendMessageType.Logined).Write(foundUser.Serialize(), 0);
                            Network.SendReliable(senderID);
                        }
                    });

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds a 12-character password from a cryptographic generator. For each character, one
        /// byte picks the class (mod 3 gives digit, upper or lower case) and the other picks within
        /// it. For example, bytes 7 and 200 give 7 % 3 = 1, then 65 + 200 % 26 = 83, which is S.
        /// </summary>
        private string GeneratePassword()
        {
            StringBuilder builder = new StringBuilder();

            // The using block disposes the generator once all characters are drawn.
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[2];

                for (int i = 0; i < 12; i++)
                {
                    random.GetBytes(buffer);

                    int charCode;
                    switch (buffer[0] % 3)
                    {
                        case 0:
                            charCode = 48 + buffer[1] % 10;
                            break;
                        case 1:
                            charCode = 65 + buffer[1] % 26;
                            break;
                        default:
                            charCode = 97 + buffer[1] % 26;
                            break;
                    }

                    builder.Append((char)charCode);
                }
            }

            return builder.ToString();
        }
    }
}
