// Stand-in for TextMeshPro: not TextMeshPro itself. Text is kept, not drawn; it measures as
// characters × font size × a fixed glyph width.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

// TextMeshPro's own numbers: a horizontal flag plus a vertical one.
public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

[Flags]
public enum FontStyles { Normal = 0, Bold = 1 }

public class TMP_Text : Graphic
{
    // A glyph's width as a share of the font size, and a line's height.
    private const float GlyphWidth = 0.6f;
    private const float LineHeight = 1.2f;
    private static readonly Regex Tag = new Regex("<[^>]*>");

    public string text { get; set; } = "";
    public float fontSize { get; set; } = 36f;
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public FontStyles fontStyle { get; set; }
    public bool enableWordWrapping { get; set; } = true;

    public float alpha
    {
        get { return color.a; }
        set { Color c = color; c.a = value; color = c; }
    }

    // Width of the longest line, height of all lines; rich-text tags take no room.
    public Vector2 GetPreferredValues(string measured)
    {
        string plain = Tag.Replace(measured ?? "", "");
        string[] lines = plain.Split('\n');
        int longest = 0;
        foreach (string line in lines) longest = Math.Max(longest, line.Length);
        return new Vector2(longest * fontSize * GlyphWidth, lines.Length * fontSize * LineHeight);
    }
}

public class TextMeshProUGUI : TMP_Text { }
