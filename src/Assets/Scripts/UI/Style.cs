/*
 * Named UI colours, built once from hex strings, plus an extension that swaps a colour's alpha.
 */
using UnityEngine;

namespace AlsaTor
{
    public static class Palette
    {
        /// <summary>
        /// Returns whatever colour the parse wrote and does not check its success flag.
        /// </summary>
        public static Color Hex(string hex)
        {
            ColorUtility.TryParseHtmlString(hex, out Color c);
            return c;
        }

        public static readonly Color Ink = Hex("#22184A");
        public static readonly Color InkSoft = Hex("#4A3F7A");
        public static readonly Color Sun = Hex("#FFD23F");
        public static readonly Color Coral = Hex("#FF6B6B");
        public static readonly Color Sky = Hex("#3EC7FF");
        public static readonly Color Ocean = Hex("#1F7FD8");
        public static readonly Color Grape = Hex("#7C5CFF");
        public static readonly Color Mint = Hex("#3DDC97");
        public static readonly Color Leaf = Hex("#4FBF5A");
        public static readonly Color Paper = Hex("#FFF9EC");
        public static readonly Color White = Color.white;
        public static readonly Color Scrim = new Color(0.08f, 0.05f, 0.2f, 0.72f);

        /// <summary>
        /// Color is a struct, so this returns a changed copy and leaves the caller's value as it
        /// was.
        /// </summary>
        public static Color A(this Color c, float a) { c.a = a; return c; }
    }
}
