/*
 * Shows a short text strip along the bottom of the buttons in a pickup picker panel. A hook on
 * button creation records each created button by index, keyed weakly by the panel's picker
 * controller. SetCandidate later looks up the button for a picker and option index, then adds or
 * updates a ChoiceAttributeLabel on it. The label builds its background and text once and rechecks
 * every LateUpdate whether it may stay visible. Install must run before a panel creates its
 * buttons for them to be found, and Uninstall unhooks, destroys every label and drops all recorded
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ADAPPrototype
{
    internal static class ChoiceAttributeUI
    {
        static bool installed;
        /// <summary>
        /// Limits logging to the first exception from SetCandidate; Uninstall resets it so a later
        /// failure is reported again.
        /// </summary>
        static bool reportedFailure;
        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so a recorded controller can still be
        /// collected along with its button map.
        /// </summary>
        static ConditionalWeakTable<PickupPickerController, Buttons> panels =
            new ConditionalWeakTable<PickupPickerController, Buttons>();

        /// <summary>
        /// The panel that produced the buttons, plus its buttons keyed by option index.
        /// </summary>
        sealed class Buttons
        {
            internal PickupPickerPanel Panel;
            internal readonly Dictionary<int, MPButton> ByIndex = new Dictionary<int, MPButton>();
        }

        internal static void Install()
        {
            if (installed) return;
            On.RoR2.UI.PickupPickerPanel.OnCreateButton += Created;
            installed = true;
        }

        static void Created(On.RoR2.UI.PickupPickerPanel.orig_OnCreateButton orig,
                            PickupPickerPanel panel, int index, MPButton button)
        {
            orig(panel, index, button);
            // Unity's bool conversion also rejects destroyed objects, so buttons from torn-down
            // panels or negative indexes are never recorded.
            if (!panel || !panel.pickerController || !button || index < 0) return;
            Buttons list = panels.GetValue(panel.pickerController, _ => new Buttons());
            // When a different panel now serves the same controller, the stored buttons belong to
            // the old panel and are dropped before recording new ones.
            if (list.Panel != panel)
            {
                list.ByIndex.Clear();
                list.Panel = panel;
            }
            // A repeated index replaces the earlier button.
            list.ByIndex[index] = button;
        }

        internal static void SetCandidate(PickupPickerController picker, int index, string text)
        {
            if (!installed) return;
            // Returns quietly when the picker was never seen, its panel is gone or now serves
            // another picker, or the index has no live button.
            if (!Plugin.Active || !picker || !panels.TryGetValue(picker, out Buttons list) ||
                !list.Panel || list.Panel.pickerController != picker ||
                !list.ByIndex.TryGetValue(index, out MPButton button) || !button) return;
            try
            {
                ChoiceAttributeLabel label = button.GetComponent<ChoiceAttributeLabel>();
                // Blank text only hides an existing label and never adds a component.
                if (string.IsNullOrWhiteSpace(text))
                {
                    if (label) label.Clear();
                    return;
                }
                if (!label) label = button.gameObject.AddComponent<ChoiceAttributeLabel>();
                label.Set(list.Panel, button, index, text);
            }
            catch (Exception ex)
            {
                // Only the first failure is logged until Uninstall clears the flag.
                if (!reportedFailure)
                {
                    reportedFailure = true;
                    if (Plugin.Log != null)
                        Plugin.Log.LogWarning("[ADAP Choice UI] " + ex);
                }
            }
        }

        internal static void Uninstall()
        {
            if (installed) On.RoR2.UI.PickupPickerPanel.OnCreateButton -= Created;
            installed = false;
            // Passing true includes inactive objects, so labels on hidden panels are removed as
            // well.
            foreach (ChoiceAttributeLabel label in UnityEngine.Object.FindObjectsOfType<
                     ChoiceAttributeLabel>(true))
            {
                label.Dispose();
                UnityEngine.Object.Destroy(label);
            }
            // A fresh table replaces the old one, forgetting every recorded controller at once.
            panels = new ConditionalWeakTable<PickupPickerController, Buttons>();
            reportedFailure = false;
        }
    }

    /// <summary>
    /// Per-button strip showing one candidate's text; it stays visible only while SetCandidate
    /// keeps calling Set each frame.
    /// </summary>
    internal sealed class ChoiceAttributeLabel : MonoBehaviour
    {
        PickupPickerPanel panel;
        MPButton button;
        int index;
        /// <summary>
        /// Frame of the last Set. Refresh hides the strip once more than one frame has passed: set
        /// on frame 100, it shows on 100 and 101 and hides on 102.
        /// </summary>
        int refreshedFrame;
        Image background;
        HGTextMeshProUGUI label;

        internal void Set(PickupPickerPanel source, MPButton target, int candidateIndex, string text)
        {
            panel = source;
            button = target;
            index = candidateIndex;
            // Builds the background and text objects once; later calls only update text and the
            // refresh frame.
            if (!background)
            {
                GameObject back = new GameObject("ADAPChoiceAttribute", typeof(RectTransform));
                back.transform.SetParent(button.transform, false);
                RectTransform rt = (RectTransform)back.transform;
                rt.anchorMin = Vector2.zero;
                // Anchors span the button's bottom edge; the -4 width leaves 2 units on each side,
                // the strip is 26 high and raised 2 above the edge.
                rt.anchorMax = new Vector2(1f, 0f);
                rt.pivot = new Vector2(.5f, 0f);
                rt.sizeDelta = new Vector2(-4f, 26f);
                rt.anchoredPosition = new Vector2(0f, 2f);
                // Ignoring layout keeps a layout group on the button from moving or resizing the
                // strip.
                back.AddComponent<LayoutElement>().ignoreLayout = true;
                background = back.AddComponent<Image>();
                background.color = new Color(.06f, .06f, .08f, .92f);
                // Neither the background nor the text takes raycasts, so clicks still reach the
                // button.
                background.raycastTarget = false;

                GameObject textObject = new GameObject("Text", typeof(RectTransform));
                textObject.transform.SetParent(back.transform, false);
                RectTransform textRect = (RectTransform)textObject.transform;
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = new Vector2(2f, 0f);
                textRect.offsetMax = new Vector2(-2f, 0f);
                label = textObject.AddComponent<HGTextMeshProUGUI>();
                label.useLanguageDefaultFont = true;
                if (HGTextMeshProUGUI.defaultLanguageFont)
                    label.font = HGTextMeshProUGUI.defaultLanguageFont;
                // Auto-sizing shrinks long text from 18 down to 12 instead of wrapping it.
                label.fontSize = label.fontSizeMax = 18f;
                label.fontSizeMin = 12f;
                label.enableAutoSizing = true;
                label.enableWordWrapping = false;
                label.alignment = TextAlignmentOptions.Center;
                label.richText = true;
                label.raycastTarget = false;
            }
            // Skips the assignment when the text is unchanged.
            if (label.text != text) label.text = text;
            refreshedFrame = Time.frameCount;
            Refresh();
        }

        private void LateUpdate() { Refresh(); }

        private void Refresh()
        {
            if (!label || !background) return;
            PickupPickerController picker = panel ? panel.pickerController : null;
            // Visible only while the panel is active, the button is interactable, the index lies
            // within the picker's options and that option is available, the text is non-blank and
            // Set ran this frame or the previous one.
            bool visible = Plugin.Active && panel && panel.isActiveAndEnabled &&
                button && button.IsInteractable() && picker && picker.options != null &&
                index >= 0 && index < picker.options.Length &&
                picker.options[index].available &&
                !string.IsNullOrWhiteSpace(label.text) &&
                Time.frameCount - refreshedFrame <= 1;
            label.enabled = background.enabled = visible;
        }

        internal void Clear()
        {
            if (label) label.text = "";
            Refresh();
        }

        /// <summary>
        /// Destroying the background also removes the text object parented under it; nulling both
        /// makes Refresh return early, and disabling stops LateUpdate.
        /// </summary>
        internal void Dispose()
        {
            if (background) Destroy(background.gameObject);
            label = null;
            background = null;
            enabled = false;
        }

        void OnDestroy() { Dispose(); }
    }
}
