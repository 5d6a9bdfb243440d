// Stand-in for TextMeshPro (TMPro): an input field, its text component and font assets. Layout is
// one character info a character, carrying the missing glyph U+25A1 where the font lacks it.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
        internal System.Func<char, bool> Has = c => false;

        public static TMP_FontAsset CreateFontAsset(Font font) => new TMP_FontAsset { name = font.name, Has = font.Has };
    }

    public class TMP_TextElement
    {
        public uint unicode;
    }

    public struct TMP_CharacterInfo
    {
        public TMP_TextElement textElement;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public class TMP_Text : MonoBehaviour
    {
        public string text = string.Empty;
        public TMP_FontAsset font;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        /// <summary>
        /// Rich-text tags are not parsed, so every character of text gets its own character info,
        /// unlike TextMeshPro.
        /// </summary>
        public void ForceMeshUpdate()
        {
            textInfo.characterCount = text.Length;
            textInfo.characterInfo = new TMP_CharacterInfo[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                bool has = font != null && font.Has(text[i]);
                textInfo.characterInfo[i].textElement = new TMP_TextElement { unicode = has ? text[i] : '\u25A1' };
            }
        }
    }

    public class TMP_InputField : MonoBehaviour
    {
        public TMP_Text textComponent;
        public string text = string.Empty;

        public void SetTextWithoutNotify(string input) => text = input;

        public void ForceLabelUpdate() => textComponent.text = text;
    }
}
