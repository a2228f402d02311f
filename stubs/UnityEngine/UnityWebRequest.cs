// Stands in for the Unity engine: a web request over HttpClient that a coroutine yields on until the reply
// or the failure is in. error is null on success; downloadHandler.text is empty when no reply came.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        static readonly HttpClient client = new HttpClient();

        readonly Func<Task<HttpResponseMessage>> send;
        public string error;
        public DownloadHandler downloadHandler = new DownloadHandler();

        UnityWebRequest(Func<Task<HttpResponseMessage>> send)
        {
            this.send = send;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(() => client.GetAsync(uri));
        }

        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            return new UnityWebRequest(() => client.PostAsync(uri, new FormUrlEncodedContent(formFields)));
        }

        public YieldInstruction SendWebRequest()
        {
            Task task = Task.Run(async () =>
            {
                try
                {
                    HttpResponseMessage response = await send();
                    downloadHandler.text = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                        error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
            });
            return new YieldInstruction { keepWaiting = () => !task.IsCompleted };
        }
    }

    public class DownloadHandler
    {
        public string text = "";
    }
}
