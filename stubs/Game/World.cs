// Stand-in for the mod loader and the game around the plug-in: it loads the plug-in as the loader
// does, runs frames, and keeps the run, the player, the enemies and the minions that the commands
// drive. Program.cs and the tests both use it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HextechAugments;
using RoR2;
using UnityEngine;

namespace Game
{
    public class World
    {
        public const float FrameTime = 1f / 30f;
        const string Usage = "commands: wait S | screen | click X Y | mouse X Y | scroll D | key NAME | spawn N [boss] | hit NAME DAMAGE [primary|secondary|utility|special|equipment|none] | hurt DAMAGE | cast SLOT | level N | stage | minion | stats | seed N | end | run | quit";

        public readonly GameObject plugin;
        public Run run;
        public CharacterMaster master;
        public CharacterBody player;
        public readonly List<CharacterBody> enemies = new List<CharacterBody>();
        public readonly List<CharacterBody> minions = new List<CharacterBody>();
        public bool quit;
        Vector2 mouse;

        public World()
        {
            plugin = new GameObject("HextechAugments");
            plugin.AddComponent<HextechPlugin>();
            StartRun();
        }

        public GenericSkill[] Skills
        {
            get
            {
                var s = player.skillLocator;
                return new[] { s.primary, s.secondary, s.utility, s.special };
            }
        }

        void StartRun()
        {
            run = Run.instance = new Run();
            master = NewMaster("PlayerMaster");
            master.gameObject.AddComponent<PlayerCharacterMasterController>();
            player = NewBody("Player", TeamIndex.Player, new Vector3(0f, 0f, 0f), master, 110f, 12f);
            player.isPlayerControlled = true;
            var skills = player.gameObject.AddComponent<SkillLocator>();
            skills.primary = new GenericSkill(1f);
            skills.secondary = new GenericSkill(4f);
            skills.utility = new GenericSkill(6f);
            skills.special = new GenericSkill(8f);
        }

        void EndRun()
        {
            Run.instance = run = null;
            foreach (var b in enemies.Concat(minions).Append(player))
            {
                if (b.master != null) UnityEngine.Object.Destroy(b.master.gameObject);
                UnityEngine.Object.Destroy(b.gameObject);
            }
            enemies.Clear();
            minions.Clear();
            PickupDropletController.droplets.Clear();
            player = null;
            master = null;
            Frame();
        }

        static CharacterMaster NewMaster(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<Inventory>();
            return go.AddComponent<CharacterMaster>();
        }

        static CharacterBody NewBody(string name, TeamIndex team, Vector3 position, CharacterMaster master, float health, float damage)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<TeamComponent>().teamIndex = team;
            go.AddComponent<HealthComponent>();
            var body = go.AddComponent<CharacterBody>();
            body.master = master;
            body.baseMaxHealth = health;
            body.baseDamage = damage;
            if (master != null) master.body = body;
            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            return body;
        }

        /// <summary>One frame: time moves on, skills recharge, then Update and a repaint OnGUI.</summary>
        public void Frame()
        {
            Time.unscaledTime += FrameTime;
            float dt = FrameTime * Time.timeScale;
            Time.time += dt;
            if (run != null) run.fixedTime += dt;
            if (player != null) foreach (var s in Skills) s.RunRecharge(dt);
            // One fixed update runs per rendered frame here, while Unity runs FixedUpdate on its
            // own fixed timestep.
            foreach (var b in CharacterBody.readOnlyInstancesList) b.healthComponent.FixedUpdate();
            plugin.SendMessage("Update");
            Input.keysDown.Clear();
            Gui(EventType.Repaint);
        }

        void Gui(EventType type)
        {
            Event.current = new Event { type = type, mousePosition = mouse };
            GUI.records.Clear();
            // Only the given event reaches OnGUI, with no Layout pass first as Unity sends.
            plugin.SendMessage("OnGUI");
        }

        void MoveMouse(float x, float y)
        {
            mouse = new Vector2(x, y);
            Input.mousePosition = new Vector3(x, Screen.height - y, 0f);
        }

        CharacterBody Find(string name)
        {
            return enemies.Concat(minions).FirstOrDefault(b => b.gameObject.name == name);
        }

        static bool Num(string s, out float v) { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v); }

        /// <summary>Runs one command line; a wrong one prints the usage and changes nothing.</summary>
        public void Command(string line)
        {
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            if (!Execute(a)) Console.WriteLine(Usage);
        }

        bool Execute(string[] a)
        {
            float x = 0f, y = 0f;
            bool inRun = player != null;
            bool one = a.Length == 2 && Num(a[1], out x);
            bool two = a.Length == 3 && Num(a[1], out x) && Num(a[2], out y);
            switch (a[0])
            {
                case "wait" when one && x >= 0f:
                    for (int i = Mathf.RoundToInt(x / FrameTime); i > 0; i--) Frame();
                    return true;
                case "screen" when a.Length == 1:
                    foreach (var r in GUI.records) if (r.kind != "texture") Console.WriteLine(r);
                    return true;
                case "click" when two:
                    MoveMouse(x, y);
                    Gui(EventType.MouseDown);
                    Frame();
                    return true;
                case "mouse" when two:
                    MoveMouse(x, y);
                    Frame();
                    return true;
                case "scroll" when one:
                    Input.mouseScrollDelta = new Vector2(0f, x);
                    Gui(EventType.ScrollWheel);
                    Input.mouseScrollDelta = new Vector2(0f, 0f);
                    Frame();
                    return true;
                case "key" when a.Length == 2 && Enum.TryParse(a[1], true, out KeyCode key):
                    Input.keysDown.Add(key);
                    Frame();
                    return true;
                case "spawn" when inRun && a.Length >= 2 && a.Length <= 3 && int.TryParse(a[1], out int n) && n > 0 && (a.Length == 2 || a[2] == "boss"):
                    for (int i = 0; i < n; i++) Spawn(a.Length == 3);
                    return true;
                case "hit" when inRun && a.Length >= 3 && a.Length <= 4 && Find(a[1]) != null && Num(a[2], out x) && Source(a.Length == 4 ? a[3] : "primary") != null:
                    Hit(Find(a[1]), x, Source(a.Length == 4 ? a[3] : "primary").Value);
                    return true;
                case "hurt" when inRun && one:
                    var enemy = enemies.FirstOrDefault(e => e.healthComponent.alive);
                    player.healthComponent.TakeDamage(new DamageInfo { attacker = enemy != null ? enemy.gameObject : null, damage = x, position = player.corePosition });
                    Console.WriteLine("Player " + Health(player));
                    return true;
                case "cast" when inRun && a.Length == 2 && int.TryParse(a[1], out int slot) && slot >= 0 && slot < 4:
                    var skill = Skills[slot];
                    if (skill.stock <= 0) { Console.WriteLine("skill " + slot + " is recharging"); return true; }
                    skill.stock--;
                    skill.rechargeStopwatch = 0f;
                    return true;
                case "level" when inRun && one && x >= 1f:
                    player.level = Mathf.FloorToInt(x);
                    player.RecalculateStats();
                    return true;
                case "stage" when inRun && a.Length == 1:
                    run.stageClearCount++;
                    return true;
                case "minion" when inRun && a.Length == 1:
                    var mm = NewMaster("MinionMaster");
                    mm.gameObject.AddComponent<MinionOwnership>().ownerMaster = master;
                    minions.Add(NewBody("minion" + (minions.Count + 1), TeamIndex.Player, new Vector3(2f, 0f, 0f), mm, 100f, 10f));
                    return true;
                case "stats" when inRun && a.Length == 1:
                    Stats();
                    return true;
                case "seed" when a.Length == 2 && int.TryParse(a[1], out int seed):
                    UnityEngine.Random.InitState(seed);
                    return true;
                case "end" when inRun && a.Length == 1:
                    EndRun();
                    return true;
                case "run" when a.Length == 1:
                    if (inRun) EndRun();
                    StartRun();
                    return true;
                case "quit" when a.Length == 1:
                    UnityEngine.Object.Destroy(plugin);
                    quit = true;
                    return true;
            }
            return false;
        }

        static DamageSource? Source(string name)
        {
            switch (name)
            {
                case "primary": return DamageSource.Primary;
                case "secondary": return DamageSource.Secondary;
                case "utility": return DamageSource.Utility;
                case "special": return DamageSource.Special;
                case "equipment": return DamageSource.Equipment;
                case "none": return DamageSource.NoneSpecified;
                default: return null;
            }
        }

        void Spawn(bool boss)
        {
            int i = enemies.Count + 1;
            var e = NewBody("m" + i, TeamIndex.Monster, new Vector3(0f, 0f, 5f * i), null, boss ? 1000f : 100f, 10f);
            e.isBoss = boss;
            e.gameObject.AddComponent<DeathRewards>().goldReward = boss ? 200u : 20u;
            enemies.Add(e);
            Console.WriteLine(e.gameObject.name + (boss ? " (boss) " : " ") + Health(e));
        }

        void Hit(CharacterBody target, float damage, DamageSource source)
        {
            target.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = player.gameObject,
                inflictor = player.gameObject,
                damage = damage,
                position = target.corePosition,
                damageType = new DamageTypeCombo { damageType = DamageType.Generic, damageSource = source }
            });
            Console.WriteLine(target.gameObject.name + " " + Health(target));
        }

        static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }

        static string Health(CharacterBody b)
        {
            return F(b.healthComponent.health) + "/" + F(b.maxHealth) + (b.healthComponent.alive ? "" : " dead");
        }

        void Stats()
        {
            var b = player;
            var hc = b.healthComponent;
            Console.WriteLine("level=" + F(b.level) + " health=" + F(hc.health) + "/" + F(b.maxHealth) + " shield=" + F(hc.shield) + "/" + F(b.maxShield)
                + " barrier=" + F(hc.barrier) + " damage=" + F(b.damage) + " attackSpeed=" + F(b.attackSpeed) + " moveSpeed=" + F(b.moveSpeed)
                + " crit=" + F(b.crit) + " critMultiplier=" + F(b.critMultiplier) + " armor=" + F(b.armor) + " regen=" + F(b.regen) + " money=" + master.money);
            var state = HexStates.Get(master);
            var owned = state == null ? new string[0] : state.owned.Select(id => state.counters.ContainsKey(id) ? id + "(" + state.Counter(id) + ")" : id).ToArray();
            Console.WriteLine("augments: " + string.Join(", ", owned) + (state == null ? "" : " | kills=" + state.kills));
            Console.WriteLine("items: " + string.Join(", ", master.inventory.counts.Select(kv => Language.GetString(ItemCatalog.GetItemDef(kv.Key).nameToken) + " x" + kv.Value)));
            Console.WriteLine("droplets: " + string.Join(", ", PickupDropletController.droplets.Select(d => Language.GetString(ItemCatalog.GetItemDef((ItemIndex)d.pickup.value).nameToken))));
            var skills = Skills;
            for (int i = 0; i < skills.Length; i++)
                Console.WriteLine("skill " + i + ": stock=" + skills[i].stock + " stopwatch=" + F(skills[i].rechargeStopwatch));
            foreach (var e in enemies.Concat(minions))
            {
                var dc = e.GetComponent<DotController>();
                Console.WriteLine(e.gameObject.name + " " + Health(e) + " moveSpeed=" + F(e.moveSpeed) + " damage=" + F(e.damage)
                    + (dc == null ? "" : " burn=" + dc.GetStacks(DotController.DotIndex.Burn) + " bleed=" + dc.GetStacks(DotController.DotIndex.Bleed)));
            }
        }
    }
}
