// Stand-in for the AlsaTor service, written from the app's calls: the rooms and creatures, kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace AlsaTorServer
{
    public class Species { public string Id { get; set; } public string Name { get; set; } public string Theme { get; set; } public string Motion { get; set; } public string Rig { get; set; } public float Size { get; set; } = 1; public float Speed { get; set; } = 1; }

    /// <summary>A room's subscription. The stand-in never sells one: rooms start unclaimed,
    /// and only RoomStore.SetLicence (an in-process call) gives another.</summary>
    public class Licence
    {
        public string State { get; set; } = "unclaimed";
        public bool Active { get; set; }
        public bool Trial { get; set; }
        public bool Watermark { get; set; }
        public int DaysLeft { get; set; }
        public string AccountName { get; set; }
        public bool ConsentRequired { get; set; }
        public bool SouvenirEnabled { get; set; }
        public string PairUrl { get; set; }
        public string RenewUrl { get; set; }
        public Licence Copy() => (Licence)MemberwiseClone();
    }

    public class Creature
    {
        public string Id { get; set; }
        public string Species { get; set; }
        public string SpeciesName { get; set; }
        public string Motion { get; set; }
        public string Artist { get; set; } = "";
        public string Source { get; set; }
        public string Status { get; set; }
        public string Texture { get; set; }
        public string Rig { get; set; }
        public long Seq { get; set; }
        public float Size { get; set; } = 1;
        public float Speed { get; set; } = 1;
        public int Facing { get; set; } = 1;
        [JsonIgnore] public Room Room;
        [JsonIgnore] public string Theme;
        [JsonIgnore] public byte[] Image;
        [JsonIgnore] public string ContentType;
        [JsonIgnore] public RigData RigData;
        public Creature Copy() => (Creature)MemberwiseClone();
    }

    public class Room
    {
        public string Code, Token, Theme, Name;
        public Licence Licence;
        public long Seq;
        public readonly List<Creature> Creatures = new List<Creature>();
        public TaskCompletionSource Changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>Thread-safe store: one lock over every room and creature.</summary>
    public class RoomStore
    {
        const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // no I, O, 0, 1
        internal readonly object Lock = new object();
        readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();
        readonly Dictionary<string, Creature> _creatures = new Dictionary<string, Creature>();
        internal readonly List<Species> Species;
        internal string PublicUrl = "";

        internal RoomStore(List<Species> species) { Species = species; }

        internal Species Find(string id) => Species.FirstOrDefault(s => s.Id == id);

        internal Room Room(string code)
        {
            lock (Lock) return code != null && _rooms.TryGetValue(code.ToUpperInvariant(), out var r) ? r : null;
        }

        internal Creature Creature(string id)
        {
            lock (Lock) return id != null && _creatures.TryGetValue(id, out var c) ? c : null;
        }

        /// <summary>Sets a room's licence; wakes its waiting syncs. Only tests call this.</summary>
        public bool SetLicence(string code, Licence licence)
        {
            lock (Lock)
            {
                var room = Room(code);
                if (room == null || licence == null) return false;
                room.Licence = licence.Copy();
                room.Licence.PairUrl ??= PairUrl(room.Code);
                Touch(room);
                return true;
            }
        }

        internal string PairUrl(string code) => PublicUrl + "/pair/" + code;

        internal Room CreateRoom(string theme, string name)
        {
            lock (Lock)
            {
                string code;
                do code = new string(Enumerable.Range(0, 6).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray());
                while (_rooms.ContainsKey(code));
                var room = new Room { Code = code, Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant(), Theme = theme, Name = name ?? "" };
                room.Licence = new Licence { PairUrl = PairUrl(code) };
                _rooms[code] = room;
                foreach (var t in new[] { "aquarium", "zoo" })
                    foreach (var sp in Species.Where(s => s.Theme == t).Take(2))
                    {
                        var (png, bounds) = Art.Seed(sp, Species.IndexOf(sp));
                        var c = Add(room, sp, "seed", png, "image/png", Art.Width, Art.Height, bounds, "");
                        c.Status = "live";
                        c.Seq = ++room.Seq;
                    }
                return room;
            }
        }

        internal Creature Add(Room room, Species sp, string source, byte[] image, string type, int w, int h, float[] bounds, string artist)
        {
            lock (Lock)
            {
                var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
                var c = new Creature { Id = id, Room = room, Source = source, Status = "draft", Image = image, ContentType = type, Artist = artist ?? "",
                    Texture = "/api/creatures/" + id + "/texture", Rig = "/api/creatures/" + id + "/rig" };
                SetSpecies(c, sp, Art.Rig(sp.Rig, w, h, bounds, 1));
                room.Creatures.Add(c);
                _creatures[id] = c;
                return c;
            }
        }

        internal static void SetSpecies(Creature c, Species sp, RigData rig)
        {
            c.Species = sp.Id; c.SpeciesName = sp.Name; c.Motion = sp.Motion; c.Theme = sp.Theme;
            c.Size = sp.Size; c.Speed = sp.Speed; c.RigData = rig; c.Facing = rig.Facing;
        }

        /// <summary>Moves a creature on: new status, the room's next seq, waiting syncs woken.</summary>
        internal void Move(Creature c, string status)
        {
            lock (Lock) { c.Status = status; c.Seq = ++c.Room.Seq; Touch(c.Room); }
        }

        /// <summary>Wakes the room's waiting syncs. Call under the lock.</summary>
        internal static void Touch(Room room)
        {
            var old = room.Changed;
            room.Changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            old.TrySetResult();
        }

        internal object Info(Room room, bool withToken)
        {
            lock (Lock)
                return new
                {
                    code = room.Code, token = withToken ? room.Token : null, theme = room.Theme,
                    themeName = room.Theme == "zoo" ? "Kebun Binatang" : "Akuarium", name = room.Name,
                    joinUrl = PublicUrl + "/j/" + room.Code,
                    live = room.Creatures.Count(c => c.Status == "live" && c.Theme == room.Theme),
                    licence = room.Licence.Copy(),
                };
        }
    }
}
