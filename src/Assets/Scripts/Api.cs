/*
 * Wraps UnityWebRequest in awaitable calls to a configurable server host and returns typed results
 * parsed by Json. Every request goes through Send, which sets the timeout and a client header,
 * awaits the request through the AsyncOperation awaiter extension, and raises ApiException: status
 * 0 for connection failures, or the HTTP status with the server's own message when the error body
 * parses. Get, Post, Patch and Delete sit on top of Send, and the endpoint methods build paths on
 * those. App config, textures and rigs are held in static caches that last for the whole process,
 * and a texture entry is destroyed by Forget.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace AlsaTor
{
    /// <summary>Kegagalan panggilan server, dengan pesan siap tampil.</summary>
    public class ApiException : Exception
    {
        /// <summary>
        /// HTTP status of the failed call; 0 means no usable response arrived (connection or
        /// data-processing error).
        /// </summary>
        public readonly long Status;
        /// <summary>
        /// Error code taken from the server's JSON error body; null when the body has none or did
        /// not parse.
        /// </summary>
        public readonly string Code;

        public ApiException(string message, long status, string code = null) : base(message)
        {
            Status = status;
            Code = code;
        }

        public bool IsNetwork => Status == 0;
    }

    /// <summary>Awaiter untuk AsyncOperation.</summary>
    public static class AsyncOperationAwaiter
    {
        /// <summary>
        /// Checks isDone first, so an already finished operation resolves at once; TrySetResult
        /// tolerates a repeated completion.
        /// </summary>
        public static TaskAwaiter<bool> GetAwaiter(this AsyncOperation op)
        {
            var tcs = new TaskCompletionSource<bool>();
            if (op.isDone) tcs.SetResult(true);
            else op.completed += _ => tcs.TrySetResult(true);
            return tcs.Task.GetAwaiter();
        }
    }

    /// <summary>Klien HTTP ke layanan AlsaTor. Kegagalan jaringan dan HTTP muncul sebagai
    /// ApiException dengan pesan siap tampil untuk anak.</summary>
    public static class Api
    {
        public const string DefaultServer = "https://creatures.example";
        static readonly Dictionary<string, Texture2D> TextureCache = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, RigData> RigCache = new Dictionary<string, RigData>();

        /// <summary>Host URL layanan untuk sesi ini saja; bila kosong dipakai
        /// PlayerPrefs("server") atau DefaultServer.</summary>
        public static string Override;

        /// <summary>
        /// Override wins for the session, then the saved preference. Trailing slashes are trimmed
        /// so that Server + "/api/..." never produces "//".
        /// </summary>
        public static string Server
        {
            get
            {
                if (!string.IsNullOrEmpty(Override)) return Override.TrimEnd('/');
                return PlayerPrefs.GetString("server", DefaultServer).TrimEnd('/');
            }
            set
            {
                PlayerPrefs.SetString("server", string.IsNullOrWhiteSpace(value) ? DefaultServer : value.Trim().TrimEnd('/'));
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Paths beginning with "http" are used as complete URLs, such as texture links returned by
        /// the server; any other path is appended to Server.
        /// </summary>
        static string Url(string path) => path.StartsWith("http") ? path : Server + path;

        /// <summary>
        /// Filled by the first successful Config call and reused afterwards.
        /// </summary>
        static AppConfig _config;

        // ---------- dasar permintaan ----------

        static async Task<string> Send(UnityWebRequest req, int timeout = 30)
        {
            // The using block disposes the request on every exit path, including the throws below.
            using (req)
            {
                req.timeout = timeout;
                req.SetRequestHeader("X-Client", "AlsaTor/" + Application.version + " " + Application.platform);
                await req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.ConnectionError || req.result == UnityWebRequest.Result.DataProcessingError)
                    throw new ApiException("Tidak bisa terhubung ke server. Periksa koneksi internet.", 0);
                // The body is read before the status check so that an error response can supply
                // its own message.
                string body = req.downloadHandler?.text ?? "";
                if (req.responseCode >= 400 || req.result == UnityWebRequest.Result.ProtocolError)
                {
                    string message = "Terjadi kesalahan (" + req.responseCode + ").";
                    string code = null;
                    // If parsing fails or the body has no error field, the generic message stays;
                    // a 503 with an HTML body, for example, gives "Terjadi kesalahan (503)." with
                    // status 503.
                    try { var parsed = Json.Parse<ApiError>(body); if (!string.IsNullOrEmpty(parsed?.error)) { message = parsed.error; code = parsed.code; } } catch { }
                    throw new ApiException(message, req.responseCode, code);
                }
                return body;
            }
        }

        static UnityWebRequest JsonRequest(string method, string path, object body, string token = null)
        {
            var req = new UnityWebRequest(Url(path), method);
            // A null body is sent as "{}", so the server always receives a JSON object.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(body == null ? "{}" : Json.Write(body));
            req.uploadHandler = new UploadHandlerRaw(data) { contentType = "application/json" };
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            // The room token header is added only when a token is given.
            if (token != null) req.SetRequestHeader("X-Room-Token", token);
            return req;
        }

        public static async Task<T> Get<T>(string path, int timeout = 30)
            => Json.Parse<T>(await Send(UnityWebRequest.Get(Url(path)), timeout));

        public static async Task<T> Post<T>(string path, object body, string token = null)
            => Json.Parse<T>(await Send(JsonRequest("POST", path, body, token)));

        public static async Task<T> Patch<T>(string path, object body, string token = null)
            => Json.Parse<T>(await Send(JsonRequest("PATCH", path, body, token)));

        /// <summary>
        /// The response body is discarded; only failure matters to the caller.
        /// </summary>
        public static async Task Delete(string path, string token)
            => await Send(JsonRequest("DELETE", path, null, token));

        // ---------- endpoint ----------

        public static async Task<AppConfig> Config()
        {
            // Only a successful fetch is cached; a throw leaves _config null, so the next call
            // retries.
            if (_config == null) _config = await Get<AppConfig>("/api/config");
            return _config;
        }

        public static async Task<SpeciesInfo> Species(string id)
        {
            var config = await Config();
            // Returns null when no species has this id.
            return config.species.Find(s => s.id == id);
        }

        public static Task<RoomInfo> CreateRoom(string theme, string name)
            => Post<RoomInfo>("/api/rooms", new { theme, name });

        /// <summary>
        /// The code is upper-cased and escaped, so lowercase input finds the same room.
        /// </summary>
        public static Task<RoomInfo> Room(string code)
            => Get<RoomInfo>("/api/rooms/" + Uri.EscapeDataString(code.ToUpperInvariant()));

        /// <summary>
        /// Long poll: the client timeout is wait + 15 s, so the server can hold the request for
        /// wait seconds; wait 25 gives 40 s.
        /// </summary>
        public static Task<CreatureSync> Creatures(string code, long after, int wait)
            => Get<CreatureSync>("/api/rooms/" + code + "/creatures?after=" + after + "&wait=" + wait, wait + 15);

        public static async Task<ScanResult> Scan(string code, byte[] jpg, string artist = null, string species = null)
        {
            var form = new List<IMultipartFormSection>
            {
                new MultipartFormFileSection("photo", jpg, "photo.jpg", "image/jpeg")
            };
            if (!string.IsNullOrEmpty(artist)) form.Add(new MultipartFormDataSection("artist", artist));
            if (!string.IsNullOrEmpty(species)) form.Add(new MultipartFormDataSection("species", species));
            // The optional fields are sent only when non-empty; photo upload and processing get a
            // 60 s timeout.
            return Json.Parse<ScanResult>(await Send(UnityWebRequest.Post(Url("/api/rooms/" + code + "/scan"), form), 60));
        }

        public static async Task<QrResult> DecodeQr(byte[] jpg)
        {
            var form = new List<IMultipartFormSection>
            {
                new MultipartFormFileSection("frame", jpg, "frame.jpg", "image/jpeg")
            };
            return Json.Parse<QrResult>(await Send(UnityWebRequest.Post(Url("/api/qr/decode"), form), 15));
        }

        /// <summary>Tekstur di-cache per URL; pemanggil tidak boleh menghancurkannya.</summary>
        public static async Task<Texture2D> Texture(string url)
        {
            // The `&& cached` test uses Unity's object truthiness, so a texture destroyed
            // elsewhere but still in the cache is downloaded again.
            if (TextureCache.TryGetValue(url, out var cached) && cached) return cached;
            // nonReadable keeps no CPU-side copy of the pixels, so scripts cannot read them back.
            using var req = UnityWebRequestTexture.GetTexture(Url(url), nonReadable: true);
            req.timeout = 30;
            await req.SendWebRequest();
            // Network and HTTP failures share one message; responseCode is 0 when nothing was
            // received.
            if (req.result != UnityWebRequest.Result.Success)
                throw new ApiException("Gagal memuat gambar.", req.responseCode);
            var tex = DownloadHandlerTexture.GetContent(req);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.anisoLevel = 0;
            // Keyed by the caller's url string, not the resolved URL, so Forget must pass the same
            // string.
            TextureCache[url] = tex;
            return tex;
        }

        public static async Task<RigData> Rig(string url)
        {
            if (RigCache.TryGetValue(url, out var cached)) return cached;
            var rig = Json.Parse<RigData>(await Send(UnityWebRequest.Get(Url(url))));
            // Crude bound: once the cache holds more than 300 rigs it is emptied completely before
            // the new rig is added.
            if (RigCache.Count > 300) RigCache.Clear();
            RigCache[url] = rig;
            return rig;
        }

        /// <summary>Membuang tekstur dari cache dan menghancurkannya.</summary>
        public static void Forget(string textureUrl)
        {
            if (textureUrl != null && TextureCache.TryGetValue(textureUrl, out var tex))
            {
                TextureCache.Remove(textureUrl);
                // Anyone still holding this texture afterwards holds a destroyed object.
                if (tex) UnityEngine.Object.Destroy(tex);
            }
        }
    }
}
