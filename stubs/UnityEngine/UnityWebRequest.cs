// Stand-in for Unity's UnityWebRequest (part of UnityEngine.dll): real HTTP GET with System.Net.Http,
// run off the frame loop, so that downloadedBytes grows while the body arrives.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private string url;
        private long received;
        public int timeout { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public ulong downloadedBytes { get { return (ulong)Interlocked.Read(ref received); } }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest { url = uri }; }

        /// <summary>
        /// Each call starts a new download, unlike Unity, which throws InvalidOperationException
        /// when a request is sent twice.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    using (CancellationTokenSource cts = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan))
                    using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                    {
                        responseCode = (long)response.StatusCode;
                        Stream body = await response.Content.ReadAsStreamAsync(cts.Token);
                        MemoryStream data = new MemoryStream();
                        byte[] buffer = new byte[65536];
                        int n;
                        while ((n = await body.ReadAsync(buffer, cts.Token)) > 0)
                        {
                            data.Write(buffer, 0, n);
                            Interlocked.Add(ref received, n);
                        }
                        downloadHandler.data = data.ToArray();
                        if (response.IsSuccessStatusCode) result = Result.Success;
                        else { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase; }
                    }
                }
                catch (Exception e) { result = Result.ConnectionError; error = e.Message; }
                op.isDone = true;
            });
            return op;
        }

        /// <summary>
        /// Does nothing, unlike Unity, which frees the request's native resources here.
        /// </summary>
        public void Dispose() { }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text { get { return data == null ? null : Encoding.UTF8.GetString(data); } }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }
}
