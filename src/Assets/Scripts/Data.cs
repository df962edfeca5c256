/*
 * Serializable shapes of the JSON exchanged with the service, plus theme constants and a Json
 * helper built on Newtonsoft.Json. Field initializers such as size, speed, facing and an active
 * licence stay in place when the JSON omits a member or sends null, because the shared settings
 * ignore both.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AlsaTor
{
    public static class Themes
    {
        public const string Aquarium = "aquarium";
        public const string Zoo = "zoo";
        /// <summary>
        /// Any value other than Zoo, including null, is named as the aquarium.
        /// </summary>
        public static string Name(string theme) => theme == Zoo ? "Kebun Binatang" : "Akuarium";
    }

    [Serializable] public class SpeciesInfo { public string id, name, theme, motion, rig; public float size = 1f, speed = 1f; }
    [Serializable] public class AppConfig { public string publicUrl; public List<SpeciesInfo> species = new List<SpeciesInfo>(); }
    /// <summary>
    /// A missing state or active flag reads as active.
    /// </summary>
    [Serializable] public class Licence { public string state = "active"; public bool trial, watermark, active = true; public int daysLeft; public string accountName; public bool consentRequired, souvenirEnabled; public string pairUrl, renewUrl; }
    [Serializable] public class Souvenir { public string url, qr; public int price; }
    [Serializable] public class ReleaseResult { public CreatureInfo creature; public Souvenir souvenir; }
    [Serializable]
    public class RoomInfo
    {
        public string code, theme, themeName, name, token, joinUrl;
        public int live;
        public Licence licence;
    }
    [Serializable]
    public class CreatureInfo
    {
        public string id, species, speciesName, motion, artist, source, status, texture, rig;
        public long seq; public float size = 1f, speed = 1f; public int facing = 1;
    }
    [Serializable]
    public class CreatureSync
    {
        public string theme;
        public long cursor;
        public Licence licence;
        public List<CreatureInfo> creatures = new List<CreatureInfo>();
    }
    [Serializable]
    public class ScanResult
    {
        public CreatureInfo creature;
        public RigData rigData;
        public bool mirrored;
    }
    [Serializable] public class QrResult { public bool found; public string code; }
    [Serializable] public class ApiError { public string error, code; }

    [Serializable]
    public class RigData
    {
        public string kind;
        public int width, height;
        public float ground;
        public RigBounds bounds;
        public int legs;
        public int facing = 1;
        public List<RigBone> bones = new List<RigBone>();
        public List<float[]> weights = new List<float[]>();
        public float[] vertices;
        public int[] triangles;
    }
    [Serializable] public class RigBounds { public float x, y, w, h; }
    [Serializable] public class RigBone { public string name; public int parent; public float[] head, tail; }

    public static class Json
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
        };
        public static T Parse<T>(string text) => JsonConvert.DeserializeObject<T>(text, Settings);
        public static string Write(object value) => JsonConvert.SerializeObject(value, Settings);
    }
}
