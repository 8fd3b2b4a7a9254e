/*
 * Checks the text the mod adds to the game: skill descriptions per language, skill tooltips that
 * show live damage, and an attribute line on the scoreboard. Each test builds a Host and runs
 * StandInLoop frames so per-frame updates happen. It then checks the text, destroys host.Adap's
 * game object and confirms the game's own text or state comes back.
 */
using System.Linq;
using EntityStates.Commando.CommandoWeapon;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace ADAPPrototype.Tests
{
    public class TextTests
    {
        static string Token<T>() => StandInGame.Token(typeof(T));
        /// <summary>
        /// The description the game shows once the mod's override is gone.
        /// </summary>
        static string Native<T>() => "Native " + typeof(T).Name + " description.";
        /// <summary>
        /// The mod's English description for FirePistol2, with 50% of Base plus 50% of AD per
        /// bullet.
        /// </summary>
        const string DoubleTapText = "Shoot rapidly for <color=#F6D365>50% Base</color> + <color=#F2A65A>50% AD</color> damage per bullet.";

        [Fact]
        public void DescriptionsFollowTheLanguageAsked()
        {
            using var host = new Host();
            Assert.Equal(DoubleTapText, Language.FindLanguageByName("en").GetLocalizedStringByToken(Token<FirePistol2>()));
            // The lookup goes through the language object asked for, so zh-CN gets its own
            // translation of the same numbers.
            Assert.Equal("快速射击，每发造成<color=#F6D365>50% Base</color> + <color=#F2A65A>50% AD</color>伤害。", Language.FindLanguageByName("zh-CN").GetLocalizedStringByToken(Token<FirePistol2>()));
            Assert.StartsWith("Throw a frag grenade.", Language.GetString(Token<ThrowGrenade>()));
            Assert.StartsWith("Throw 3 sticky explosives.", Language.GetString(Token<SabotageSpread>()));
            // A token the mod does not own resolves to the token string itself.
            Assert.Equal("SOME_OTHER_TOKEN", Language.GetString("SOME_OTHER_TOKEN"));
            // The override lasts only as long as this object: once it is destroyed, the same token
            // gives the native description.
            UnityEngine.Object.Destroy(host.Adap.gameObject);
            Assert.Equal(Native<FirePistol2>(), Language.GetString(Token<FirePistol2>()));
        }

        /// <summary>
        /// Adds a GenericSkill holding the only skill def that starts `state`. Single throws if
        /// none or several match. It also wires a SkillIcon to a new TooltipProvider, so the test
        /// can read the provider's overrideBodyText.
        /// </summary>
        static (TooltipProvider provider, GenericSkill skill) Icon(Host host, System.Type state)
        {
            var skill = host.Commando.gameObject.AddComponent<GenericSkill>();
            skill.skillDef = SkillCatalog.allSkillDefs.Single(d => d.activationState.stateType == state);
            var go = new GameObject("SkillIcon");
            var provider = go.AddComponent<TooltipProvider>();
            var icon = go.AddComponent<SkillIcon>(); icon.targetSkill = skill; icon.tooltipProvider = provider;
            return (provider, skill);
        }

        [Fact]
        public void SkillTooltipsShowAndFollowTheCurrentDamage()
        {
            using var host = new Host();
            var (provider, skill) = Icon(host, typeof(FirePistol2));
            var (barrage, _) = Icon(host, typeof(FireBarrage));
            // One frame lets both icons fill in their tooltip text.
            StandInLoop.Frame();
            Assert.Equal(DoubleTapText + "\nCurrent damage: 12.24 (per bullet)", provider.overrideBodyText);
            // The barrage total is 6 shots × 12.24 = 73.44 at attack speed 1.
            Assert.EndsWith("\nDamage per bullet: 12.24\nCurrent attack speed: 1; shots: 6; total damage: 73.44", barrage.overrideBodyText);

            var controller = new GameObject("Tooltip").AddComponent<TooltipController>();
            controller.bodyLabel = controller.gameObject.AddComponent<TextMeshProUGUI>();
            controller.SetTooltipProvider(provider);
            Assert.Equal(provider.overrideBodyText, controller.bodyLabel.text);
            // After Grow raises AD, the label follows without SetTooltipProvider being called
            // again. The expected value is 0.5 × Base + 0.5 × ad.
            var (ad, _) = host.Grow();
            StandInLoop.Frame(.1f); StandInLoop.Frame(.1f);
            Assert.Equal(DoubleTapText + "\nCurrent damage: " + AttributeText.Number(.5f * Host.Base + .5f * ad) + " (per bullet)", controller.bodyLabel.text);

            // Tooltips are overridden only for a player-controlled body.
            host.Commando.isPlayerControlled = false;
            StandInLoop.Frame();
            Assert.Null(provider.overrideBodyText);
            host.Commando.isPlayerControlled = true;
            StandInLoop.Frame();
            // With the mod gone, the override is cleared and the label falls back to the native
            // text.
            UnityEngine.Object.Destroy(host.Adap.gameObject);
            Assert.Null(provider.overrideBodyText);
            Assert.Equal(Native<FirePistol2>(), controller.bodyLabel.text);
        }

        [Fact]
        public void TheScoreboardShowsTheLocalCommandosAttributesLast()
        {
            using var host = new Host();
            var hud = new GameObject("HUD").AddComponent<HUD>();
            hud.localUserViewer = new LocalUser { cachedBody = host.Commando };
            // The board starts inactive and is toggled three times below, so the Single checks
            // prove repeated activation adds only one label.
            var board = new GameObject("Scoreboard", typeof(RectTransform)); board.SetActive(false);
            board.transform.SetParent(hud.transform, false);
            var scoreboard = board.AddComponent<ScoreboardController>();
            scoreboard.container = (RectTransform)new GameObject("Container", typeof(RectTransform)).transform;
            scoreboard.container.SetParent(board.transform, false);
            new GameObject("Row").transform.SetParent(scoreboard.container, false);
            board.SetActive(true); board.SetActive(false); board.SetActive(true);
            new GameObject("Row").transform.SetParent(scoreboard.container, false);
            StandInLoop.Frame();

            var label = Object.FindObjectsOfType<HGTextMeshProUGUI>(true).Single();
            Assert.Single(Object.FindObjectsOfType<ScoreboardBuildInfo>(true));
            // Index 2 puts the label after both rows, including the one added after activation.
            Assert.Equal(2, label.transform.GetSiblingIndex());
            Assert.Equal("<color=#F2A65A>AD 12.24</color>　<color=#66B5F5>AP 12.24</color>", label.text);
            Assert.True(label.enabled);
            // A body that is not player-controlled hides the label.
            hud.localUserViewer.cachedBody = StandInGame.Spawn(3f, playerControlled: false);
            StandInLoop.Frame();
            Assert.False(label.enabled);
            UnityEngine.Object.Destroy(host.Adap.gameObject);
            // Unity's null check: the label is destroyed with the mod.
            Assert.False(label);
            Assert.Empty(Object.FindObjectsOfType<ScoreboardBuildInfo>(true));
        }
    }
}
