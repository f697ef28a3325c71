/*
 * Loads the tower's map sprite from an embedded PNG the first time it is needed and puts it on
 * existing minimap pins. _tried is set before the loading starts. After any failure the property
 * keeps returning null and never tries again, and Apply then leaves pins unchanged.
 */
using System;
using System.IO;
using UnityEngine;

namespace Skidbladnir;

/// <summary>
/// Ivaldi's tower map sprite, loaded from an embedded resource. Apply swaps it onto a pin
/// that already exists.
/// </summary>
internal static class MapIcon
{
    private static Sprite _sprite;
    private static bool _tried;

    public static Sprite Sprite
    {
        get
        {
            if (_tried)
            {
                return _sprite;
            }
            // Set before the attempt, so a missing or unreadable resource is reported only once.
            _tried = true;
            try
            {
                using Stream stream = typeof(MapIcon).Assembly
                    .GetManifestResourceStream("Skidbladnir.icon_tower.png");
                if (stream == null)
                {
                    SkidbladnirPlugin.Log.LogWarning("Map icon resource missing");
                    return null;
                }
                byte[] data = new byte[stream.Length];
                _ = stream.Read(data, 0, data.Length);
                // The 2x2 size is a placeholder; LoadImage replaces it with the image's real size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false){name = "Skidbladnir_tower_icon"};
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                _ = ImageConversion.LoadImage(texture, data);
                // The pivot is the image centre, so the picture is centred on the pin position;
                // 100 is the pixels-per-unit value.
                _sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f);
                _sprite.name = "IvaldisTower";
            }
            catch (Exception e)
            {
                SkidbladnirPlugin.Log.LogWarning($"Map icon failed: {e.Message}");
            }
            return _sprite;
        }
    }

    /// <summary>Swap the picture onto a pin that has already been created.</summary>
    public static void Apply(Minimap.PinData pin)
    {
        Sprite sprite = Sprite;
        if (pin == null || sprite == null)
        {
            return;
        }
        pin.m_icon = sprite;
        // When the pin already has an on-screen image, that image is changed as well, so the new
        // picture shows without the pin being rebuilt.
        if (pin.m_iconElement != null)
        {
            pin.m_iconElement.sprite = sprite;
        }
    }
}
