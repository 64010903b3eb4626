using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using RoR2;

namespace HextechAugments
{
    // Hextech Augments adds 海克斯科技 titles on top of RoR2: at the start of a
    // run and every few levels the player is shown three augments to choose from.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class HextechPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.garratec.hextechaugments";
        public const string PluginName = "Hextech Augments";
        public const string PluginVersion = "0.6.3";

        internal static HextechPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Read once in Awake. When false, no patches are applied and Update and OnGUI do nothing.
        /// </summary>
        internal static bool Enabled = true;
        internal static KeyCode ReopenKey = KeyCode.H;
        internal static KeyCode ListKey = KeyCode.I;

        /// <summary>
        /// Compared against Run.instance.fixedTime, in seconds.
        /// </summary>
        private const float OpeningGrantAt = 10f; // run time before the opening pick

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "总开关。关掉后模组仍在加载，但不再弹三选一、不再改属性。").Value;
            ReopenKey = Config.Bind("General", "ReopenKey", KeyCode.H,
                "有待选海克斯时，用这个按键重新打开选择界面。默认 H；若与你其它按键冲突，改成 F / G / L 等。").Value;
            ListKey = Config.Bind("General", "ListKey", KeyCode.I,
                "打开/关闭「已获得海克斯」一览的按键。默认 I；与其它按键冲突时可改成 J / K / O 等。").Value;

            // Returns before patching, so a config change only takes effect on the next load.
            if (!Enabled)
            {
                Logger.LogInfo("Hextech Augments 已在配置中禁用");
                return;
            }
            AugmentCatalog.Load();
            new Harmony(PluginGuid).PatchAll(typeof(HextechPlugin).Assembly);
            RoR2.GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            Logger.LogInfo("Hextech Augments 已加载，重开按键 = " + ReopenKey);
        }

        private void OnDestroy()
        {
            // The handler is static, so without this it would keep firing after the plugin is
            // gone.
            RoR2.GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
            ChoiceUI.Abort();
            OwnedList.Close();
        }

        // Count kills of non-player victims in the attacker's HexState.
        private static void OnCharacterDeath(DamageReport report)
        {
            if (report == null || report.attackerMaster == null) return;
            // Only player-controlled victims are excluded. A death with no victim body still
            // counts.
            if (report.victimBody != null && report.victimBody.isPlayerControlled) return;
            // Uses Get, not GetOrCreate. A null result means the kill is not counted.
            var s = HexStates.Get(report.attackerMaster);
            if (s == null) return;
            s.kills++;
            HexRuntime.OnKill(s, report.attackerBody);
            HexRuntime.OnKillMoney(s, report.victimBody);
        }

        private void Update()
        {
            if (!Enabled) return;

            // Outside a run, all UI and per-player state is dropped so the next run starts fresh.
            if (Run.instance == null)
            {
                ChoiceUI.Abort();
                OwnedList.Close();
                ChoiceUI.PendingState = null;
                HexStates.Clear();
                return;
            }

            // Owned-titles report: toggle with ListKey (or Esc to close).
            // Esc must(!) flow only when open — otherwise it would steal the
            // pause menu.
            if (Input.GetKeyDown(ListKey) || (OwnedList.Open && Input.GetKeyDown(KeyCode.Escape)))
                OwnedList.Toggle();

            HexOnHit.Tick();

            // per local authoritative player master
            var pcs = PlayerCharacterMasterController.instances;
            for (int i = 0; i < pcs.Count; i++)
            {
                var pc = pcs[i];
                if (pc == null || !pc.hasEffectiveAuthority || pc.master == null) continue;
                var body = pc.master.GetBody();
                if (body == null) continue;

                var state = HexStates.GetOrCreate(pc.master);
                HexRuntime.CheckStage(state);
                HexRuntime.Tick(state, body);
                HexRuntime.CheckDragonEgg(state);

                // Until the opening pick is granted, no bonus or level picks are offered.
                if (!state.openingGranted)
                {
                    // The opening pick comes once the run has passed OpeningGrantAt
                    // seconds and nothing else is pending or on screen.
                    if (Run.instance.fixedTime >= OpeningGrantAt &&
                        !state.hasPending && !ChoiceUI.Open)
                    {
                        // Stores BeginPick's result, so a pick that fails to start is retried on a
                        // later frame.
                        state.openingGranted = ChoiceUI.BeginPick(state, true);
                    }
                    ChoiceUI.PendingState = state.hasPending ? state : null;
                    continue;
                }
                // Bonus picks queue up and are served in turn.
                if (!state.hasPending && !ChoiceUI.Open && state.bonusPicksLeft > 0)
                    ChoiceUI.BeginBonusPick(state);
                // One level pick per three levels, at most six; served as soon
                // as the screen is free.
                int wanted = Mathf.Min(6, Mathf.FloorToInt(body.level / 3f));
                // Example: level 14 wants floor(4.67) = 4 picks, and level 18 or higher wants 6.
                // At most one pick starts per frame.
                if (!state.hasPending && !ChoiceUI.Open && wanted > state.levelPicks)
                    ChoiceUI.BeginPick(state, false);
                // Reopening works only while a pick is pending and its screen is closed.
                if (state.hasPending && !ChoiceUI.Open && Input.GetKeyDown(ReopenKey))
                    ChoiceUI.Reopen(state);
                // With several local players, the last one in the loop decides PendingState.
                ChoiceUI.PendingState = state.hasPending ? state : null;
            }
        }

        private void OnGUI()
        {
            if (!Enabled) return;
            ChoiceUI.Draw();
            // The report is not drawn while the choosing screen is open.
            if (!ChoiceUI.Open) OwnedList.Draw();
        }
    }
}
