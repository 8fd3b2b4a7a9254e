// Stand-in for the game's RoR2.UI: buttons, the pickup picker panel, skill icons, tooltips, the scoreboard
// and the HUD. They hold what is set on them; nothing is drawn.
using System.Collections.Generic;
using HG;
using UnityEngine;

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI
    {
        public static TMPro.TMP_FontAsset defaultLanguageFont;
        public bool useLanguageDefaultFont;
    }

    public class MPButton : MonoBehaviour
    {
        public bool interactable = true;
        public bool IsInteractable() => interactable && isActiveAndEnabled;
    }

    public class PickupPickerPanel : MonoBehaviour
    {
        public PickupPickerController pickerController;
        public readonly List<MPButton> buttons = new List<MPButton>();
        /// <summary>Creates one button per option, as the game's button allocator does.</summary>
        public void SetPickupOptions(PickupPickerController.Option[] options)
        {
            // Every call destroys all buttons and builds one per option, so OnCreateButton runs
            // for every index each time. The game's element allocator keeps existing buttons and
            // raises it only for newly added ones.
            foreach (MPButton old in buttons) Destroy(old.gameObject);
            buttons.Clear();
            for (int i = 0; i < options.Length; i++)
            {
                var button = new GameObject("Choice" + i, typeof(RectTransform)).AddComponent<MPButton>();
                button.transform.SetParent(transform, false);
                buttons.Add(button);
                OnCreateButton(i, button);
            }
        }
        void OnCreateButton(int index, MPButton button) => HookChain<On.RoR2.UI.PickupPickerPanel.hook_OnCreateButton>.Wrap<On.RoR2.UI.PickupPickerPanel.orig_OnCreateButton>(
            (self, i, b) => { }, (hook, orig) => (self, i, b) => hook(orig, self, i, b))(this, index, button);
    }

    public class TooltipProvider : MonoBehaviour
    {
        public string overrideBodyText, bodyToken;
        public bool disableBodyRichText;
        public string bodyText => Language.GetString(bodyToken);
    }

    public class TooltipController : MonoBehaviour
    {
        public TMPro.TextMeshProUGUI bodyLabel;
        public void SetTooltipProvider(TooltipProvider provider) => HookChain<On.RoR2.UI.TooltipController.hook_SetTooltipProvider>.Wrap<On.RoR2.UI.TooltipController.orig_SetTooltipProvider>(
            (self, p) => { if (self.bodyLabel) self.bodyLabel.text = string.IsNullOrEmpty(p.overrideBodyText) ? p.bodyText : p.overrideBodyText; },
            (hook, orig) => (self, p) => hook(orig, self, p))(this, provider);
    }

    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
        public TooltipProvider tooltipProvider;
        /// <summary>
        /// Only the tooltip body token is refreshed here. The game's SkillIcon also updates the
        /// icon, the cooldown and the stock display each frame.
        /// </summary>
        void LateUpdate() => HookChain<On.RoR2.UI.SkillIcon.hook_LateUpdate>.Wrap<On.RoR2.UI.SkillIcon.orig_LateUpdate>(
            self => { if (self.tooltipProvider && self.targetSkill && self.targetSkill.skillDef) self.tooltipProvider.bodyToken = self.targetSkill.skillDef.skillDescriptionToken; },
            (hook, orig) => self => hook(orig, self))(this);
    }

    public class ScoreboardController : MonoBehaviour
    {
        public RectTransform container;
        void OnEnable() => HookChain<On.RoR2.UI.ScoreboardController.hook_OnEnable>.Wrap<On.RoR2.UI.ScoreboardController.orig_OnEnable>(
            self => { }, (hook, orig) => self => hook(orig, self))(this);
    }

    public class LocalUser { public CharacterBody cachedBody; }

    public class HUD : MonoBehaviour { public LocalUser localUserViewer; }
}
