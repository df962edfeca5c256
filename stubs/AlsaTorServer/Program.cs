// Stand-in for the AlsaTor service, written from the app's calls (src/Assets/Scripts/Api.cs, DisplayScreen, ScannerScreen).
// Run: dotnet run --project stubs/AlsaTorServer -- --urls http://127.0.0.1:5080
// In-process: var svc = await Service.StartAsync(); ... svc.Url, svc.Rooms.SetLicence(code, licence)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlsaTorServer
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            await using var svc = await Service.Start(args);
            Console.WriteLine("AlsaTor stand-in listening at " + svc.Url + " (publicUrl " + svc.Rooms.PublicUrl + ")");
            await svc.App.WaitForShutdownAsync();
        }
    }

    /// <summary>The stand-in, started in-process on a loopback port (0 = a free one).</summary>
    public sealed class Service : IAsyncDisposable
    {
        internal WebApplication App { get; }
        /// <summary>The address actually bound, e.g. http://127.0.0.1:40123.</summary>
        public string Url { get; }
        public RoomStore Rooms { get; }

        Service(WebApplication app, string url, RoomStore rooms) { App = app; Url = url; Rooms = rooms; }

        public static Task<Service> StartAsync(string url = "http://127.0.0.1:0") => Start(new[] { "--urls", url });

        internal static async Task<Service> Start(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(Service).Assembly.GetName().Name });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
            var app = builder.Build();
            var file = Path.Combine(Path.GetDirectoryName(typeof(Service).Assembly.Location) ?? AppContext.BaseDirectory, "species.json");
            var species = JsonSerializer.Deserialize<List<Species>>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            var rooms = new RoomStore(species);
            Map(app, rooms);
            await app.StartAsync();
            var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/');
            rooms.PublicUrl = app.Configuration["PublicUrl"]?.TrimEnd('/') ?? url;
            return new Service(app, url, rooms);
        }

        public async ValueTask DisposeAsync()
        {
            await App.StopAsync();
            await App.DisposeAsync();
        }

        sealed record RoomBody(string Theme, string Name);
        sealed record AdjustBody(string Species, bool Flip);
        sealed record ReleaseBody(string Name, bool Consent);

        static IResult Err(int status, string code, string message) => Results.Json(new { error = message, code }, statusCode: status);
        static readonly IResult NoRoom = Err(404, "not_found", "Layar tidak ditemukan. Periksa lagi kodenya, ya.");
        static readonly IResult NoCreature = Err(404, "not_found", "Hewan itu tidak ditemukan.");
        static readonly IResult NoToken = Err(403, "token", "Layar ini tidak punya izin untuk itu.");
        static readonly IResult BadTheme = Err(400, "bad_theme", "Pilih dunia Akuarium atau Kebun Binatang, ya.");
        static bool Theme(string t) => t == "aquarium" || t == "zoo";
        static bool Token(HttpRequest req, Room r) => req.Headers["X-Room-Token"].ToString() == r.Token;

        static async Task<T> Body<T>(HttpRequest req) where T : class
        {
            try { return await req.ReadFromJsonAsync<T>(); } catch { return null; }
        }

        static async Task<(IFormCollection form, byte[] file)> Form(HttpRequest req, string name)
        {
            try
            {
                var form = await req.ReadFormAsync();
                var f = form.Files[name];
                if (f == null) return (form, null);
                using var ms = new MemoryStream();
                await f.CopyToAsync(ms);
                return (form, ms.ToArray());
            }
            catch { return (null, null); }
        }

        static string ContentType(byte[] b) =>
            b.Length > 3 && b[0] == 0x89 && b[1] == 'P' ? "image/png" : b.Length > 2 && b[0] == 0xFF && b[1] == 0xD8 ? "image/jpeg" : "application/octet-stream";

        static void Map(WebApplication app, RoomStore s)
        {
            IResult Scan(Creature c) { lock (s.Lock) return Results.Json(new { creature = c.Copy(), rigData = c.RigData, mirrored = false }); }

            app.MapGet("/api/config", () => Results.Json(new { publicUrl = s.PublicUrl, species = s.Species }));

            app.MapPost("/api/rooms", async (HttpRequest req) =>
            {
                var b = await Body<RoomBody>(req);
                return b != null && Theme(b.Theme) ? Results.Json(s.Info(s.CreateRoom(b.Theme, b.Name), true)) : BadTheme;
            });

            app.MapGet("/api/rooms/{code}", (string code) => s.Room(code) is Room r ? Results.Json(s.Info(r, false)) : NoRoom);

            app.MapPatch("/api/rooms/{code}", async (string code, HttpRequest req) =>
            {
                var r = s.Room(code);
                if (r == null) return NoRoom;
                if (!Token(req, r)) return NoToken;
                var b = await Body<RoomBody>(req);
                if (b == null || !Theme(b.Theme)) return BadTheme;
                lock (s.Lock) if (r.Theme != b.Theme) { r.Theme = b.Theme; r.Seq++; RoomStore.Touch(r); }
                return Results.Json(s.Info(r, false));
            });

            app.MapPost("/api/rooms/{code}/clear", (string code, HttpRequest req) =>
            {
                var r = s.Room(code);
                if (r == null) return NoRoom;
                if (!Token(req, r)) return NoToken;
                lock (s.Lock) foreach (var c in r.Creatures.Where(c => c.Source != "seed" && c.Status == "live").ToList()) s.Move(c, "removed");
                return Results.Json(s.Info(r, false));
            });

            app.MapGet("/api/rooms/{code}/creatures", async (string code, long? after, int? wait, HttpContext ctx) =>
            {
                var r = s.Room(code);
                if (r == null) return NoRoom;
                long a = after ?? 0;
                Task changed;
                lock (s.Lock) changed = r.Seq > a ? null : r.Changed.Task;
                if (changed != null && wait > 0)
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
                    await Task.WhenAny(changed, Task.Delay(TimeSpan.FromSeconds(Math.Min(wait.Value, 60)), cts.Token));
                }
                lock (s.Lock)
                    return Results.Json(new
                    {
                        theme = r.Theme, cursor = r.Seq, licence = r.Licence.Copy(),
                        creatures = r.Creatures.Where(c => c.Theme == r.Theme && c.Seq > a && c.Status != "draft").OrderBy(c => c.Seq).Select(c => c.Copy()).ToList(),
                    });
            });

            app.MapGet("/api/rooms/{code}/qr.png", (string code) => s.Room(code) is Room r ? Results.File(Art.Qr(s.PublicUrl + "/j/" + r.Code), "image/png") : NoRoom);
            app.MapGet("/api/rooms/{code}/pair-qr.png", (string code) => s.Room(code) is Room r ? Results.File(Art.Qr(s.PairUrl(r.Code)), "image/png") : NoRoom);

            app.MapPost("/api/qr/decode", async (HttpRequest req) =>
            {
                var (_, frame) = await Form(req, "frame");
                var text = frame == null ? null : Art.ReadQr(Art.Decode(frame));
                var m = Regex.Match(text ?? "", @"^https?://[^/]+/j/([A-Za-z0-9]{6})/?$");
                var r = m.Success ? s.Room(m.Groups[1].Value) : null;
                return Results.Json(r != null ? new { found = true, code = r.Code } : new { found = false, code = (string)null });
            });

            app.MapPost("/api/rooms/{code}/scan", async (string code, HttpRequest req) =>
            {
                var r = s.Room(code);
                if (r == null) return NoRoom;
                string theme;
                lock (s.Lock)
                {
                    if (!r.Licence.Active) return Err(403, "licence", "Layar ini belum aktif. Minta guru mengaktifkannya dulu, ya.");
                    theme = r.Theme;
                }
                var (form, photo) = await Form(req, "photo");
                var img = photo == null ? null : Art.Decode(photo);
                if (img == null) return Err(400, "photo", "Fotonya tidak terbaca. Coba foto lagi, ya.");
                var m = Regex.Match(Art.ReadQr(img) ?? "", @"/cetak/([^/?#]+)$");
                var sp = m.Success ? s.Find(m.Groups[1].Value) : null;
                var source = "template";
                if (sp == null)
                {
                    source = "drawing";
                    sp = s.Find(form["species"].ToString());
                    if (sp?.Theme != theme) sp = s.Species.First(x => x.Theme == theme);
                }
                return Scan(s.Add(r, sp, source, photo, ContentType(photo), img.Width, img.Height, Art.Bounds(img.Data, img.Width, img.Height), form["artist"].ToString()));
            });

            app.MapGet("/api/creatures/{id}/texture", (string id) => s.Creature(id) is Creature c ? Results.File(c.Image, c.ContentType) : NoCreature);
            app.MapGet("/api/creatures/{id}/rig", (string id) => s.Creature(id) is Creature c ? Results.Json(c.RigData) : NoCreature);

            app.MapPost("/api/creatures/{id}/adjust", async (string id, HttpRequest req) =>
            {
                var c = s.Creature(id);
                if (c == null) return NoCreature;
                var b = await Body<AdjustBody>(req) ?? new AdjustBody(null, false);
                lock (s.Lock)
                {
                    var sp = s.Find(b.Species ?? c.Species);
                    if (b.Species != null && (sp == null || sp.Theme != c.Room.Theme))
                        return Err(400, "species", "Hewan itu tidak ada di dunia ini. Pilih yang lain, ya.");
                    var o = c.RigData;
                    RoomStore.SetSpecies(c, sp, Art.Rig(sp.Rig, o.Width, o.Height, new[] { o.Bounds.X, o.Bounds.Y, o.Bounds.W, o.Bounds.H }, b.Flip ? -o.Facing : o.Facing));
                    return Scan(c);
                }
            });

            app.MapPost("/api/creatures/{id}/release", async (string id, HttpRequest req) =>
            {
                var c = s.Creature(id);
                if (c == null) return NoCreature;
                var b = await Body<ReleaseBody>(req) ?? new ReleaseBody(null, false);
                lock (s.Lock)
                {
                    if (c.Status != "draft") return Err(400, "released", "Hewan ini sudah dikirim.");
                    var l = c.Room.Licence;
                    c.Artist = b.Consent || !l.ConsentRequired ? (b.Name ?? "").Trim() : "";
                    s.Move(c, "live");
                    var souvenir = l.SouvenirEnabled ? new { url = s.PublicUrl + "/s/" + c.Id, qr = "/api/creatures/" + c.Id + "/souvenir-qr.png", price = 15000 } : null;
                    return Results.Json(new { creature = c.Copy(), souvenir });
                }
            });

            app.MapGet("/api/creatures/{id}/souvenir-qr.png", (string id) => s.Creature(id) is Creature c ? Results.File(Art.Qr(s.PublicUrl + "/s/" + c.Id), "image/png") : NoCreature);

            app.MapDelete("/api/creatures/{id}", (string id, HttpRequest req) =>
            {
                var c = s.Creature(id);
                if (c == null) return NoCreature;
                if (!Token(req, c.Room)) return NoToken;
                lock (s.Lock)
                {
                    if (c.Status != "removed") s.Move(c, "removed");
                    return Results.Json(c.Copy());
                }
            });
        }
    }
}
