/*
 * Plays each job of the plugin end to end. A test builds a catalog from Item strings, starts a
 * world with the Play helpers and scripts it with commands such as wait, level, hit, key and
 * stage. It then checks the plugin's State, the player's and enemies' stats, the console output
 * and GUI.records. The static Time, Screen and GUI state of the stubs is shared by every test, so
 * a test that changes it puts it back, as Job07 does with Screen.height. The opening offer appears
 * between 9.8 and 10.8 seconds into a run, which is why most tests wait 11.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using HextechAugments;
using RoR2;
using UnityEngine;
using Xunit;
using static Play;

/// <summary>One test a job of ../shared/JOBS.md, played through stubs/Game.</summary>
public class JobTests
{
    /// <summary>
    /// Two plain Silver fillers that bring a catalog up to the three cards an offer shows, so that
    /// a test's own item is among them.
    /// </summary>
    static readonly string F1 = Item("Filler1", "Silver"), F2 = Item("Filler2", "Silver");

    [Fact]
    public void Job01_Load_WritesConfig_LoadsCatalog_Patches()
    {
        Run();
        // Run() with no config lets the plugin write its defaults; the file is named after the
        // plugin GUID under BepInEx/config in the test home.
        string cfg = File.ReadAllText(Path.Combine(Home, "BepInEx", "config", HextechPlugin.PluginGuid + ".cfg"));
        Assert.Contains("Enabled = True", cfg);
        Assert.Contains("ReopenKey = H", cfg);
        Assert.Contains("ListKey = I", cfg);
        // Only entries marked "impl": true are loaded, so their count in the shipped text must
        // equal the catalog size.
        Assert.Equal(Regex.Matches(Shipped, "\"impl\": true").Count, AugmentCatalog.All.Count);
        // Both stat recalculation and damage taken must carry a Harmony patch owned by this
        // plugin's GUID.
        Assert.Contains(HextechPlugin.PluginGuid, Harmony.GetPatchInfo(typeof(CharacterBody).GetMethod("RecalculateStats")).Owners);
        Assert.Contains(HextechPlugin.PluginGuid, Harmony.GetPatchInfo(typeof(HealthComponent).GetMethod("TakeDamage")).Owners);
    }

    [Fact]
    public void Job01_Load_WithoutCatalog_LogsError_NeverOffersPick()
    {
        // With a null catalog the plugin finds no augments.json: it logs the error, and the offer
        // title never shows, even past the opening at about 10 s.
        string output = Start("wait 12\nscreen\nquit\n", null, null);
        Assert.Contains("[Error:Hextech Augments] 找不到 augments.json", output);
        Assert.DoesNotContain("海克斯强化", output);
        // A cut-off catalog throws inside Awake: the engine logs it and the game goes on.
        output = Start("wait 12\nscreen\nstats\nquit\n", "{\"items\": [ {\"id\": ", null);
        Assert.Contains("[Error:Unity Log]", output);
        // The trailing space keeps a longer number such as 120 from matching; 12 is the base
        // damage, so play went on without augments.
        Assert.Contains("damage=12 ", output);
        Assert.DoesNotContain("海克斯强化", output);
    }

    [Fact]
    public void Job02_SwitchOff_NoPatchNoPick()
    {
        // Enabled = False must stop everything: a disabled message, no loaded message, no label in
        // the screen dump and base damage 12 in stats.
        string output = Start("wait 12\nscreen\nstats\nquit\n", Shipped, "[General]\nEnabled = False\n");
        Assert.Contains("已在配置中禁用", output);
        Assert.DoesNotContain("已加载", output);
        Assert.DoesNotContain("label", output);
        Assert.Contains("damage=12 ", output);
    }

    [Fact]
    public void Job03_OpeningPick_PausesThenOwnsAppliesAndResumes()
    {
        var w = Run(Item("Alpha", "Silver", "'damageMult':0.5"), F1, F2);
        Do("wait 9.8");
        // At 9.8 s the opening offer is not yet open; one second later it is, with time paused and
        // the cursor shown.
        Assert.False(ChoiceUI.Open);
        Do("wait 1");
        Assert.True(ChoiceUI.Open);
        Assert.True(Shows("海克斯强化 · 开局赠送"));
        Assert.Equal(0f, Time.timeScale);
        Assert.True(Cursor.visible);
        string output = Click("Alpha");
        Assert.Contains("获得海克斯强化：Alpha", output);
        Assert.Contains("Alpha", State.owned);
        // damageMult 0.5 on the base of 12 gives 12 × 1.5 = 18, applied at once on picking.
        Assert.Equal(18f, w.player.damage);
        Assert.False(ChoiceUI.Open);
        Assert.Equal(1f, Time.timeScale);
        // The opening gift is not a level pick, so the count toward six stays at 0.
        Assert.Equal(0, State.levelPicks);
    }

    [Fact]
    public void Job04_RerollOneCard_SwapsSameTier_ThreeTimesShared()
    {
        Run(Item("A", "Silver"), Item("B", "Silver"), Item("C", "Silver"), Item("D", "Silver"));
        Do("wait 11");
        for (int n = 1; n <= 4; n++)
        {
            var before = Cards();
            // The reroll arrows are the buttons 96 wide; the one with the smallest x belongs to
            // the first card.
            ClickAt(GUI.records.Where(r => r.kind == "button" && r.rect.width == 96f).OrderBy(r => r.rect.x).First());
            // The wait lets the rerolled card finish turning over before the cards are read.
            Do("wait 1");
            var after = Cards();
            // Only the first card is swapped; the other two must stay in place.
            Assert.Equal(before.Skip(1), after.Skip(1));
            // With four Silver items a spare always exists, so each of the three shared rerolls
            // changes the card, and the fourth click finds none left and changes nothing.
            // rerollsLeft goes 2, 1, 0, 0, as Max(0, 3 − n) gives.
            if (n <= 3) Assert.NotEqual(before[0], after[0]);
            else Assert.Equal(before[0], after[0]);
            Assert.Equal(System.Math.Max(0, 3 - n), State.rerollsLeft);
        }
    }

    [Fact]
    public void Job05_PutOffAndReopen_KeepsTheSameCards()
    {
        Run(Item("A", "Silver"), Item("B", "Silver"), Item("C", "Silver"));
        Do("wait 11");
        var cards = Cards();
        // X puts the pick off: the offer closes but stays pending, and the HUD shows one pick
        // waiting.
        Click("X");
        Assert.False(ChoiceUI.Open);
        Assert.True(State.hasPending);
        Assert.True(Shows("待选 1 个"));
        // The default reopen key H brings back the very same three cards, not a new roll.
        Do("key H", "wait 1");
        Assert.True(ChoiceUI.Open);
        Assert.Equal(cards, Cards());
        Click("X");
        // After the pick is put off again, the button labelled 海克斯 reopens it too.
        Click("海克斯");
        Assert.True(ChoiceUI.Open);
        Pick("B");
        Assert.False(State.hasPending);
    }

    [Fact]
    public void Job06_LevelPicks_OnePerThreeLevels_SixAtMost()
    {
        // Owned items are never offered, so with nine Silver items three are still left for the
        // sixth level pick, after the opening gift and five level picks.
        var items = Enumerable.Range(1, 9).Select(i => Item("S" + i, "Silver")).ToArray();
        Run(items);
        Do("wait 11");
        Click(Cards()[0]);
        // Level 3 earns the first level pick, shown as 1 of 6.
        Do("level 3", "wait 1");
        Assert.True(Shows("第 1 / 6 次"));
        Click(Cards()[0]);
        // Jumping to level 30 earns more picks than the cap allows; they come one offer at a time,
        // each a second after the last pick.
        Do("level 30");
        for (int k = 2; k <= 6; k++)
        {
            Do("wait 1");
            Assert.True(Shows("第 " + k + " / 6 次"));
            Click(Cards()[0]);
        }
        Do("wait 1");
        // After the sixth level pick no further offer opens, and the player owns seven: the
        // opening gift plus six.
        Assert.False(ChoiceUI.Open);
        Assert.Equal(6, State.levelPicks);
        Assert.Equal(7, State.owned.Count);
    }

    [Fact]
    public void Job07_OwnedReport_SortsShowsStacksHoverScrollsAndCloses()
    {
        // Own gives the player Stacker, and killing m1 with a 200 hit adds one stack, which the
        // list shows next to its name.
        Own("Stacker", Item("Stacker", "Silver", "'killsPerStack':1,'damageMultPerStack':0.1"), Item("Beta", "Silver"), Item("Gamma", "Silver"), Item("Zeta", "Gold"));
        Do("spawn 1", "hit m1 200");
        int height = Screen.height;
        // A 500-pixel screen makes the list taller than its window so that it can scroll;
        // Screen.height is static, so finally restores it for the tests that follow.
        Screen.height = 500;
        try
        {
            Do("key I");
            Assert.True(OwnedList.Open);
            Assert.True(Shows("海克斯大全 · 已获得 1 / 4"));
            var stacker = GUI.records.Single(r => r.text == "Stacker  · 层数 1");
            // Zeta, the only Gold item, is laid out left of the Silver Beta.
            Assert.True(GUI.records.Single(r => r.text == "Zeta").rect.x < GUI.records.Single(r => r.text == "Beta").rect.x);
            // Moving the mouse over the Stacker entry shows its description.
            ClickAt(stacker, "mouse");
            Assert.True(Shows("desc Stacker"));
            float y = GUI.records.Single(r => r.text == "Beta").rect.y;
            Do("scroll -1");
            // One notch of scroll moves each row up by 34 pixels.
            Assert.Equal(y - 34f, GUI.records.Single(r => r.text == "Beta").rect.y);
            Do("key I");
            Assert.False(OwnedList.Open);
            // The list closes when its key is pressed again, on Escape and by its 关闭 button.
            Do("key I", "key Escape");
            Assert.False(OwnedList.Open);
            Do("key I");
            Click("关闭");
            Assert.False(OwnedList.Open);
        }
        finally
        {
            Screen.height = height;
        }
    }

    [Fact]
    public void Job08_StatBonuses_AddToThePlayerAndMinions()
    {
        // Each bonus applies once to the base stat. Damage is 12 × 1.5 = 18, health 110 × 2 = 220
        // and move speed 7 × 1.5 = 10.5. critAdd 0.2 adds 20 points to crit (1 → 21), critMultAdd
        // 0.5 lifts 2 to 2.5, and shieldPerLevel gives 5 at level 1.
        var w = Own("Power", Item("Power", "Silver", "'damageMult':0.5,'healthMult':1,'regenMult':1,'moveSpeedMult':0.5,'attackSpeedMult':0.5,'critAdd':0.2,'armorAdd':10,'critMultAdd':0.5,'shieldPerLevel':5,'minionDamageMult':1"), F1, F2);
        Do("minion");
        var p = w.player;
        Assert.Equal(new[] { 18f, 220f, 2f, 10.5f, 1.5f, 21f, 10f, 2.5f, 5f },
            new[] { p.damage, p.maxHealth, p.regen, p.moveSpeed, p.attackSpeed, p.crit, p.armor, p.critMultiplier, p.maxShield });
        // Health rises with the new maximum, to 220, and minionDamageMult 1 doubles the minion's
        // damage to 20.
        Assert.Equal(220f, p.healthComponent.health);
        Assert.Equal(20f, w.minions[0].damage);
    }

    [Fact]
    public void Job09_KillRewards_HealBarrierAndGold()
    {
        var w = Own("Reaper", Item("Reaper", "Silver", "'healPctMaxOnKill':0.1,'shieldPctMaxOnKill':0.1,'moneyPctOnKill':0.5"), F1, F2);
        // Hurt to 60 of 110, the player gets 10% of max health (11) from the kill, reaching 71,
        // and a barrier of 11.
        Do("hurt 50", "spawn 1", "hit m1 100");
        Assert.Equal(1, State.kills);
        Assert.Equal(71f, w.player.healthComponent.health, 3);
        Assert.Equal(11f, w.player.healthComponent.barrier, 3);
        Assert.Equal(10u, w.master.money);
    }

    [Fact]
    public void Job10_HitEffects_BurnSlowAndPrimaryBonus()
    {
        var w = Own("Burner", Item("Burner", "Silver", "'burnStacksOnHit':1,'slowPctOnHit':0.5,'slowSeconds':2,'primaryExtraPct':0.5,'arrowOnHit':1"), F1, F2);
        // m1 starts at 100 health. The 10 hit gets the 50% primary bonus (15) and the arrow adds
        // 12, which leaves 73; the one burn stack comes from the hit itself.
        Do("spawn 1", "hit m1 10");
        var m1 = w.enemies[0];
        // The arrow's own hit (12) gets neither the primary bonus nor a second burn.
        Assert.Equal(73f, m1.healthComponent.health);
        Assert.Equal(1, m1.GetComponent<DotController>().GetStacks(DotController.DotIndex.Burn));
        // The 50% slow halves the move speed of 7 for two seconds, and after 2.1 s it is back.
        Assert.Equal(3.5f, m1.moveSpeed);
        Do("wait 2.1");
        Assert.Equal(7f, m1.moveSpeed);
    }

    [Fact]
    public void Job11_DamageTaken_ImmuneWhileChoosing_ThenHealsMissing()
    {
        var w = Run(Item("Mender", "Silver", "'healPctMissingOnDamaged':0.5"), F1, F2);
        // At 10 s the opening offer is open, so the 30 damage is blocked and health stays 110.
        Do("wait 10", "hurt 30");
        Assert.Equal(110f, w.player.healthComponent.health);
        Pick("Mender");
        // Once the augment is picked, 40 damage leaves 70 and half of the 40 missing is healed:
        // 90.
        Do("hurt 40");
        Assert.Equal(90f, w.player.healthComponent.health);
        // A hit blocked while choosing heals nothing either.
        Do("wait 1.1", "level 3", "wait 1");
        // wait 1.1 runs past the once-a-second limit on this heal, so an unchanged health shows
        // the block and not the limit; level 3 opens a level offer.
        float health = w.player.healthComponent.health;
        Do("hurt 30");
        Assert.Equal(health, w.player.healthComponent.health);
    }

    [Fact]
    public void Job12_TimedEffects_RescueSlimeAndCasts()
    {
        var w = Own("Guard", Item("Guard", "Silver", "'rescueHealPct':0.5,'rescueCooldown':30,'slimeDamagePct':1,'slimeSeconds':4,'slimeRadius':8"), F1, F2);
        Do("spawn 1", "wait 4.1");
        Assert.Equal(95.5f, w.enemies[0].healthComponent.health, 3);
        // With rescueHealPct 0.5, hurt 80 leaves 30, and the rescue heals half of 110 (55),
        // bringing the player to 85.
        string output = Do("hurt 80", "wait 0.1");
        Assert.Contains("拯救触发", output);
        Assert.Equal(85f, w.player.healthComponent.health, 3);
        Do("cast 3", "wait 0.1");
        Assert.Equal(3, State.castSlot);
    }

    [Fact]
    public void Job13_PickEffects_RerollsItemsAndAugments()
    {
        Own("Gifts", Item("Gifts", "Silver", "'rerollBonus':2,'grantItemsTier':'Tier1','grantItemsCount':2,'grantAugmentTier':'Gold','grantAugmentCount':1"), F1, F2, Item("Bonus", "Gold"));
        // Three base rerolls plus rerollBonus 2 make 5. Two Tier1 item droplets are spawned, and
        // one Gold augment, the only one there is, is granted.
        Assert.Equal(5, State.rerollsLeft);
        Assert.Equal(2, PickupDropletController.droplets.Count);
        Assert.Contains("Bonus", State.owned);
    }

    [Fact]
    public void Job14_StageClears_PayOutTheSacrifice()
    {
        var w = Own("Sac", Item("Sac", "Silver", "'maxHealthCostPct':0.5,'sacrificeTier':'Gold','sacrificeStages':2"), F1, F2, Item("Prize", "Gold"));
        // maxHealthCostPct 0.5 halves 110 to 55 while the sacrifice runs.
        Assert.Equal(55f, w.player.maxHealth);
        Do("stage", "wait 0.1");
        // The counter counts cleared stages. After the second of two it reads −1, the paid-out
        // mark: max health and health are both back at 110 despite the 20 damage, and the Gold
        // prize is owned.
        Assert.Equal(1, State.Counter("Sac"));
        Do("hurt 20", "stage", "wait 0.1");
        Assert.Equal(-1, State.Counter("Sac"));
        Assert.Equal(110f, w.player.maxHealth);
        Assert.Equal(110f, w.player.healthComponent.health);
        Assert.Contains("Prize", State.owned);
    }

    [Fact]
    public void Job15_BonusPicks_NamedTierFilledFromOthers()
    {
        // One stage gives an extra Gold pick, but only two Gold items exist, so the third card
        // comes from another tier.
        Own("Pact", Item("Pact", "Silver", "'maxHealthCostPct':0.2,'sacrificeTier':'Gold','sacrificeStages':1,'extraPickCount':1,'extraPickTier':'Gold'"), F1, F2, Item("G1", "Gold"), Item("G2", "Gold"));
        Do("stage", "wait 1");
        Assert.True(ChoiceUI.Open);
        var cards = Cards();
        Assert.Equal(3, cards.Length);
        Assert.Contains("G1", cards);
        Assert.Contains("G2", cards);
        // A bonus pick is not a level pick: the count shows 0 of 6, even after the pick is put off
        // and reopened.
        Assert.True(Shows("第 0 / 6 次"));
        Click("X");
        Do("key H", "wait 1");
        Assert.True(Shows("第 0 / 6 次"));
        Click("G1");
        Assert.Contains("G1", State.owned);
        Assert.Equal(0, State.bonusPicksLeft);
        Assert.Equal(0, State.levelPicks);
    }

    [Fact]
    public void Job16_DragonEgg_ThreeSoulsGrantTheAncientOnce()
    {
        // The hidden Prismatic AncientDragonSoul is never offered; owning the three souls grants
        // it once.
        Own("InfernalSoul", Item("InfernalSoul", "Silver"), Item("OceanSoul", "Silver"), Item("MountainSoul", "Silver"), Item("AncientDragonSoul", "Prismatic", "", ",'hidden':true"));
        Do("level 3");
        Pick("OceanSoul");
        Assert.DoesNotContain("AncientDragonSoul", State.owned);
        Do("level 6");
        string output = Pick("MountainSoul");
        Assert.Contains("三龙共鸣", output);
        Assert.Contains("AncientDragonSoul", State.owned);
        // The message appears only once, and the next frame's output no longer holds it.
        Assert.DoesNotContain("三龙共鸣", Do("wait 0.1"));
    }

    [Fact]
    public void Job17_RunEndAndUnload_DropStateCloseScreensUnhook()
    {
        var w = Run(F1, F2, Item("Filler3", "Silver"));
        var master = w.master;
        Do("wait 11");
        Assert.True(ChoiceUI.Open);
        // Ending the run closes the offer and drops the player's state.
        Do("end");
        Assert.False(ChoiceUI.Open);
        Assert.Null(HexStates.Get(master));
        Do("run", "wait 11");
        Assert.True(ChoiceUI.Open);
        // A pick put off is dropped with the run too.
        Click("X");
        // After ending and starting again, the new run has no pending pick until its own opening
        // offer after 10 s.
        Do("end", "run", "wait 5");
        Assert.False(Shows("待选 1 个"));
        Do("wait 6");
        Assert.True(ChoiceUI.Open);
        // quit unloads the plugin: the offer is gone, time runs again and kills are no longer
        // counted.
        Do("quit", "spawn 1", "hit m1 200");
        Assert.False(ChoiceUI.Open);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(0, HexStates.Get(w.master).kills);
        Reload();
    }
}
