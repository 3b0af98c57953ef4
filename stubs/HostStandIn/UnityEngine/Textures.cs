// Stand-in for UnityEngine's Texture, Texture2D, Sprite and ImageConversion: not Unity itself. Pixels stay
// in memory, row 0 at the bottom as in Unity; nothing is uploaded anywhere.
using System;
using StbImageSharp;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode { get; set; }
}

public class Texture2D : Texture
{
    private Color[] pixels;

    // Every texture holds RGBA colours, whatever format it is asked for.
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

    internal void Resize(int w, int h)
    {
        width = w;
        height = h;
        pixels = new Color[w * h];
    }

    public void SetPixels(Color[] colors)
    {
        if (colors == null || colors.Length != pixels.Length)
            throw new ArgumentException($"SetPixels needs {pixels.Length} colours");
        Array.Copy(colors, pixels, pixels.Length);
    }

    // Nothing to upload: the pixels are already where they are read from.
    public void Apply() { }

    internal override Object CloneAsset()
    {
        var copy = (Texture2D)base.CloneAsset();
        copy.pixels = (Color[])pixels.Clone();
        return copy;
    }
}

public static class ImageConversion
{
    // Decodes PNG (or JPG, BMP, TGA) bytes into the texture, resizing it; false when they do not decode.
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
    {
        ImageResult image;
        try
        {
            image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception)
        {
            return false;
        }
        tex.Resize(image.Width, image.Height);
        var colors = new Color[image.Width * image.Height];
        for (int i = 0; i < colors.Length; i++)
        {
            // Files store the top row first; Unity's row 0 is the bottom.
            int x = i % image.Width, y = image.Height - 1 - i / image.Width, at = (y * image.Width + x) * 4;
            colors[i] = new Color(image.Data[at] / 255f, image.Data[at + 1] / 255f, image.Data[at + 2] / 255f, image.Data[at + 3] / 255f);
        }
        tex.SetPixels(colors);
        return true;
    }
}

// Only the texture is kept: nothing draws the sprite, so its rect and pivot go unread.
public class Sprite : Object
{
    public Texture2D texture { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite
    {
        texture = texture,
        name = texture ? texture.name : "",
    };
}
