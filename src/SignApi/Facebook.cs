/*
 * Signs a player in through Facebook in the browser and hands back the account's profile through a
 * callback. A hidden singleton MonoBehaviour exists to run the coroutines. GetSignCode reserves a
 * random transmission ID with the game's web server, opens the OAuth dialog with that ID inside
 * the state parameter, and then asks the web server for the code tied to that ID. GetUserData
 * trades the code for an access token and uses the token to read the profile fields. SigninLocal
 * chains the two, and each failure reaches the callback as an error string.
 */
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System;
using UnityEngine.Networking;
using UnityEngine;

namespace SignApi
{
    public class Facebook : MonoBehaviour
    {
        /// <summary>
        /// On success, error is null. On failure, the data argument is empty or default and error
        /// holds the reason.
        /// </summary>
        public delegate void SignCodeCallback(string signCode, string error = null);
        public delegate void UserDataCallback(UserResponseData userResponseData, string error = null);

        static Facebook instance;
        public static Facebook Instance
        {
            get
            {
                // Created on first access. HideInHierarchy keeps the carrier object out of the
                // editor's hierarchy view.
                if (Equals(instance, default))
                {
                    var newInstance = new GameObject(Provider);
                    newInstance.hideFlags = HideFlags.HideInHierarchy;

                    instance = newInstance.AddComponent<Facebook>();
                }

                return instance;
            }
        }

        const string ApiVersion = "v14.0";
        const string AppID = "YOUR_FACEBOOK_APP_ID";
        const string ClientSecret = "YOUR_FACEBOOK_CLIENT_SECRET";
        const string WebSiteUri = "https://203.0.113.10";
        const string GameIconUri = "https://images.example/game-icon.jpg";
        const string CompanyIconUri = "https://images.example/company-icon.jpg";
        const string GameName = "Surviwar.io";
        const string Provider = "Facebook";
        static string Language = "en";

        static string GetRedirectUri() => $"https://auth.example/api/auth/signin-facebook";
        static string GetOrderTransmissionUri(int transmission_id) => $"{WebSiteUri}/api/auth/order-trasmission?transmission_id={transmission_id}";
        static string GetReceiveCodeUri(int transmission_id) => $"{WebSiteUri}/api/auth/receive-code?transmission_id={transmission_id}";
        /// <summary>
        /// The state parameter carries the transmission ID, so the web server can match the
        /// returned code to the request that GetReceiveCodeUri later makes.
        /// </summary>
        static string GetCodeAPIUri(int transmission_id) => $"https://www.facebook.com/{ApiVersion}/dialog/oauth?client_id={AppID}&redirect_uri={GetRedirectUri()}&state={{\"TransmissionID\":{transmission_id},\"GameName\":\"{GameName}\",\"GameIconUri\":\"{GameIconUri}\",\"CompanyIconUri\":\"{CompanyIconUri}\",\"Language\":\"{Language}\",\"Provider\":\"{Provider}\"}}&ret=login&fbapp_pres=1&display=popup&auth_type=reauthenticate&auth_nonce=random-nonce";
        static string GetAccessTokenAPIUri(string sign_code) => $"https://graph.facebook.com/{ApiVersion}/oauth/access_token?redirect_uri={GetRedirectUri()}&client_id={AppID}&client_secret={ClientSecret}&code={sign_code}";
        /// <summary>
        /// The fields query is built from UserResponseData's own field names, so a field added to
        /// the struct is also requested.
        /// </summary>
        static string GetUserDataAPIUri(string access_token) => $"https://graph.fb.gg/{ApiVersion}/me?fields={UserResponseData.GetFieldsString()}&access_token={access_token}";

        /// <summary>
        /// Four bytes from the cryptographic generator are reinterpreted as an int, so IDs cover
        /// the whole int range, including negatives.
        /// </summary>
        static int NextTransmissionID()
        {
            var bytes = new byte[sizeof(int)];
            using (var generator = RandomNumberGenerator.Create())
                generator.GetBytes(bytes);
            return BitConverter.ToInt32(bytes, 0);
        }

        public static void SigninLocal(UserDataCallback callback)
        {
            GetSignCode((signCode, error) =>
            {
                // On error, the callback receives an empty UserResponseData and the error.
                // Otherwise the code goes straight into GetUserData.
                if (Equals(error, default))
                    GetUserData(signCode, callback);
                else callback?.Invoke(new(), error);
            });
        }

        public static void GetUserData(string signCode, UserDataCallback callback)
        {
            // Returns at once; the result arrives later through the callback, after up to two web
            // requests.
            Instance.StartCoroutine(getUserData());

            IEnumerator getUserData()
            {
                var request = UnityWebRequest.Get(GetAccessTokenAPIUri(signCode));
                yield return request.SendWebRequest();

                if (!Equals(request.error, default))
                {
                    callback?.Invoke(default, request.error);
                    yield break;
                }

                var accessTokenResponseData = JsonUtility.FromJson<AccessTokenResponseData>(request.downloadHandler.text);
                // JsonUtility leaves a missing string field null, so a response without
                // access_token is reported as MissingAccessToken.
                if (Equals(accessTokenResponseData.access_token, default))
                {
                    callback?.Invoke(default, "MissingAccessToken");
                    yield break;
                }

                request = UnityWebRequest.Get(GetUserDataAPIUri(accessTokenResponseData.access_token));
                yield return request.SendWebRequest();

                if (!Equals(request.error, default))
                {
                    callback?.Invoke(default, request.error);
                    yield break;
                }

                var responseData = JsonUtility.FromJson<UserResponseData>(request.downloadHandler.text);
                // A profile response without an id is reported as MissingUserData rather than
                // passed on.
                if (Equals(responseData.id, default))
                {
                    callback?.Invoke(default, "MissingUserData");
                    yield break;
                }

                callback?.Invoke(responseData);
            }
        }
        public static void GetSignCode(SignCodeCallback callback)
        {
            Instance.StartCoroutine(getSignCode());

            IEnumerator getSignCode()
            {
                UnityWebRequest request;
                int transmission_id;

                // New IDs are drawn until the server's body is exactly "Success". Any other body
                // causes a retry with a fresh ID, and an HTTP error ends the attempt.
                do
                {
                    transmission_id = NextTransmissionID();
                    request = UnityWebRequest.Get(GetOrderTransmissionUri(transmission_id));
                    yield return request.SendWebRequest();

                    if (!Equals(request.error, default))
                    {
                        callback?.Invoke(default, request.error);
                        yield break;
                    }
                }
                while (!Equals(request.downloadHandler.text, "Success"));

                // The coroutine does not wait for the browser. The receive-code request is sent
                // straight after, and its body is taken as the code.
                Application.OpenURL(GetCodeAPIUri(transmission_id));

                request = UnityWebRequest.Get(GetReceiveCodeUri(transmission_id));
                yield return request.SendWebRequest();

                if (!Equals(request.error, default))
                {
                    callback?.Invoke(default, request.error);
                    yield break;
                }

                // The body is passed on as the sign code without further checks.
                callback?.Invoke(request.downloadHandler.text);
            }
        }

        /// <summary>
        /// Fields match the JSON names of the token response so JsonUtility can fill them.
        /// </summary>
        [Serializable]
        public struct AccessTokenResponseData
        {
            public string access_token;
            public string token_type;
            public int expires_in;
        }

        [Serializable]
        public struct UserResponseData
        {
            public string id;
            public string first_name;

            /// <summary>
            /// Joins the struct's public field names with commas, last field first. If GetFields
            /// returns id then first_name, the result is "first_name,id"; with no fields it is
            /// empty.
            /// </summary>
            public static string GetFieldsString()
            {
                var fields = typeof(UserResponseData).GetFields();
                var builder = new StringBuilder();

                for (int i = fields.Length - 1; i > 0; i--)
                {
                    builder.Append(fields[i].Name);
                    builder.Append(',');
                }

                if (fields.Length > 0)
                    builder.Append(fields[0].Name);

                return builder.ToString();
            }
        }
    }
}
