/*
 * Loads an image resource embedded in the mod's own assembly into a Unity texture, returning the
 * texture or throwing when the resource is absent or its bytes don't decode as an image.
 */
using System.IO;
using UnityEngine;

namespace SBGVR
{
    /// <summary>Reads images compiled into SBGVR.dll, so the mod stays one file.</summary>
    internal static class EmbeddedImage
    {
        internal static Texture2D Load(string resource, string textureName)
        {
            byte[] bytes;
            using (var stream = typeof(EmbeddedImage).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) throw new FileNotFoundException(resource + " is missing from SBGVR.dll");
                using (var memory = new MemoryStream()) { stream.CopyTo(memory); bytes = memory.ToArray(); }
            }
            // LoadImage replaces the 2x2 size with the decoded image's dimensions, and
            // HideAndDontSave keeps the texture out of the scene and out of scene unloads.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: false)
            {
                name = textureName,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            if (texture.LoadImage(bytes, markNonReadable: true)) return texture;
            // A texture that failed to load is destroyed before throwing, so no caller ever holds
            // it.
            Object.Destroy(texture);
            throw new InvalidDataException(resource + " couldn't be read");
        }
    }
}
