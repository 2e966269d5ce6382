/*
 * Turns a PNG embedded in this assembly into a Sprite with a centered pivot at 100 pixels per
 * unit. The name must match the manifest resource name exactly. A missing resource, an image that
 * fails to decode, or any exception yields null, so callers must handle a null sprite.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Cyraro.Ultrakill.CoinIdolIgnore
{
    internal static class IconLoader
    {
        /// <summary>Read an embedded PNG resource and wrap it as a sprite.</summary>
        public static Sprite Load(string resourceName)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        // The 2 by 2 texture is only a placeholder; LoadImage resizes it to the
                        // decoded image.
                        var tex = new Texture2D(2, 2);
                        if (!ImageConversion.LoadImage(tex, ms.ToArray())) return null;
                        var rect = new Rect(0, 0, tex.width, tex.height);
                        return Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f), 100f);
                    }
                }
            }
            catch { return null; }
        }
    }
}
