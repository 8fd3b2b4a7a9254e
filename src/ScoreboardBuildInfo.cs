/*
 * Adds a single right-aligned rich-text row to the scoreboard that shows the local player's
 * current AD and AP, and keeps it current every frame. Initialize creates the row once inside the
 * scoreboard container and remembers the parent HUD. LateUpdate then re-reads the viewed body's
 * attributes and hides the row whenever BuildInfo reports none. Dispose removes the row and stops
 * updates, and destruction also calls it.
 */
using HG;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ADAPPrototype {
internal sealed class ScoreboardBuildInfo : MonoBehaviour {
    private TextMeshProUGUI label;
    private HUD hud;
    internal void Initialize(ScoreboardController scoreboard) {
        hud = scoreboard.GetComponentInParent<HUD>();
        // The label check makes repeated Initialize calls reuse the existing row; with no
        // container no row is made, and Refresh then does nothing.
        if (!label && scoreboard.container) {
            var go = new GameObject("ADAPCurrentAttributes", typeof(RectTransform));
            go.transform.SetParent(scoreboard.container, false);
            var rect = (RectTransform)go.transform;
            // Full-width slot under the original scoreboard columns.
            rect.anchorMin = Vector2.zero; rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(.5f, 0f); rect.sizeDelta = new Vector2(-24f, 36f);
            label = go.AddComponent<HGTextMeshProUGUI>();
            ((HGTextMeshProUGUI)(object)label).useLanguageDefaultFont = true;
            if (HGTextMeshProUGUI.defaultLanguageFont) label.font = HGTextMeshProUGUI.defaultLanguageFont;
            label.fontSize = 22f; label.richText = true; label.raycastTarget = false;
            label.alignment = TextAlignmentOptions.MidlineRight;
            var layout = go.AddComponent<LayoutElement>();
            layout.minHeight = layout.preferredHeight = 36f; layout.flexibleWidth = 1f;
        }
        Refresh();
    }
    private void LateUpdate() { Refresh(); }
    private void Refresh() {
        if (!label) return;
        // The native scoreboard rebuilds its own rows; keep this below those
        // temporary rows while remaining inside the scoreboard.
        if (label.transform.GetSiblingIndex() != label.transform.parent.childCount - 1)
            label.transform.SetAsLastSibling();
        float ad, ap;
        bool valid = BuildInfo.TryGetCurrent(hud ? hud.localUserViewer?.cachedBody : null, out ad, out ap);
        // The row is hidden rather than cleared, so a stale value is never shown while no body is
        // viewed.
        label.enabled = valid;
        if (valid) label.text = Descriptions.CurrentAttributes(ad, ap, false);
    }
    internal void Dispose() {
        if (label) Destroy(label.gameObject);
        label = null; enabled = false;
    }
    private void OnDestroy() { Dispose(); }
}
}
