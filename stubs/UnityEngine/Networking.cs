// Stand-in for UnityEngine.Networking (not Unity's code): UnityWebRequest over HttpClient with
// Unity's result kinds; `completed` fires on the player loop.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection { }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        internal readonly string name, value;
        public MultipartFormDataSection(string name, string value) { this.name = name; this.value = value; }
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        internal readonly string name, fileName, contentType;
        internal readonly byte[] data;
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        { this.name = name; this.data = data; this.fileName = fileName; this.contentType = contentType; }
    }

    public class UploadHandler : IDisposable
    {
        internal HttpContent Content;
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        internal readonly byte[] data;
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class DownloadHandlerTexture : DownloadHandler
    {
        public static Texture2D GetContent(UnityWebRequest req)
        {
            var tex = new Texture2D(2, 2);
            if (!tex.LoadImage(req.downloadHandler.data)) throw new InvalidOperationException("texture could not be decoded");
            return tex;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string url, List<IMultipartFormSection> form)
        {
            var content = new MultipartFormDataContent();
            foreach (var s in form)
            {
                if (s is MultipartFormFileSection f)
                {
                    var part = new ByteArrayContent(f.data);
                    part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(f.contentType);
                    content.Add(part, f.name, f.fileName);
                }
                else if (s is MultipartFormDataSection d) content.Add(new StringContent(d.value), d.name);
            }
            return new UnityWebRequest(url, "POST") { uploadHandler = new UploadHandler { Content = content }, downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            var context = SynchronizationContext.Current;
            _ = Run().ContinueWith(_ => { if (context != null) context.Post(__ => op.Complete(), null); else op.Complete(); });
            return op;
        }

        async Task Run()
        {
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                var msg = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler is UploadHandlerRaw raw)
                {
                    msg.Content = new ByteArrayContent(raw.data);
                    if (raw.contentType != null) msg.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(raw.contentType);
                }
                else if (uploadHandler != null) msg.Content = uploadHandler.Content;
                // A Content-Type set through SetRequestHeader is never sent, whereas Unity sends
                // it: it fails as a request header and is then skipped for the content. Content
                // types come only from the raw upload handler or the multipart parts.
                foreach (var h in _headers)
                    if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null && h.Key != "Content-Type")
                        msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var res = await Http.SendAsync(msg, cts.Token);
                responseCode = (long)res.StatusCode;
                var body = await res.Content.ReadAsByteArrayAsync(cts.Token);
                if (downloadHandler != null) downloadHandler.data = body;
                result = responseCode >= 400 ? Result.ProtocolError : Result.Success;
                // Unity's message also carries the status text, as in "HTTP/1.1 404 Not Found";
                // here only the code follows.
                if (result == Result.ProtocolError) error = "HTTP/1.1 " + responseCode;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e is OperationCanceledException ? "Request timeout" : e.Message;
            }
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestTexture
    {
        /// <summary>
        /// nonReadable is ignored. In Unity it makes the downloaded texture's data inaccessible to
        /// script.
        /// </summary>
        public static UnityWebRequest GetTexture(string uri, bool nonReadable = false) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }
}
