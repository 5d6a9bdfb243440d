using System;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace RoundsBugfixes.Plugin
{
    internal sealed class SandboxInputFont : IDisposable
    {
        private static SandboxInputFont _instance;
        private TMP_InputField _field;
        private TMP_FontAsset _originalFont;
        private Font _font;
        private TMP_FontAsset _fontAsset;

        internal void Install(Harmony harmony)
        {
            _instance = this;
            harmony.Patch(AccessTools.Method(typeof(DevConsole), nameof(DevConsole.ToggleConsole)),
                postfix: new HarmonyMethod(typeof(SandboxInputFont), nameof(ApplyAfterToggle)));
        }

        private static void ApplyAfterToggle(DevConsole __instance)
        {
            TMP_InputField field = __instance.inputField;
            if (_instance == null || field == null || field.textComponent == null)
            {
                return;
            }
            // The console's own font has no Cyrillic glyphs, so while the field is shown it uses a
            // font that has them, and the original comes back once it is hidden.
            if (field.gameObject.activeInHierarchy)
            {
                _instance.ShowCyrillic(field);
            }
            else if (field == _instance._field)
            {
                field.textComponent.font = _instance._originalFont;
            }
        }

        private void ShowCyrillic(TMP_InputField field)
        {
            // The original font is remembered once, so a second open does not take the
            // replacement for the original.
            if (_field == null)
            {
                _field = field;
                _originalFont = field.textComponent.font;
            }
            // The asset is made on first need, from fonts that every Windows install has, with
            // Latin and Cyrillic.
            if (_fontAsset == null)
            {
                _font = Font.CreateDynamicFontFromOSFont(new[] { "Arial", "Segoe UI" }, 36);
                _fontAsset = TMP_FontAsset.CreateFontAsset(_font);
            }
            field.textComponent.font = _fontAsset;
        }

        public void Dispose()
        {
            // The patch itself is removed by the plug-in's UnpatchSelf.
            if (_field != null && _field.textComponent != null)
            {
                _field.textComponent.font = _originalFont;
            }
            if (_fontAsset != null)
            {
                UnityEngine.Object.Destroy(_fontAsset);
            }
            if (_font != null)
            {
                UnityEngine.Object.Destroy(_font);
            }
            _field = null;
            _originalFont = null;
            _fontAsset = null;
            _font = null;
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
