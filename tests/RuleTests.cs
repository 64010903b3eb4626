/*
 * Checks the rules that the jobs rest on, one family of rules per test: how offers are rolled and
 * rerolled, how the values of owned augments combine, how stats, kills, hits, shred and stages are
 * computed, and how the catalog and config are read. Several tests call HexRuntime.GrantExact to
 * own augments directly, without an offer, then script play with the Play helpers' commands and
 * compare exact values. Items are named by a tier letter (S, G, P), so a card's name shows its
 * tier.
 */
using System.IO;
using System.Linq;
using HextechAugments;
using RoR2;
using UnityEngine;
using Xunit;
using static Play;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    static readonly string F1 = Item("Filler1", "Silver"), F2 = Item("Filler2", "Silver");

    /// <summary>
    /// True when every shown card's name starts with the given letter, that is, when all the cards
    /// come from one tier under the S/G/P naming.
    /// </summary>
    static bool AllOf(string tier) { return Cards().All(c => c.StartsWith(tier)); }

    [Fact]
    public void Roll_OneTier_NoOwned_FullTierPreferred_UpgradeOrGold()
    {
        Run(Item("S1", "Silver"), Item("S2", "Silver"), Item("S3", "Silver"), Item("S4", "Silver"), Item("G1", "Gold"), Item("G2", "Gold"));
        Do("wait 11");
        string first = Cards()[0];
        // The opening gift is now owned, so it must not appear again.
        Click(first);
        Do("level 3", "wait 1");
        // With four Silver and two Gold, only Silver still has three candidates after one Silver
        // is owned, so the level offer is three Silver cards without the owned one.
        Assert.Equal(3, Cards().Length);
        Assert.True(AllOf("S"));
        Assert.DoesNotContain(first, Cards());

        // Seed 1 draws Silver from Silver and Gold; the flag lifts it to Gold.
        var w = Run(Item("S1", "Silver"), Item("S2", "Silver"), Item("S3", "Silver"), Item("G1", "Gold"), Item("G2", "Gold"), Item("G3", "Gold"));
        // upgradeNext lifts the offer one tier when that tier can fill three cards; it costs no
        // money and is cleared once used.
        State.upgradeNext = true;
        Do("seed 1", "wait 11");
        Assert.True(AllOf("G"));
        Assert.Equal(0u, w.master.money);
        Assert.False(State.upgradeNext);

        // With no tier above, or fewer than three there, the flag pays 750 gold instead.
        w = Run(Item("P1", "Prismatic"), Item("P2", "Prismatic"), Item("P3", "Prismatic"));
        State.upgradeNext = true;
        Do("wait 11");
        Assert.True(AllOf("P"));
        Assert.Equal(750u, w.master.money);
        w = Run(Item("S1", "Silver"), Item("S2", "Silver"), Item("S3", "Silver"), Item("G1", "Gold"));
        State.upgradeNext = true;
        Do("wait 11");
        Assert.True(AllOf("S"));
        Assert.Equal(750u, w.master.money);
    }

    [Fact]
    public void Reroll_WithNoOtherCandidate_NorOneStillTurning_SpendsNothing()
    {
        Run(Item("A", "Silver"), Item("B", "Silver"), Item("C", "Silver"));
        Do("wait 11");
        var cards = Cards();
        // All three items are on show, so the arrow finds no other candidate: the cards stay and
        // no reroll is spent.
        ClickAt(GUI.records.First(r => r.kind == "button" && r.rect.width == 96f));
        Do("wait 1");
        Assert.Equal(cards, Cards());
        Assert.Equal(3, State.rerollsLeft);

        // The one candidate left is still turning over into the first slot: the second card
        // keeps its own.
        Run(Item("A", "Silver"), Item("B", "Silver"), Item("C", "Silver"), Item("D", "Silver"));
        Do("wait 11");
        var arrows = GUI.records.Where(r => r.kind == "button" && r.rect.width == 96f).OrderBy(r => r.rect.x).ToArray();
        ClickAt(arrows[0]);
        ClickAt(arrows[1]);
        Do("wait 1");
        Assert.Equal(3, Cards().Distinct().Count());
        // Only one reroll is spent, 3 down to 2, since the second click found nothing to turn to.
        Assert.Equal(2, State.rerollsLeft);
    }

    [Fact]
    public void Config_HintNamesTheReopenKey_UnreadableValueKeepsDefault()
    {
        // The click goes to the centre of a 44-pixel button 76 px from the right edge, at (1866,
        // 58) on the stub's 1920-wide screen, after the offer opens.
        var x = new Rect(Screen.width - 76f, 36f, 44f, 44f).center;
        string output = Start("wait 11\nclick " + x.x + " " + x.y + "\nscreen\nkey I\nscreen\nquit\n", Shipped, "[General]\nReopenKey = G\nListKey = Foo\n");
        Assert.Contains("重开按键 = G", output);
        Assert.Contains("按 G 打开", output);
        Assert.Contains("[Warning:BepInEx]", output);
        Assert.Contains("海克斯大全", output);
    }

    [Fact]
    public void Aggregate_StrongestSlowAndExplosion_ShortestSlime_RecomputedOnOwnedAndKills()
    {
        Run(Item("SlowA", "Silver", "'slowPctOnHit':0.2,'slowSeconds':5"), Item("SlowB", "Silver", "'slowPctOnHit':0.5,'slowSeconds':1"),
            Item("ExpA", "Silver", "'explosionOnHit':0.3,'explosionRadius':9"), Item("ExpB", "Silver", "'explosionOnHit':0.6,'explosionRadius':3"),
            Item("SlimeA", "Silver", "'slimeSeconds':6"), Item("SlimeB", "Silver", "'slimeSeconds':3"),
            Item("Stack", "Silver", "'killsPerStack':1,'damageMultPerStack':0.1"));
        HexRuntime.GrantExact(State, "SlowA", null);
        // With a single slow owned, its own 0.2 is used.
        Assert.Equal(0.2f, HexAggs.Get(State).slowPctOnHit);
        foreach (var id in new[] { "SlowB", "ExpB", "ExpA", "SlimeA", "SlimeB", "Stack" }) HexRuntime.GrantExact(State, id, null);
        var a = HexAggs.Get(State);
        // Slow takes the strongest value, 0.5, and not a sum.
        Assert.Equal(0.5f, a.slowPctOnHit);
        // Explosion takes the highest chance, 0.6, together with that item's radius of 3 rather
        // than the larger 9; ExpB is granted before ExpA, so the order does not matter.
        Assert.Equal(0.6f, a.explosionOnHit);
        Assert.Equal(3f, a.explosionRadius);
        // Slime takes the shortest duration, 3.
        Assert.Equal(3f, a.slimeSeconds);
        // The stack bonus is 0 until there are kills. Two kills at 0.1 a stack make 0.2, so the
        // values are computed again after kills as well.
        Assert.Equal(0f, a.damageMult);
        Do("spawn 2", "hit m1 200", "hit m2 200");
        Assert.Equal(0.2f, HexAggs.Get(State).damageMult, 4);
    }

    [Fact]
    public void Stats_NeverCompound_SacrificeCapAt95_CritAndArmorBounds()
    {
        var w = Run(Item("Big", "Silver", "'damageMult':0.5,'healthMult':1,'critAdd':2,'armorAdd':-500"),
            Item("Sac1", "Silver", "'maxHealthCostPct':0.6"), Item("Sac2", "Silver", "'maxHealthCostPct':0.6"));
        foreach (var id in new[] { "Big", "Sac1", "Sac2" }) HexRuntime.GrantExact(State, id, null);
        // Stats are recalculated twice and damage stays 12 × 1.5 = 18, so bonuses never compound.
        Do("level 2", "level 2");
        var p = w.player;
        Assert.Equal(18f, p.damage);
        // Two health costs of 0.6 make 1.2, capped at 0.95: 220 × 0.05 = 11.
        Assert.Equal(11f, p.maxHealth, 3);
        // critAdd 2 adds 200 points, but crit stops at 100; armor −500 stops at −100.
        Assert.Equal(100f, p.crit);
        Assert.Equal(-100f, p.armor);
    }

    [Fact]
    public void Stats_ArmorFromCritTimesLowHealthSpeedGate_StacksDoubled_PerSilver()
    {
        var w = Own("StackosaurusRex", Item("StackosaurusRex", "Silver"), F1, F2,
            Item("Stack", "Gold", "'killsPerStack':1,'damageMultPerStack':0.1"), Item("PerSilver", "Gold", "'damageMultPerSilver':0.1"),
            Item("Plate", "Prismatic", "'armorAdd':49,'armorFromCrit':1,'armorMultAdd':1,'armorLowHealthAdd':50,'lowHealthThreshold':0.5,'armorMoveSpeedGate':0.5"));
        foreach (var id in new[] { "Stack", "PerSilver", "Plate" }) HexRuntime.GrantExact(State, id, null);
        // One kill, then level 1 to recompute stats.
        Do("spawn 1", "hit m1 200", "level 1");
        var p = w.player;
        // StackosaurusRex doubles the stack from the one kill to 0.2, and PerSilver adds 0.1 for
        // the one Silver owned: 12 × 1.3.
        Assert.Equal(12f * 1.3f, p.damage, 3);
        // Armor is 49 plus 1 from the base 1% crit, doubled by armorMultAdd 1: 100.
        Assert.Equal(100f, p.armor);
        Assert.Equal(10.5f, p.moveSpeed);
        Do("hurt 60", "level 1");
        // At 50 of 110 the player is under half health, so the flat 50 is added after the
        // doubling: 150.
        Assert.Equal(150f, p.armor);
    }

    [Fact]
    public void KillGold_FractionsAreBanked()
    {
        var w = Own("Bank", Item("Bank", "Silver", "'moneyPctOnKill':0.125"), F1, F2);
        Do("spawn 2", "hit m1 200");
        // Each kill is worth 2.5 extra gold here (moneyPctOnKill 0.5 gave 10 in Job09). The first
        // kill pays 2 and banks the half; the second brings 2.5 + 0.5, so the total is 5.
        Assert.Equal(2u, w.master.money);
        Do("hit m2 200");
        Assert.Equal(5u, w.master.money);
    }

    [Fact]
    public void DamagedHeal_CappedAtAllMissing_OnceASecond()
    {
        var w = Own("Aid1", Item("Aid1", "Silver", "'healPctMissingOnDamaged':0.7"), Item("Aid2", "Silver", "'healPctMissingOnDamaged':0.7"), F1);
        HexRuntime.GrantExact(State, "Aid2", null);
        var hc = w.player.healthComponent;
        Do("hurt 50");
        // Two heals of 0.7 make 1.4 of the missing health, capped at all of it: back to 110.
        Assert.Equal(110f, hc.health);
        Do("hurt 50");
        // A second hit within a second gets no heal: 60.
        Assert.Equal(60f, hc.health);
        Do("wait 1.1", "hurt 10");
        // After 1.1 s the heal works again and restores all 60 missing.
        Assert.Equal(110f, hc.health);
    }

    [Fact]
    public void Shred_FloorsAtTenPercent_BossRate_PlayersImmune()
    {
        var w = Own("Shred", Item("Shred", "Silver", "'shredPctOnHit':0.5,'shredPctBoss':0.1"), F1, F2);
        Do("spawn 1", "spawn 1 boss", "hit m1 1", "hit m1 1");
        // Each hit shreds half the current maximum: 100, 50, 25.
        Assert.Equal(25f, w.enemies[0].maxHealth);
        Do("hit m1 1", "hit m1 1", "hit m1 1");
        // Halving would go below 10 after 12.5, but the floor is 10% of the starting 100, and
        // health is held under the new maximum.
        Assert.Equal(10f, w.enemies[0].maxHealth, 3);
        Assert.True(w.enemies[0].healthComponent.health <= 10f);
        Do("hit m2 1");
        // The boss (1000) loses only its 10% rate on the one hit: 900.
        Assert.Equal(900f, w.enemies[1].maxHealth, 3);
        HexOnHit.ShredMaxHealth(w.player, 0.5f);
        // The player is never shredded.
        Assert.Equal(110f, w.player.maxHealth);

        // A title that shreds bosses alone still shreds them, and no one else.
        w = Own("BossShred", Item("BossShred", "Silver", "'shredPctBoss':0.1"), F1, F2);
        Do("spawn 1", "spawn 1 boss", "hit m1 1", "hit m2 1");
        Assert.Equal(100f, w.enemies[0].maxHealth);
        Assert.Equal(900f, w.enemies[1].maxHealth, 3);
    }

    [Fact]
    public void Stages_BaselineFirst_SeveralAtOnce_PaidOutOnce()
    {
        Load(Item("Sac", "Silver", "'maxHealthCostPct':0.5,'sacrificeTier':'Gold','sacrificeStages':2"), F1, F2, Item("G1", "Gold"), Item("G2", "Gold"));
        // Three stages pass before the sacrifice is owned; they only set the baseline and count
        // for nothing.
        Do("run", "stage", "stage", "stage", "wait 10");
        Pick("Sac");
        // Two stages at once reach the target; the payout happens once and adds one Gold augment,
        // so two are owned.
        Do("stage", "stage", "wait 0.1");
        Assert.Equal(-1, State.Counter("Sac"));
        Assert.Equal(2, State.owned.Count);
        Do("stage", "stage", "wait 0.1");
        // Further stages pay nothing more.
        Assert.Equal(-1, State.Counter("Sac"));
        Assert.Equal(2, State.owned.Count);
    }

    [Fact]
    public void Granting_NoDuplicates_StopsOnEmptyPool_PandoraTurnsAllPrismatic()
    {
        Own("Rich", Item("Rich", "Silver", "'grantAugmentTier':'Gold','grantAugmentCount':5"), F1, F2, Item("G1", "Gold"), Item("G2", "Gold"));
        // Five Gold grants with only two Gold items: each is granted once, and granting stops when
        // the pool is empty.
        Assert.Equal(new[] { "G1", "G2", "Rich" }, State.owned.OrderBy(id => id));

        // Seed 1 draws Silver from Silver and Prismatic.
        Run(Item("Box", "Silver", "'pandora':true"), F1, F2, Item("P1", "Prismatic"), Item("P2", "Prismatic"), Item("P3", "Prismatic"), Item("P4", "Prismatic"));
        Do("seed 1", "wait 10");
        Pick("Box");
        Assert.Equal(3, State.owned.Count);
        Assert.All(State.owned, id => Assert.Equal("Prismatic", AugmentCatalog.Get(id).tier));
    }

    [Fact]
    public void Catalog_SkipsImplFalse_FallsBackToPluginFolder_KeepsLastWhenMissing()
    {
        // An entry with impl false is skipped, so Get gives null for it.
        Load(Item("Keep", "Silver"), "{\"id\":\"Off\",\"name\":\"Off\",\"tier\":\"Silver\",\"impl\":false}");
        Assert.Equal(new[] { "Keep" }, AugmentCatalog.All.Select(d => d.id));
        Assert.Null(AugmentCatalog.Get("Off"));

        string folder = Path.Combine(Home, "BepInEx", "plugins", "HextechAugments");
        Directory.CreateDirectory(folder);
        // With the game-folder file gone, Load reads the copy in the plugin folder.
        File.Delete(Path.Combine(Dir, "augments.json"));
        File.WriteAllText(Path.Combine(folder, "augments.json"), "{\"items\":[" + Item("Fallback", "Gold") + "]}");
        AugmentCatalog.Load();
        Assert.Equal(new[] { "Fallback" }, AugmentCatalog.All.Select(d => d.id));

        File.Delete(Path.Combine(folder, "augments.json"));
        // With neither file present, Load logs the error and keeps the catalog it had.
        string output = Capture(AugmentCatalog.Load);
        Assert.Contains("[Error:Hextech Augments] 找不到 augments.json", output);
        Assert.Equal(new[] { "Fallback" }, AugmentCatalog.All.Select(d => d.id));
        Load();
    }

    [Fact]
    public void Immunity_OnlyTheChoosingPlayer_OnlyWhileOpen()
    {
        var w = Run(F1, F2, Item("Filler3", "Silver"));
        // While the player chooses, the 30 damage to them is blocked, but the minion still takes
        // its hit.
        Do("minion", "wait 11", "hurt 30", "hit minion1 30");
        Assert.Equal(110f, w.player.healthComponent.health);
        Assert.Equal(70f, w.minions[0].healthComponent.health);
        Click("X");
        // Once X has closed the offer, the player takes damage again: 80.
        Do("hurt 30");
        Assert.Equal(80f, w.player.healthComponent.health);
    }

    [Fact]
    public void Report_ClosesWhenChoosingOpens_EscPassesWhileClosed()
    {
        Own("A", Item("A", "Silver"), Item("B", "Silver"), Item("C", "Silver"));
        Do("key I");
        Assert.True(OwnedList.Open);
        // A level offer opening closes the list and pauses time.
        Do("level 3", "wait 0.1");
        Assert.True(ChoiceUI.Open);
        Assert.False(OwnedList.Open);
        Assert.Equal(0f, Time.timeScale);
        Click("X");
        // With the list closed, Escape does not open it.
        Do("key Escape");
        Assert.False(OwnedList.Open);
    }

    [Fact]
    public void KillRefund_MovesTheSpecialsStopwatchForward()
    {
        var w = Own("Swift", Item("Swift", "Silver", "'cooldownPctOnKill':0.25"), F1, F2);
        Do("cast 3", "wait 3", "spawn 1");
        var special = w.Skills[3];
        float before = special.rechargeStopwatch;
        Do("hit m1 200");
        // cooldownPctOnKill 0.25 moves the stopwatch on by 2 s, a quarter of the special's
        // cooldown here.
        Assert.Equal(before + 2f, special.rechargeStopwatch, 3);
    }

    [Fact]
    public void KillReset_StoresSpecialBonus_EggHatches()
    {
        var w = Own("Exec", Item("Exec", "Silver", "'specialResetOnKill':true,'specialBonusPerStack':0.5,'specialMaxStacks':1,'eggKills':2"), F1, F2, Item("P1", "Prismatic"));
        // Two kills while the special is spent reset it to one stock and hatch the egg (eggKills
        // 2), which grants the only Prismatic.
        Do("cast 3", "spawn 3", "hit m1 200", "hit m2 200", "wait 0.1");
        Assert.Equal(1, w.Skills[3].stock);
        Assert.Contains("P1", State.owned);
        Do("hit m3 10 special");
        // The stored bonus lifts the first special hit to 15, leaving 85. With one stack at most,
        // the bonus is then spent, so the next hit does 10, leaving 75.
        Assert.Equal(85f, w.enemies[2].healthComponent.health, 3);
        Do("hit m3 10 special");
        Assert.Equal(75f, w.enemies[2].healthComponent.health, 3);
    }

    [Fact]
    public void CastBlast_OncePerCast()
    {
        var w = Own("Blast", Item("Blast", "Silver", "'castBlastPct':1,'castBlastRadius':6"), F1, F2);
        Do("spawn 1", "hit m1 1", "cast 1", "wait 0.1", "hit m1 1");
        // m1 is at 99 after the first hit. After cast 1 the next hit also blasts for 12
        // (castBlastPct 1 of the base 12): 99 − 1 − 12 = 86.
        Assert.Equal(86f, w.enemies[0].healthComponent.health, 3);
        Do("wait 0.1", "hit m1 1");
        // A second hit in the same cast adds no blast: 85.
        Assert.Equal(85f, w.enemies[0].healthComponent.health, 3);
    }

    [Fact]
    public void Marks_SkillHitMarks_PrimarySpendsForBonusAndRefund()
    {
        var w = Own("Mark", Item("Mark", "Silver", "'markDuration':4,'markBonusPct':0.5,'markCooldownPct':0.5"), F1, F2);
        Do("spawn 1", "cast 1", "wait 0.1", "hit m1 10 secondary");
        float stopwatch = w.Skills[1].rechargeStopwatch;
        Do("hit m1 10");
        // The secondary hit marks m1, leaving 90. The primary hit spends the mark for 10 × 1.5 =
        // 15, leaving 75, and moves skill 1's stopwatch on by 2 s.
        Assert.Equal(75f, w.enemies[0].healthComponent.health, 3);
        Assert.Equal(stopwatch + 2f, w.Skills[1].rechargeStopwatch, 3);
        Do("wait 0.6", "hit m1 10");
        // Without a mark the primary hit does a plain 10: 65.
        Assert.Equal(65f, w.enemies[0].healthComponent.health, 3);
    }

    [Fact]
    public void Hits_EquipmentBonus_Lifesteal_SpecialRecrit()
    {
        var w = Own("Mix", Item("Mix", "Silver", "'equipDamageMult':1,'slimeHealPct':0.1,'specialCrit':true,'critAdd':1"), F1, F2);
        Do("hurt 50", "spawn 1", "hit m1 10 equipment");
        // equipDamageMult 1 doubles the equipment hit to 20, and the player heals 10% of max
        // health, 11, going from 60 to 71.
        Assert.Equal(80f, w.enemies[0].healthComponent.health, 3);
        Assert.Equal(71f, w.player.healthComponent.health, 3);
        Do("hit m1 10 special");
        // The special hit crits, so 10 is doubled to 20 and m1 drops from 80 to 60.
        Assert.Equal(60f, w.enemies[0].healthComponent.health, 3);
    }

    [Fact]
    public void Hits_ExplosionBurnsAround_ChainSlowsTheNext()
    {
        var w = Own("Storm", Item("Storm", "Silver", "'explosionOnHit':0.5,'explosionRadius':6,'explosionBurnStacks':1,'chainOnHit':0.5,'chainJumps':1,'chainSlowPct':0.5"), F1, F2);
        // The explosion on m1 burns m2 nearby, and the chain jump to m2 halves its speed of 7 to
        // 3.5.
        Do("spawn 2", "hit m1 1");
        var m2 = w.enemies[1];
        Assert.Equal(1, m2.GetComponent<DotController>().GetStacks(DotController.DotIndex.Burn));
        Assert.Equal(3.5f, m2.moveSpeed);
        Assert.True(m2.healthComponent.health < 100f);
    }
}
