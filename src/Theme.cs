/*
 * Holds the shared dark-and-gold palette and three fonts of one family, used by the forms for
 * backgrounds, text, inputs and buttons. The members are static readonly, so every form reads the
 * same Color and Font instances.
 */
using System.Drawing;

namespace SmartFactoryLauncher
{
    /// <summary>主题色（统一黑金）</summary>
    public static class Theme
    {
        public static readonly Color BgDark    = Color.FromArgb(43, 43, 43);    // #2B2B2B
        public static readonly Color BgPanel   = Color.FromArgb(51, 51, 51);    // #333333
        public static readonly Color BgInput   = Color.FromArgb(30, 30, 30);
        public static readonly Color Gold      = Color.FromArgb(194, 168, 120); // #C2A878
        public static readonly Color GoldLight = Color.FromArgb(232, 213, 183); // #E8D5B7
        public static readonly Color TextDark  = Color.FromArgb(26, 26, 26);    // #1A1A1A
        /// <summary>
        /// Same value as Gold, kept under its own name.
        /// </summary>
        public static readonly Color Border    = Color.FromArgb(194, 168, 120);

        /// <summary>
        /// Created once and shared; the forms assign these instead of creating their own, apart
        /// from the ✕ buttons.
        /// </summary>
        public static readonly Font FontNormal = new Font("微软雅黑", 9F);
        public static readonly Font FontTitle  = new Font("微软雅黑", 11F, FontStyle.Bold);
        public static readonly Font FontBtn    = new Font("微软雅黑", 9F, FontStyle.Bold);
    }
}
