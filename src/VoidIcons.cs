/*
 * Loads the three embedded stat icons as sprites keyed by stat, and on Dispose destroys them
 * together with their textures. Each PNG resource is decoded into a texture and wrapped in a
 * sprite one unit wide. A missing or undecodable resource throws, and the half-built texture is
 * destroyed first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BeyondUniques;

internal sealed class VoidIcons : IDisposable
{
    private readonly Dictionary<VoidStat, Sprite> icons = new();

    internal void Load()
    {
        Load(VoidStat.Increased, "increased");
        Load(VoidStat.Extra, "extra");
        Load(VoidStat.Penetration, "penetration");
    }

    /// <summary>
    /// Throws for a stat with no loaded icon, such as Flat or Limit.
    /// </summary>
    internal Sprite Get(VoidStat stat) => icons[stat];

    private void Load(VoidStat stat, string asset)
    {
        string name = "BeyondUniques.void-" + asset + ".png";
        using Stream stream = typeof(VoidIcons).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Missing " + name + ".");
        using MemoryStream bytes = new();
        stream.CopyTo(bytes);
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false) { name = name };
        try
        {
            // The true argument frees the CPU copy of the pixels after the upload.
            if (!texture.LoadImage(bytes.ToArray(), true))
                throw new InvalidOperationException("Cannot decode " + name + ".");
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(.5f, .5f), texture.width);
            sprite.name = name;
            icons.Add(stat, sprite);
        }
        catch
        {
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }

    public void Dispose()
    {
        foreach (Sprite sprite in icons.Values)
        {
            UnityEngine.Object.Destroy(sprite.texture);
            UnityEngine.Object.Destroy(sprite);
        }
        icons.Clear();
    }
}
