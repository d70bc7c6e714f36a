/*
 * Tests how Void damage appears in the item card, the damage tooltip, the skill readouts, the
 * ailment lines and the character sheet, with VoidGate installing the Void hooks for one test.
 * Stat sets a progress stat and returns an IDisposable that restores the old value. Crown wears
 * the Void Crown and strips it on dispose. The using declarations undo everything in reverse order
 * at the end of each test. Weapon and Hit build bare items and hits with only the damages a test
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PassiveTree;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;
using Xunit;

namespace BeyondUniques.Tests
{
    [Collection("Started")]
    public sealed class PreviewTests(Started world)
    {
        /// <summary>
        /// The expected text fragments that repeat across the assertions.
        /// </summary>
        const string Violet = "<color=#C594FF>", VoidLink = "<link=\"mellarel-void-damage\">Void</link>";
        /// <summary>
        /// Keys of the Void extra-damage attribute and of the increased-damage stat used by the
        /// tests.
        /// </summary>
        static readonly string Extra = VoidPassives.Attribute(VoidStat.Extra), Increase = StatId.DamagePct + "." + ModForm.Inc;

        sealed class Undo(Action undo) : IDisposable { public void Dispose() => undo(); }

        static IDisposable Stat(string key, float value)
        {
            var stats = Progress.Current.Stats;
            // The previous value is captured, so Dispose restores it rather than zeroing it.
            var was = stats.Get(key);
            stats.Set(key, value);
            return new Undo(() => stats.Set(key, was));
        }

        IDisposable Crown()
        {
            Gear.Wear(world.Player, Gear.Make(UniqueCatalog.VoidCrown));
            return new Undo(() => Gear.Strip(world.Player));
        }

        static ItemDrop.ItemData Weapon(HitData.DamageTypes damage, float multiplier = 1f)
            => new() { m_shared = new() { m_damages = damage, m_attack = new Attack { m_damageMultiplier = multiplier } } };

        static HitData Hit(HitData.DamageTypes damage) => new() { m_damage = damage };

        [Fact]
        public void VoidStatsShowOnTheItemCardAndTheDamageTooltip()
        {
            using var gate = new VoidGate();
            using var extra = Stat(Extra, 0.5f);
            var sword = Weapon(new() { m_slash = 20f });
            // With extra at 0.5, slash 20 adds Void 10 to both texts.
            Assert.EndsWith("Slash</color>: 20\n<color=#C494FF>" + VoidLink + "</color>: 10 (0)\n", ItemTooltip.Show(sword));
            Assert.EndsWith("Slash: <color=orange>20</color>\n" + Violet + "Void: 10</color>", sword.GetDamage().GetTooltipString());
        }

        [Fact]
        public void WithoutAProfileOrSourceDamageTheTextsStayNative()
        {
            var sword = Weapon(new() { m_slash = 20f });
            var axe = Weapon(new() { m_chop = 30f });
            // The native texts are captured before VoidGate installs, so each can be compared
            // unchanged while no extra stat is set.
            string card = ItemTooltip.Show(sword), tip = sword.GetDamage().GetTooltipString(), ranged = sword.GetDamage().GetTooltipString(Skills.SkillType.Swords);
            using var gate = new VoidGate();
            Assert.Equal(card, ItemTooltip.Show(sword));
            Assert.Equal(tip, sword.GetDamage().GetTooltipString());
            Assert.Equal(ranged, sword.GetDamage().GetTooltipString(Skills.SkillType.Swords));
            using var extra = Stat(Extra, 0.5f);
            // A chop-only weapon still yields empty texts with extra set, so chop adds no Void.
            Assert.Equal("", axe.GetDamage().GetTooltipString());
            Assert.Equal("", ItemTooltip.Show(axe));
        }

        [Fact]
        public void TheSkillTooltipBracketsTheSkillsRange()
        {
            using var gate = new VoidGate();
            using var extra = Stat(Extra, 0.5f);
            Assert.EndsWith(Violet + "Void: 10 (2.5–5.5)</color>", Weapon(new() { m_pierce = 20f }).GetDamage().GetTooltipString(Skills.SkillType.Bows));
        }

        [Fact]
        public void TheCrownLeavesOnlyVoidAndAZeroRowOnAnOtherwiseEmptyCard()
        {
            using var gate = new VoidGate();
            using var crown = Crown();
            var staff = Weapon(new() { m_fire = 10f, m_slash = 20f });
            // The crown leaves only the Void row: fire 10 and slash 20 show as Void 10, and blunt
            // 20 shows a Void row of 0.
            Assert.Equal("<color=#C494FF>" + VoidLink + "</color>: 10\n", ItemTooltip.Show(staff));
            Assert.Equal("\n" + Violet + "Void: 10</color>", staff.GetDamage().GetTooltipString());
            Assert.Equal("<color=#C494FF>" + VoidLink + "</color>: 0\n", ItemTooltip.Show(Weapon(new() { m_blunt = 20f })));
        }

        [Fact]
        public void ReadoutsAddVoidToRowsAndTotalsOverTheBaselineWithoutPassives()
        {
            using var gate = new VoidGate();
            using var extra = Stat(Extra, 0.5f);
            using var increase = Stat(Increase, 1f);
            // Slash 10 × multiplier 2 = 20 without passives; 100% increase makes 40, and extra 0.5
            // adds Void 20, for a total of 60 over a baseline of 20.
            Assert.Equal("Slash: 40 (20)\nVoid: 20 (0)\nTotal: 60 (20)", SkillStatsText.Attack(world.Player, Weapon(new() { m_slash = 10f }, 2f), true));
            // Fire 10 doubled to 20 by the increase, plus Void 10, gives 30.
            Assert.Equal("Spell damage: 30\nWithout passives: 10\nWeapon hit: 30", SkillStatsText.Gem(world.Player, new PassiveTree.Gems.Node(), Weapon(new() { m_fire = 10f })));
        }

        [Fact]
        public void WithTheCrownReadoutsAndAilmentsShowOnlyVoid()
        {
            using var gate = new VoidGate();
            using var crown = Crown();
            var staff = Weapon(new() { m_fire = 10f, m_slash = 20f });
            Assert.Equal("Void: 10 (10)\nTotal: 10 (10)", SkillStatsText.Attack(world.Player, staff, true));
            Assert.Equal("Spell damage: 10\nWithout passives: 10\nWeapon hit: 10", SkillStatsText.Gem(world.Player, new PassiveTree.Gems.Node(), staff));
            var text = new StringBuilder();
            SkillStatsText.Ailments(text, world.Player, null, Hit(staff.GetDamage()), 100f, false);
            // With the crown, only the Void line and Time Rot with up to 4 stacks remain.
            Assert.Equal(Violet + VoidLink + ": 10</color>\n<link=\"mellarel-time-rot\">Time Rot</link>: up to 4 stacks\n", text.ToString());
        }

        [Fact]
        public void AilmentLinesStartWithVoidAndTimeRotExceptOnWaves()
        {
            using var gate = new VoidGate();
            using var extra = Stat(Extra, 0.5f);
            StringBuilder hit = new(), wave = new();
            SkillStatsText.Ailments(hit, world.Player, null, Hit(new() { m_fire = 10f }), 100f, false);
            SkillStatsText.Ailments(wave, world.Player, null, Hit(new() { m_fire = 10f }), 100f, true);
            // Extra 0.5 on fire 10 gives Void 5. A wave marks its lines "(wave)" and leaves out
            // Time Rot.
            Assert.Equal(Violet + VoidLink + ": 5</color>\n<link=\"mellarel-time-rot\">Time Rot</link>: up to 3 stacks\nFire ailment: 40% of a full gauge\n", hit.ToString());
            Assert.Equal(Violet + VoidLink + " (wave): 5</color>\nFire ailment (wave): 40% of a full gauge\n", wave.ToString());
        }

        [Fact]
        public void TheSheetReadingTotalsVoidAndWithSubjectsOnlyTheCrownChangesIt()
        {
            using var gate = new VoidGate();
            using var extra = Stat(Extra, 0.5f);
            var hand = new CharacterSheet.Hand { Item = Weapon(new() { m_fire = 10f, m_slash = 10f }) };
            // Fire 10 plus slash 10, plus Void 10 from extra 0.5, totals 30.
            var whole = CharacterSheet.Damage(hand, false, null, [], () => "Swing.");
            Assert.Equal("30", whole.Value);
            Assert.Equal("Slash: 10\nFire: 10\nSwing.\n" + Violet + VoidLink + ": 10</color>\nTotal: 30 before defenses.", whole.Explain());
            // Filtering to the Fire subject reads only fire 10 and leaves Void out.
            var fire = CharacterSheet.Damage(hand, false, null, [Subject.Fire], null);
            Assert.Equal(("10", "Fire: 10", (string)null), (fire.Value, fire.Explain(), fire.NotHere));
            using var crown = Crown();
            fire = CharacterSheet.Damage(hand, false, null, [Subject.Fire], null);
            // With the crown on, the same fire reading has no value or explanation and only a
            // NotHere reason.
            Assert.Equal(((string)null, (Func<string>)null, "Void Crown: this hit deals only Void."), (fire.Value, fire.Explain, fire.NotHere));
        }

        [Fact]
        public void TheCrownsEffectLineLinksToTheVoidGlossaryEntries()
        {
            using var gate = new VoidGate();
            var text = LootCatalog.Find(UniqueCatalog.VoidCrown.AffixId(0)).Text;
            // Maps each link's visible text to the title of the glossary entry its id resolves to,
            // or null if none.
            var links = Regex.Matches(text, "<link=\"([^\"]+)\">([^<]+)</link>").ToDictionary(link => link.Groups[2].Value, link => Wiki.Find(link.Groups[1].Value)?.Title);
            Assert.Equal(new Dictionary<string, string> { ["Void damage"] = "Void Damage", ["Time Rot"] = "Time Rot" }, links);
        }
    }
}
