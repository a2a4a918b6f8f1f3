// Stand-in for TextMeshPro: keeps the text's settings and lays each visible character out as one quad.
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro;

public sealed class TMP_FontAsset : UnityEngine.Object { }

public enum FontStyles { Normal }

public enum FontWeight { Regular = 400 }

public enum TextAlignmentOptions { Center = 514 }

public enum TextWrappingModes { NoWrap }

public enum TextOverflowModes { Ellipsis = 1 }

public struct TMP_MeshInfo
{
    public int vertexCount;
    public Vector3[] vertices;
}

public sealed class TMP_TextInfo
{
    public int materialCount;
    public TMP_MeshInfo[] meshInfo;
}

public class TextMeshProUGUI : MonoBehaviour
{
    string content;
    bool verticesDirty;
    public TMP_FontAsset font;
    public Material fontSharedMaterial;
    public FontStyles fontStyle;
    public FontWeight fontWeight;
    public TextAlignmentOptions alignment;
    public TextWrappingModes textWrappingMode;
    public TextOverflowModes overflowMode;
    public Color color;
    public float characterSpacing, wordSpacing, fontSize, fontSizeMin, fontSizeMax;
    public bool enableAutoSizing, richText, raycastTarget, havePropertiesChanged;
    public TMP_TextInfo textInfo { get; private set; }
    public event Action<TMP_TextInfo> OnPreRenderText;

    public string text
    {
        get => content;
        set
        {
            content = value;
            verticesDirty = true;
        }
    }

    public void SetVerticesDirty() => verticesDirty = true;

    public string GetParsedText() => Regex.Replace(content ?? "", "<[^>]*>", "");

    // Run by the frame step: four vertices for each visible character, the row centred on its origin.
    internal void Rebuild()
    {
        if (!verticesDirty) return;
        verticesDirty = false;
        var parsed = GetParsedText();
        // Every character gets a square quad half the font size wide, with no font metrics,
        // alignment, wrapping or auto-sizing, unlike TextMeshPro, which places glyphs from the
        // font asset.
        var width = fontSize / 2f;
        var vertices = new List<Vector3>();
        for (var i = 0; i < parsed.Length; i++)
        {
            if (char.IsWhiteSpace(parsed[i])) continue;
            var left = (i - parsed.Length / 2f) * width;
            vertices.AddRange([new(left, -width, 0f), new(left, width, 0f), new(left + width, width, 0f), new(left + width, -width, 0f)]);
        }
        textInfo = new() { materialCount = 1, meshInfo = [new() { vertexCount = vertices.Count, vertices = vertices.ToArray() }] };
        OnPreRenderText?.Invoke(textInfo);
    }
}
