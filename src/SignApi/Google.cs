/*
 * Signs a player in through Google in the browser, following the same flow as the Facebook class:
 * a hidden singleton runs the coroutines, a transmission ID is reserved with the game's web
 * server, and the consent page is opened with that ID in the state. The web server is then asked
 * for the resulting code. GetUserData differs in that it posts the code as form fields to the
 * token endpoint and reads the profile from the userinfo endpoint. All outcomes reach the caller
 * through callbacks carrying data or an error string.
 */
using System.Collections.Generic;
using System.Collections;
using System.Security.Cryptography;
using System;
using UnityEngine.Networking;
using UnityEngine;

namespace SignApi
{
    public class Google : MonoBehaviour
    {
        /// <summary>
        /// On success, error is null. On failure, the data argument is empty or default and error
        /// holds the reason.
        /// </summary>
        public delegate void SignCodeCallback(string signCode, string error = null);
        public delegate void UserDataCallback(UserResponseData userResponseData, string error = null);

        static Google instance;
        public static Google Instance
        {
            get
            {
                // Created on first access on a GameObject hidden from the hierarchy, so coroutines
                // have a MonoBehaviour to run on.
                if (Equals(instance, default))
                {
                    var newInstance = new GameObject(Provider);
                    newInstance.hideFlags = HideFlags.HideInHierarchy;

                    instance = newInstance.AddComponent<Google>();
                }

                return instance;
            }
        }

        const string AppID = "YOUR_GOOGLE_CLIENT_ID";
        const string ClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        const string WebSiteUri = "https://203.0.113.10";
        const string GameIconUri = "https://images.example/game-icon.jpg";
        const string CompanyIconUri = "https://images.example/company-icon.jpg";
        const string GameName = "Surviwar.io";
        const string Provider = "Google";
        static string Language = "en";

        static string GetRedirectUri() => $"https://auth.example/api/auth/signin-facebook/";
        static string GetOrderTransmissionUri(int transmission_id) => $"{WebSiteUri}/api/auth/order-trasmission?transmission_id={transmission_id}";
        static string GetReceiveCodeUri(int transmission_id) => $"{WebSiteUri}/api/auth/receive-code?transmission_id={transmission_id}";
        /// <summary>
        /// response_type=code asks for an authorization code rather than a token, and scope=profile
        /// limits the request to basic profile data.
        /// </summary>
        static string GetCodeAPIUri(int transmission_id) => $"https://accounts.google.com/o/oauth2/v2/auth?client_id={AppID}&scope=profile&response_type=code&state={{\"TransmissionID\":{transmission_id},\"GameName\":\"{GameName}\",\"GameIconUri\":\"{GameIconUri}\",\"CompanyIconUri\":\"{CompanyIconUri}\",\"Language\":\"{Language}\",\"Provider\":\"{Provider}\"}}&redirect_uri={GetRedirectUri()}";
        static string GetAccessTokenAPIUri() => "https://oauth2.googleapis.com/token";
        /// <summary>
        /// The redirect_uri sent here is the same value used in the consent URL, as OAuth requires
        /// for the code exchange.
        /// </summary>
        static Dictionary<string, string> GetAccessTokenAPIPostFields(string sign_code) => new() { { "client_id", AppID }, { "client_secret", ClientSecret }, { "redirect_uri", GetRedirectUri() }, { "code", sign_code }, { "grant_type", "authorization_code" } };
        static string GetUserDataAPIUri(string access_token) => $"https://www.googleapis.com/oauth2/v1/userinfo?alt=json&access_token={access_token}";

        /// <summary>
        /// Four cryptographic random bytes are read as an int, so negative IDs are possible.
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
                // Otherwise GetUserData starts with the code.
                if (Equals(error, default))
                    GetUserData(signCode, callback);
                else callback?.Invoke(new(), error);
            });
        }

        public static void GetUserData(string signCode, UserDataCallback callback)
        {
            // Returns at once; the result arrives later through the callback.
            Instance.StartCoroutine(getUserData());

            IEnumerator getUserData()
            {
                // UnityWebRequest.Post form-encodes the dictionary as the request body.
                var request = UnityWebRequest.Post(GetAccessTokenAPIUri(), GetAccessTokenAPIPostFields(signCode));
                yield return request.SendWebRequest();

                if (!Equals(request.error, default))
                {
                    callback?.Invoke(default, request.error);
                    yield break;
                }

                var accessTokenResponseData = JsonUtility.FromJson<AccessTokenResponseData>(request.downloadHandler.text);
                // JsonUtility leaves a missing field null, so a token response without
                // access_token becomes MissingAccessToken.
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
                // Writes the raw userinfo body to the Unity log before parsing it.
                Debug.Log(request.downloadHandler.text);

                var responseData = JsonUtility.FromJson<UserResponseData>(request.downloadHandler.text);
                // A response without an id is reported as MissingUserData.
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

                do
                {
                    // A fresh ID is drawn until the server answers exactly "Success", and any HTTP
                    // error stops the sequence.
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

                // The browser is opened without waiting for it. The code is read from the web
                // server's receive-code response that follows.
                Application.OpenURL(GetCodeAPIUri(transmission_id));
                Debug.Log(GetCodeAPIUri(transmission_id));

                request = UnityWebRequest.Get(GetReceiveCodeUri(transmission_id));
                yield return request.SendWebRequest();

                if (!Equals(request.error, default))
                {
                    callback?.Invoke(default, request.error);
                    yield break;
                }

                // The response body is treated as the sign code as is.
                callback?.Invoke(request.downloadHandler.text);
            }
        }

        /// <summary>
        /// Field names mirror the token endpoint's JSON keys so JsonUtility can fill them.
        /// </summary>
        [Serializable]
        public struct AccessTokenResponseData
        {
            public string access_token;
            public string id_token;
            public string token_type;
            public string scope;
            public int expires_in;
        }

        /// <summary>
        /// Fields mirror the userinfo JSON keys; any key with no matching field is ignored by
        /// JsonUtility.
        /// </summary>
        [Serializable]
        public struct UserResponseData
        {
            public string id;
            public string name;
            public string given_name;
            public string family_name;
            public string picture;
            public string locale;
        }
    }
}
