/*
 * Makes violet-tinted copies of effect textures and caches them, with limits on both the number of
 * entries and the estimated bytes. IsColourMap decides from a property name whether a texture
 * holds colour. Purple looks up or builds a tinted copy, and Create does the pixel work, fetching
 * GPU-only or resized sources through Readback. Sweep drops entries whose source has been
 * destroyed, and Clear destroys every copy and resets the byte total.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BeyondUniques;

internal static class VoidEffectTextures
{
    private const int MaximumSide = 512;
    private const int MaximumEntries = 128;
    private const int MaximumBytes = 24 * 1024 * 1024;
    /// <summary>
    /// Maps each source to its tinted copy and the bytes charged for it. A null copy with zero
    /// bytes records a source that could not be tinted or needed no change, so it is never tried
    /// again.
    /// </summary>
    private static readonly Dictionary<Texture2D, (Texture2D Texture, int Bytes)> Cache = new();
    /// <summary>
    /// Holds the tinted copies themselves, so passing a copy back into Purple returns null instead
    /// of tinting it twice.
    /// </summary>
    private static readonly HashSet<Texture2D> Converted = new();
    private static readonly List<Texture2D> Expired = new();
    private static int bytes;

    /// <summary>
    /// Returns true when no excluded word such as normal, mask or noise appears and either the
    /// texture is sRGB or the name is a known colour slot. A ramp counts as excluded only for
    /// linear data that has no colour or emission in its name. Example: a linear "_MainTex" passes
    /// and "_BumpMap" fails, while "_RampTex" fails when linear but passes when sRGB.
    /// </summary>
    internal static bool IsColourMap(string property, bool srgb)
    {
        string name = property.ToLowerInvariant();
        return !(name.Contains("normal") || name.Contains("bump") || name.Contains("mask") ||
            name.Contains("distort") || name.Contains("noise") || name.Contains("depth") ||
            name.Contains("metal") || name.Contains("rough") || name.Contains("occlusion") ||
            name.Contains("flow") || name.Contains("alpha") ||
            (!srgb && name.Contains("ramp") && !name.Contains("color") &&
             !name.Contains("colour") && !name.Contains("emission"))) &&
            (srgb || name is "_maintex" or "_tex" or "_basemap" or "_basetex" or "_basecolormap" ||
             name.Contains("albedo") || name.Contains("diffuse") || name.Contains("color") ||
             name.Contains("emission") || name.Contains("glow") || name.Contains("gradient"));
    }

    internal static Texture2D? Purple(Texture2D? source)
    {
        if (source == null || Converted.Contains(source)) return null;
        if (Cache.TryGetValue(source, out (Texture2D Texture, int Bytes) existing)) return existing.Texture;

        // When a limit is reached, destroyed sources are swept first; if that frees nothing, the
        // request returns null.
        if (Cache.Count >= MaximumEntries || bytes >= MaximumBytes) Sweep();
        if (Cache.Count >= MaximumEntries || bytes >= MaximumBytes) return null;

        int width = source.width;
        int height = source.height;
        // The scale factor is capped at 1, so small textures keep their size. Example: for
        // 1024x512 the factor is 512/1024 = 0.5, so the copy is 512x256, and as 8-bit with mipmaps
        // it costs 512*256*4*2 = 1,048,576 bytes.
        float reduction = Math.Min(1f, MaximumSide / (float)Math.Max(width, height));
        width = Math.Max(1, Mathf.RoundToInt(width * reduction));
        height = Math.Max(1, Mathf.RoundToInt(height * reduction));
        bool hdr = source.format is TextureFormat.RGBAHalf or TextureFormat.RGBAFloat or TextureFormat.RGB9e5Float or TextureFormat.BC6H;
        bool mip = source.mipmapCount > 1;
        int cost = width * height * (hdr ? 8 : 4) * (mip ? 2 : 1);
        if (bytes + cost > MaximumBytes) return null;

        Texture2D? result;
        try { result = Create(source, width, height, hdr, mip); }
        catch (Exception) { result = null; }
        int retained = result == null ? 0 : cost;
        Cache.Add(source, (result!, retained));
        if (result != null) Converted.Add(result);
        bytes += retained;
        return result;
    }

    private static Texture2D? Create(Texture2D source, int width, int height, bool hdr, bool mip)
    {
        // Pixels are read straight from the source only when it is CPU-readable and not being
        // resized; otherwise they are read back from the GPU into the copy.
        bool readable = source.isReadable && width == source.width && height == source.height;
        bool srgb = source.isDataSRGB;
        Texture2D copy = new(width, height, hdr ? TextureFormat.RGBAHalf : TextureFormat.RGBA32, mip, !srgb)
        {
            name = "Beyond Uniques Void map",
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = source.filterMode,
            anisoLevel = source.anisoLevel,
            wrapModeU = source.wrapModeU,
            wrapModeV = source.wrapModeV,
            mipMapBias = source.mipMapBias
        };

        bool completed = false;
        try
        {
            if (!readable) Readback(source, copy, hdr, srgb);
            Texture2D pixels = readable ? source : copy;
            bool changed = false;
            if (hdr)
            {
                Color[] values = pixels.GetPixels();
                for (int i = 0; i < values.Length; i++)
                {
                    Color converted = VoidEffects.Violet(values[i]);
                    changed |= !converted.Equals(values[i]);
                    values[i] = converted;
                }
                if (changed) copy.SetPixels(values);
            }
            else
            {
                Color32[] values = pixels.GetPixels32();
                for (int i = 0; i < values.Length; i++)
                {
                    Color32 converted = VioletPixel(values[i]);
                    changed |= !converted.Equals(values[i]);
                    values[i] = converted;
                }
                if (changed) copy.SetPixels32(values);
            }
            // An unchanged texture yields null, and the finally block then destroys the unused
            // copy.
            if (!changed) return null;
            copy.Apply(mip, true);
            completed = true;
            return copy;
        }
        finally
        {
            if (!completed) UnityEngine.Object.Destroy(copy);
        }
    }

    private static void Readback(Texture2D source, Texture2D copy, bool hdr, bool srgb)
    {
        // Blitting into a temporary target of the copy's size does the scaling, and ReadPixels
        // then reads from the active target into the copy.
        RenderTexture target = RenderTexture.GetTemporary(copy.width, copy.height, 0,
            hdr ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32,
            srgb ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
        RenderTexture previous = RenderTexture.active;
        bool previousSrgb = GL.sRGBWrite;
        try
        {
            // sRGB conversion on write is switched on only for sRGB data in a linear colour space,
            // so the values read back match the source's encoding.
            GL.sRGBWrite = srgb && QualitySettings.activeColorSpace == ColorSpace.Linear;
            Graphics.Blit(source, target);
            RenderTexture.active = target;
            copy.ReadPixels(new Rect(0f, 0f, copy.width, copy.height), 0, 0, false);
        }
        finally
        {
            GL.sRGBWrite = previousSrgb;
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
        }
    }

    internal static Color32 VioletPixel(Color32 color)
    {
        // Pixels that VoidEffects.IsViolet accepts are kept as they are; the rest go through
        // VoidEffects.Violet and are converted back to 8-bit.
        return VoidEffects.IsViolet(color.r, color.g, color.b, 1f)
            ? color
            : (Color32)VoidEffects.Violet(color);
    }

    private static void Sweep()
    {
        // A destroyed source compares equal to null under Unity's object equality, which is how
        // stale entries are found.
        foreach (KeyValuePair<Texture2D, (Texture2D Texture, int Bytes)> entry in Cache)
            if (entry.Key == null) Expired.Add(entry.Key);
        foreach (Texture2D source in Expired)
        {
            Texture2D? texture = Cache[source].Texture;
            if (texture is not null)
            {
                Converted.Remove(texture);
                UnityEngine.Object.Destroy(texture);
            }
            bytes -= Cache[source].Bytes;
            Cache.Remove(source);
        }
        Expired.Clear();
    }

    internal static void Clear()
    {
        foreach ((Texture2D Texture, int _) entry in Cache.Values)
            if (entry.Texture != null) UnityEngine.Object.Destroy(entry.Texture);
        Cache.Clear();
        Converted.Clear();
        Expired.Clear();
        bytes = 0;
    }
}
