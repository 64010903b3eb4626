/*
 * Runs a pick-one-of-three augment panel for a player's HexState. BeginPick or BeginBonusPick
 * rolls candidates through the nested Roller, marks the choice as pending on the state, and opens
 * the panel. Opening frees the cursor and, in single player, sets the time scale to zero. Draw is
 * called on each GUI pass: while the panel is open it draws the cards with a staggered flip reveal
 * and a reroll button under each card, and while it is closed with a choice still pending it draws
 * a small indicator that calls Reopen. Clicking a face-up card runs Choose, which records the
 * augment, advances the level count or spends a bonus pick, closes the panel and hands the choice
 * to HexRuntime. All panel state is static, so only one panel exists at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace HextechAugments
{
    // 无边框三选一面板，OnGUI 绘制，单人时暂停游戏。素材从插件目录下的 ui/、icons/ 读取。
    public static class ChoiceUI
    {
        /// <summary>
        /// True from OpenPanel until CloseKeepPending, Abort or Choose runs. BeginPick,
        /// BeginBonusPick and Reopen all refuse to start while it is set.
        /// </summary>
        public static bool Open { get; private set; }
        /// <summary>
        /// Fallback state for the pending indicator when Owner is null or has nothing pending. This
        /// class only ever clears it, in Abort and Choose.
        /// </summary>
        public static HexState PendingState;
        /// <summary>
        /// Set by BeginPick, BeginBonusPick and Reopen. Choose and Abort reset it to null, but
        /// CloseKeepPending keeps it so the indicator and Reopen still find the player.
        /// </summary>
        public static HexState Owner { get; private set; }   // 本次选择的所有者（按按键触发时用）
        /// <summary>
        /// Current candidates, emptied by Choose and Abort. An empty array is how Reopen knows it
        /// must roll a fresh batch.
        /// </summary>
        private static AugmentDef[] cards = new AugmentDef[0];
        /// <summary>
        /// The 1-based pick number shown as "n / 6". Choose writes it into levelPicks on a level
        /// pick.
        /// </summary>
        private static int pickIndex;

        // 翻牌动画：先背面 -> 半程后换牌面 -> 翻回来正面停住
        private const float FlipDur = 0.34f;
        /// <summary>
        /// Delay between neighbouring cards' flips. With three cards the last one starts 0.32 s
        /// after the first and is face up at 0.66 s.
        /// </summary>
        private const float FlipGap = 0.16f;
        private static float[] flipAt = new float[0];          // 各卡翻牌开始的时间
        private static AugmentDef[] swapTo = new AugmentDef[0]; // 刷新时要换成的新候选
        /// <summary>
        /// False while a reroll's replacement in swapTo is waiting to be placed at the flip's
        /// midpoint. SetupFlip starts every slot at true, so the first reveal swaps nothing.
        /// </summary>
        private static bool[] swapped = new bool[0];
        private static bool isOpening;   // 本次面板是否为开局赠送
        /// <summary>
        /// Set only when OpenPanel itself zeroed the time scale, so closing restores 1 only for a
        /// pause this panel made.
        /// </summary>
        private static bool pausedByUs;

        // 打开面板时暂存鼠标状态，以便关闭时恢复
        private static bool cursorSaved;
        private static bool prevCursorVisible;
        private static CursorLockMode prevCursorLock;

        /// <summary>
        /// Built once by EnsureStyles on the first draw. Stays null if none of the listed OS fonts
        /// can be created, and the styles then keep the skin font.
        /// </summary>
        private static Font cjkFont;
        private static GUIStyle titleStyle, subStyle, nameStyle, descStyle, tierStyle, hintStyle, rerollStyle, xStyle, indStyle, chipStyle;
        private static bool stylesReady;
        /// <summary>
        /// Keyed by id or name. A missing or unreadable file is cached as null, so it is not looked
        /// up again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> iconCache = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Texture2D> uiCache = new Dictionary<string, Texture2D>();

        // ---------- 可调参数 & 视觉配色 ----------
        private const float CardW = 320f, CardH = 448f, CardGap = 22f;

        // 开始新的一轮三选一（等级强化）。传入玩家状态；opening=true 表示开局赠送
        public static bool BeginPick(HexState state, bool opening)
        {
            // Open is shared by every player, so while any panel shows, this returns false and
            // changes nothing.
            if (state == null || Open) return false;
            // Rolls for the next level slot. An empty roll leaves the state untouched and returns
            // false.
            var cs = Roller.Roll(state, state.levelPicks + 1);
            if (cs.Count == 0) return false;
            state.hasPending = true;
            state.pendingIsOpening = opening;
            state.pendingIsBonus = false;
            cards = cs.ToArray();
            // Example: with levelPicks at 2 the panel shows 3 / 6, and Choose then sets levelPicks
            // to 3 unless this is the opening gift.
            pickIndex = state.levelPicks + 1;
            isOpening = opening;
            Owner = state;
            SetupFlip(cards.Length, true);
            OpenPanel();
            return true;
        }

        // 额外选择：从 3 个图案中再选 1 个。消耗一次额外选择。
        public static bool BeginBonusPick(HexState state)
        {
            // Needs at least one bonus pick left. The count is spent only in Choose, not here.
            if (state == null || Open || state.bonusPicksLeft <= 0) return false;
            var cs = Roller.RollTier(state, state.bonusPickTier, 3);
            // With nothing left to offer, all remaining bonus picks and their tier are dropped, so
            // later calls stop retrying.
            if (cs.Count == 0) { state.bonusPicksLeft = 0; state.bonusPickTier = null; return false; }
            state.hasPending = true;
            state.pendingIsOpening = false;
            state.pendingIsBonus = true;
            cards = cs.ToArray();
            pickIndex = state.levelPicks;   // 不推进 6 次名额
            isOpening = false;
            Owner = state;
            SetupFlip(cards.Length, true);
            OpenPanel();
            return true;
        }

        // 为本次面板的每张卡计算翻牌时间；stagger=true 时依次错开
        private static void SetupFlip(int count, bool stagger)
        {
            // New arrays are made each time, sized to the batch, so the length checks in the draw
            // and reroll code track the current candidates.
            flipAt = new float[count];
            swapTo = new AugmentDef[count];
            swapped = new bool[count];
            float now = UnityEngine.Time.unscaledTime;
            for (int i = 0; i < count; i++)
            {
                // unscaledTime keeps the animation running while the panel holds the time scale at
                // zero. Example: staggered card 2 starts at now + 0.32.
                flipAt[i] = stagger ? now + i * FlipGap : now;
                swapped[i] = true;
            }
        }

        // 临时关闭：保留 PendingState，选择仍然有效
        public static void CloseKeepPending()
        {
            // Cards, Owner and the state's pending flags are all kept, so Reopen can show the same
            // batch again.
            Open = false;
            RestoreCursor();
            if (pausedByUs) { Time.timeScale = 1f; pausedByUs = false; }
        }

        // 重新打开同一轮未选的三选一
        public static bool Reopen(HexState state)
        {
            // Only a state whose pending flag is still set can be reopened.
            if (state == null || !state.hasPending || Open) return false;
            // After Abort the cards are gone, so a fresh batch of the same kind is rolled. A level
            // batch can also use up upgradeNext in Roll.
            if (cards.Length == 0) return state.pendingIsBonus ? BeginBonusPick(state) : BeginPick(state, state.pendingIsOpening);
            Owner = state;
            isOpening = state.pendingIsOpening;
            // 按当前名额重算 pickIndex；重新打开时不递增名额，额外选择不占名额
            pickIndex = state.pendingIsBonus ? state.levelPicks : state.levelPicks + 1;
            // The flip replays from the card backs every time the panel is reopened.
            SetupFlip(cards.Length, true);
            OpenPanel();
            return true;
        }

        // 强制关闭并清除本轮（新关卡重置），恢复暂停状态
        public static void Abort()
        {
            // Unlike CloseKeepPending, this drops the cards. The state's hasPending is left as it
            // is, so a later Reopen rolls a new batch of the same kind.
            Open = false;
            Owner = null;
            PendingState = null;
            cards = new AugmentDef[0];
            RestoreCursor();
            if (pausedByUs) { Time.timeScale = 1f; pausedByUs = false; }
        }

        // 总是放开鼠标；单人才暂停，联机（多玩家）不暂停，避免把游戏弄崩。
        private static void OpenPanel()
        {
            // The report gives back its pause and cursor first, so this panel takes them over.
            OwnedList.Close();
            Open = true;
            // The cursor is saved only once until RestoreCursor runs, so reopening does not record
            // the already-freed cursor as the one to restore.
            if (!cursorSaved)
            {
                prevCursorVisible = Cursor.visible;
                prevCursorLock = Cursor.lockState;
                cursorSaved = true;
            }
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // More than one player master counts as multiplayer. In that case the game keeps
            // running and only the cursor is freed.
            bool multiplayer = RoR2.PlayerCharacterMasterController.instances.Count > 1;
            // A time scale that is already zero is left alone and not flagged as ours, so closing
            // will not unpause it.
            if (!multiplayer && Time.timeScale > 0f) { Time.timeScale = 0f; pausedByUs = true; }
        }

        private static void RestoreCursor()
        {
            // Does nothing unless OpenPanel saved a cursor, so a second close restores nothing.
            if (!cursorSaved) return;
            Cursor.visible = prevCursorVisible;
            Cursor.lockState = prevCursorLock;
            cursorSaved = false;
        }

        private static void Choose(AugmentDef def)
        {
            // Order matters here. The pending data is cleared and the panel closed before
            // HexRuntime.OnPick runs, so during that call Open is false and IsImmune returns
            // false.
            var st = Owner;
            if (st == null || def == null) return;
            bool bonus = st.pendingIsBonus;
            st.owned.Add(def.id);
            st.ownedStamp++;
            // A bonus pick spends one bonus pick and clears the tier when none remain. A level
            // pick stores its slot number. The opening gift changes neither count.
            if (bonus) { st.bonusPicksLeft--; if (st.bonusPicksLeft <= 0) st.bonusPickTier = null; }
            else if (!isOpening) { st.levelPicks = pickIndex; }
            st.hasPending = false; st.pendingIsOpening = false; st.pendingIsBonus = false;
            // Emptying cards also ends the card loop in DrawPanel during the same pass as the
            // click.
            cards = new AugmentDef[0];
            CloseKeepPending();
            Owner = null; PendingState = null;
            var body = st.master != null ? st.master.GetBody() : null;
            HexRuntime.OnPick(st, def, body);
            if (body != null) body.RecalculateStats();
            HextechPlugin.Log.LogInfo("选择海克斯：" + def.name);
            RoR2.Chat.SendBroadcastChat(new RoR2.Chat.SimpleChatMessage { baseToken = "<color=#ffd479>获得海克斯强化：" + def.name + "</color>" });
        }

        // 重刷：整批 3 张一起换（消耗一次机会）
        private static void RerollAll()
        {
            var st = Owner;
            // Refused with no rerolls left or no cards. The whole batch is redrawn from the tier
            // of the first card, or Silver if that card is null.
            if (st == null || st.rerollsLeft <= 0 || cards.Length == 0) return;
            string tier = cards[0] != null ? cards[0].tier : "Silver";
            // RollTier fills from other tiers when this tier runs short, so the new batch may mix
            // tiers.
            var nd = Roller.RollTier(st, tier, cards.Length);
            if (nd.Count == 0) return;
            for (int i = 0; i < cards.Length; i++)
            {
                // If fewer candidates come back than there are slots, the later slots reuse the
                // last one.
                var nc = nd[Mathf.Min(i, nd.Count - 1)];
                // When the flip arrays match the batch, each slot flips again in stagger and
                // DrawCard places the new card at the midpoint. Otherwise the card is replaced at
                // once.
                if (swapTo.Length == cards.Length) { swapTo[i] = nc; swapped[i] = false; flipAt[i] = UnityEngine.Time.unscaledTime + i * FlipGap; }
                else cards[i] = nc;
            }
            // Spent only after a non-empty roll, so a failed roll costs nothing.
            st.rerollsLeft--;
            HextechPlugin.Log.LogInfo("整批刷新，剩余 " + st.rerollsLeft + " 次");
        }

        // 刷新第 index 张（会排除当前 3 张已有的，换同档的一张新图案；消耗一次）
        private static void RerollAt(int index)
        {
            var st = Owner;
            // Rejects an out-of-range index, which also covers a batch just emptied by Choose in
            // the same pass.
            if (st == null || st.rerollsLeft <= 0) return;
            if (index < 0 || index >= cards.Length) return;
            var exclude = new List<string>();
            // The other cards, and any new one still turning over in their slots, are excluded
            // here. RollOne excludes the card being replaced itself, so the new card differs from
            // all three.
            for (int i = 0; i < cards.Length; i++) if (i != index && cards[i] != null) exclude.Add(cards[i].id);
            for (int i = 0; i < swapTo.Length; i++) if (i != index && swapTo[i] != null) exclude.Add(swapTo[i].id);
            // RollOne also keeps the replaced card's tier and skips owned augments. A null result
            // means no such card exists, and nothing is spent.
            var nc = Roller.RollOne(st, exclude, cards[index]);
            if (nc == null) return;
            // Only this slot's flip restarts, with no stagger delay.
            if (swapTo.Length == cards.Length) { swapTo[index] = nc; swapped[index] = false; flipAt[index] = UnityEngine.Time.unscaledTime; }
            else cards[index] = nc;
            st.rerollsLeft--;
            HextechPlugin.Log.LogInfo("刷新第 " + (index + 1) + " 张，剩余 " + st.rerollsLeft + " 次");
        }

        // 面板打开期间，拥有者自己的技能/输入都应免疫（防止残留按键把技能放掉）。
        public static bool IsImmune(RoR2.CharacterBody body)
        {
            var st = Owner;
            // True only while the panel is open, and only for a body whose master is the panel
            // owner's master.
            if (!Open || st == null || body == null) return false;
            return body.master == st.master;
        }

        // ---------- Icons & UI art ----------
        // 对外公开：其他状态面板也可以取到对应图案，保持图文对应
        public static Texture2D IconOf(string id) { return Icon(id); }

        /// <summary>
        /// Loads icons/&lt;id&gt;.png from the folder of the plugin assembly on first request, then
        /// serves every later request from the cache.
        /// </summary>
        private static Texture2D Icon(string id)
        {
            Texture2D t;
            if (iconCache.TryGetValue(id, out t)) return t;
            t = null;
            try
            {
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var p = Path.Combine(Path.Combine(dir, "icons"), id + ".png");
                // LoadImage resizes the 2x2 placeholder texture to the image's real size.
                if (File.Exists(p)) { var b = File.ReadAllBytes(p); t = new Texture2D(2, 2, TextureFormat.RGBA32, false); t.LoadImage(b); t.filterMode = FilterMode.Trilinear; }
            }
            catch (Exception e) { HextechPlugin.Log.LogWarning("图标加载失败 " + id + "：" + e.Message); }
            // Stored even when null, including after an exception, so a missing icon costs one
            // disk check per id.
            iconCache[id] = t;
            return t;
        }

        /// <summary>
        /// Uses the same loading and caching as Icon, but reads from the ui folder. Tex draws these
        /// as card art and button art.
        /// </summary>
        private static Texture2D Ui(string name)
        {
            Texture2D t;
            if (uiCache.TryGetValue(name, out t)) return t;
            t = null;
            try
            {
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var p = Path.Combine(Path.Combine(dir, "ui"), name + ".png");
                if (File.Exists(p)) { var b = File.ReadAllBytes(p); t = new Texture2D(2, 2, TextureFormat.RGBA32, false); t.LoadImage(b); t.filterMode = FilterMode.Trilinear; }
            }
            catch (Exception e) { HextechPlugin.Log.LogWarning("UI 素材加载失败 " + name + "：" + e.Message); }
            uiCache[name] = t;
            return t;
        }

        /// <summary>
        /// Draws a ui texture tinted by c, then puts GUI.color back. Missing art is skipped, so
        /// only the text and the invisible buttons remain.
        /// </summary>
        private static void Tex(Rect r, string name, Color c)
        {
            var t = Ui(name);
            if (t == null) return;
            var old = GUI.color; GUI.color = c; GUI.DrawTexture(r, t); GUI.color = old;
        }

        private static void EnsureStyles()
        {
            // Styles copy GUI.skin, which Unity only provides during OnGUI, so they are built on
            // the first draw rather than at load.
            if (stylesReady) return;
            cjkFont = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "SimHei", "Noto Sans CJK SC", "Arial Unicode MS" }, 18);
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            subStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, 1f, 1f, 0.6f) } };
            nameStyle = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true, normal = { textColor = new Color(0.97f, 0.96f, 0.93f, 1f) } };
            chipStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.9f, 0.89f, 0.85f, 1f) } };
            tierStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
            descStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter, wordWrap = true, richText = true, normal = { textColor = new Color(0.88f, 0.89f, 0.9f, 1f) } };
            hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, 1f, 1f, 0.5f) } };
            rerollStyle = new GUIStyle(GUI.skin.button) { fontSize = 17, alignment = TextAnchor.MiddleCenter };
            xStyle = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            indStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
            // The font is applied only when one was found. Otherwise each style keeps the skin's
            // font.
            if (cjkFont != null) foreach (var st in new[] { titleStyle, subStyle, nameStyle, descStyle, tierStyle, hintStyle, rerollStyle, xStyle, indStyle, chipStyle }) st.font = cjkFont;
            stylesReady = true;
        }

        /// <summary>
        /// Any tier other than Gold or Prismatic, including null, gets the Silver grey.
        /// </summary>
        public static Color TierColor(string tier)
        {
            switch (tier)
            {
                case "Gold": return new Color(0.88f, 0.66f, 0.23f);
                case "Prismatic": return new Color(0.62f, 0.38f, 0.95f);
                default: return new Color(0.72f, 0.76f, 0.82f);
            }
        }

        /// <summary>
        /// As in TierColor, any tier other than Gold or Prismatic is labelled Silver.
        /// </summary>
        public static string TierCn(string tier)
        {
            switch (tier)
            {
                case "Gold": return "黄金阶";
                case "Prismatic": return "棱彩阶";
                default: return "白银阶";
            }
        }

        // 画一个扁平色块（OnGUI 标准写法）
        private static void Fill(Rect r, Color c)
        {
            // GUI.color is reset to white, not to its earlier value, so a tint set before Fill
            // does not survive it.
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        // 一圈细描边框
        private static void Frame(Rect r, Color c, float w)
        {
            // The four strips lie inside r, so a border of width w does not enlarge the rectangle.
            Fill(new Rect(r.x, r.y, r.width, w), c);
            Fill(new Rect(r.x, r.yMax - w, r.width, w), c);
            Fill(new Rect(r.x, r.y, w, r.height), c);
            Fill(new Rect(r.xMax - w, r.y, w, r.height), c);
        }

        // 面板关闭但仍有待选时，显示一个提示图标，按重开键打开
        public static void Draw()
        {
            // The cursor is forced free on every pass in case something else locks it while the
            // panel is open.
            if (Open) { Cursor.visible = true; Cursor.lockState = CursorLockMode.None; DrawPanel(); return; }
            // Prefers the owner kept by CloseKeepPending and falls back to PendingState.
            var st = Owner != null && Owner.hasPending ? Owner : PendingState;
            if (st != null && st.hasPending) DrawPendingIndicator(st);
        }

        // 待选时显示一个 "未选海克斯" 图标（画在屏幕左侧中部）
        private static void DrawPendingIndicator(HexState state)
        {
            EnsureStyles();
            float H = Screen.height;
            // A 92-pixel square placed 26 pixels from the left edge and centred vertically.
            var box = new Rect(26f, H * 0.5f - 46f, 92f, 92f);
            // 未选名额的金色脉动提示
            float pulse = 0.55f + 0.35f * Mathf.PingPong(UnityEngine.Time.unscaledTime * 1.4f, 1f);
            // The border alpha swings between 0.55 and 0.9. PingPong over 1 at speed 1.4 repeats
            // about every 1.43 s of unscaled time, so the pulse continues while the game is
            // paused.
            Fill(box, new Color(0.06f, 0.07f, 0.1f, 0.92f));
            Frame(box, new Color(0.85f, 0.68f, 0.25f, pulse), 2f);
            var gem = new GUIStyle(indStyle) { fontSize = 22, alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(box.x, box.y + 12f, box.width, 34f), "海克斯", gem);
            GUI.Label(new Rect(box.x, box.y + 46f, box.width, 18f), "待选 1 个", indStyle);
            GUI.Label(new Rect(box.x, box.yMax + 4f, box.width, 18f), "按 " + HextechPlugin.ReopenKey + " 打开", hintStyle);
            // The whole square is an invisible button that reopens the panel for this state.
            if (GUI.Button(box, GUIContent.none, GUIStyle.none)) Reopen(state);
            if (!Open && GUI.Button(new Rect(box.x, box.yMax + CardGap, box.width, 20f), GUIContent.none, GUIStyle.none))
                Reopen(state);
        }

        private static void DrawPanel()
        {
            EnsureStyles();
            var st = Owner;
            float W = Screen.width, H = Screen.height;

            // 压暗背景（屏幕里仍然能看到英雄在动）
            Fill(new Rect(0, 0, W, H), new Color(0, 0, 0, 0.75f));

            // 标题：紧挨卡片顶端，两行（不用 GUI.Box——它会回退成白底木纹纹理）
            string heading = isOpening ? "海克斯强化 · 开局赠送" : "海克斯强化 · 三选一";
            // The opening gift gets its own heading and says it uses no level slot. Other picks
            // show pickIndex out of 6.
            GUI.Label(new Rect(0, H * 0.045f, W, 44f), heading, titleStyle);
            GUI.Label(new Rect(0, H * 0.045f + 46f, W, 24f),
                isOpening ? "不占用升级名额" : "第 " + pickIndex + " / 6 次",
                subStyle);

            // 右上角 X 关闭：只收起面板，不选海克斯（仍保留左侧续选入口）
            var xBtn = new Rect(W - 76f, 36f, 44f, 44f);
            GUI.backgroundColor = new Color(0.55f, 0.18f, 0.18f);
            // Returns at once, so no cards are drawn in the pass that closed the panel.
            if (GUI.Button(xBtn, "X", xStyle)) { CloseKeepPending(); return; }
            GUI.backgroundColor = Color.white;

            // 三张卡（水平排布）
            int n = cards.Length;
            // Example: three cards span 3*320 + 2*22 = 1004 pixels, so on a 1920-wide screen they
            // start at x = 458.
            float total = n * CardW + Mathf.Max(0, n - 1) * CardGap;
            float startX = (W - total) * 0.5f;
            float cardY = H * 0.17f;
            // If the cards plus the 120-pixel strip below them would not fit, the row moves up,
            // but not above 10% of the height. Example: H = 600 gives 102 + 448 + 120 = 670 > 600,
            // so cardY = max(60, 22) = 60.
            if (cardY + CardH + 120f > H) cardY = Mathf.Max(H * 0.10f, H - CardH - 130f);
            // A click on a card empties cards through Choose, so the bound is read each pass.
            for (int i = 0; i < cards.Length; i++)
                DrawCard(i, cards[i], new Rect(startX + i * (CardW + CardGap), cardY, CardW, CardH));

            // 每张卡正下方单独的 “刷新” 按钮，只刷新该张（消耗一次）
            int left = st != null ? st.rerollsLeft : 0;
            bool canReroll = left > 0;
            // Uses n from before the card loop, so the buttons still draw if a click emptied
            // cards, and RerollAt then rejects the index.
            for (int i = 0; i < n; i++)
            {
                var cb = new Rect(startX + i * (CardW + CardGap), cardY, CardW, CardH);
                // 翻牌未完成前不允许刷新，避免牌还背面朝上就被换掉
                bool ready = (flipAt.Length > i ? Mathf.Clamp01((UnityEngine.Time.unscaledTime - flipAt[i]) / FlipDur) : 1f) >= 1f;
                var br = new Rect(cb.center.x - 48f, cb.yMax + 14f, 96f, 50f);
                // 「刷新」箭头按钮（素材贴图 + 透明点击区）
                var arrowCol = (canReroll && ready) ? Color.white : new Color(0.52f, 0.52f, 0.52f, 0.85f);
                Tex(br, "btn", arrowCol);
                Tex(new Rect(br.center.x - 15f, br.center.y - 15f, 30f, 30f), "refresh", (canReroll && ready) ? Color.white : new Color(0.62f, 0.62f, 0.62f, 0.7f));
                if (canReroll && ready && br.Contains(Event.current.mousePosition)) Frame(new Rect(br.x + 3, br.y + 3, br.width - 6, br.height - 6), new Color(0.98f, 0.85f, 0.55f, 0.7f), 2f);
                // GUI.enabled blocks the click while the button is not ready. It is reset
                // afterwards so later controls are not greyed out.
                GUI.enabled = canReroll && ready;
                if (GUI.Button(br, GUIContent.none, GUIStyle.none)) RerollAt(i);
                GUI.enabled = true;
            }

            // 下方提示：刷新次数（三张共用）+ 操作说明
            float hy = cardY + CardH + 14f + 50f;
            // hy is the bottom edge of the reroll buttons: the 14-pixel gap plus the 50-pixel
            // button height below the cards.
            GUI.Label(new Rect(0, hy + 6f, W, 26f),
                canReroll ? "剩余刷新次数：" + left + "（三张共用）" : "刷新次数已用完", subStyle);
            GUI.Label(new Rect(0, hy + 32f, W, CardGap), "左键点卡选择 · 卡下的箭头只换这一张 · 右上角 X 可先不选", hintStyle);
        }

        // 单张卡：翻牌动画（先背后翻开）-> 金框 -> 图标 -> 名称 -> 品质 -> 描述，整卡可选
        private static void DrawCard(int index, AugmentDef def, Rect rect)
        {
            // t runs from 0 to 1 over FlipDur once flipAt is reached and is clamped to 0 before
            // that, so waiting staggered cards show their backs.
            float t = flipAt.Length > index ? Mathf.Clamp01((UnityEngine.Time.unscaledTime - flipAt[index]) / FlipDur) : 1f;
            // 刷新时：翻到背面后换上新候选，再翻回来
            if (swapTo.Length > index && !swapped[index] && t >= 0.5f)
            {
                // The replacement is placed at the midpoint, when the card is edge-on, so the
                // switch happens out of sight.
                cards[index] = swapTo[index];
                swapped[index] = true;
                def = cards[index];
            }
            var oldMatrix = GUI.matrix;
            // A horizontal scale of |1 - 2t| narrows the card to edge-on at t = 0.5 and widens it
            // again, and 0.02 keeps the scale above zero. Example: t = 0.25 or t = 0.75 draws at
            // half width.
            if (t < 1f)
                GUIUtility.ScaleAroundPivot(new Vector2(Mathf.Max(0.02f, Mathf.Abs(1f - 2f * t)), 1f), rect.center);
            // The back shows for the first half and the front for the second half. Only a fully
            // turned card, t = 1, can be clicked.
            if (t < 0.5f) DrawCardBack(rect);
            else DrawCardFront(index, def, rect, t >= 1f);
            // The matrix is restored so the scale does not leak into the next card or the buttons.
            GUI.matrix = oldMatrix;
        }

        // 卡牌背面
        private static void DrawCardBack(Rect rect)
        {
            // The frame is drawn untinted on the back, while the front tints it by tier.
            Tex(rect, "card_back", Color.white);
            Tex(rect, "card_frame", Color.white);
            GUI.Label(new Rect(rect.x, rect.yMax - 92f, rect.width, 24f), "海 克 斯", hintStyle);
            GUI.Label(new Rect(rect.x, rect.yMax - 70f, rect.width, 18f), "翻 开 揭 晓", hintStyle);
        }

        // 描述上方的属性标签（第一项是品质阶，其余取 def.tags，最多共 3 项）
        private static void DrawChips(Rect card, AugmentDef def, string tierKey, Color tier, float yOffset)
        {
            // The tier chip always comes first, then up to two non-empty tags, so at most three
            // chips appear.
            var texts = new List<string>(); var cols = new List<Color>();
            texts.Add(TierCn(tierKey)); cols.Add(tier);
            if (def.tags != null)
                for (int i = 0; i < def.tags.Length && texts.Count < 3; i++)
                    if (!string.IsNullOrEmpty(def.tags[i])) { texts.Add(def.tags[i]); cols.Add(new Color(0.82f, 0.8f, 0.74f)); }
            float pad = 8f, h = 20f;
            var widths = new List<float>();
            float total = 0f;
            for (int i = 0; i < texts.Count; i++)
            {
                var sz = chipStyle.CalcSize(new GUIContent(texts[i]));
                // Each chip is at least 34 pixels wide, otherwise its text width plus 18. The
                // total adds 8 pixels between chips so the row can be centred on the card.
                float w = Mathf.Max(34f, sz.x + 18f);
                widths.Add(w);
                total += w + (i > 0 ? pad : 0f);
            }
            float sx = card.x + (card.width - total) * 0.5f;
            float sy = card.y + yOffset;
            for (int i = 0; i < texts.Count; i++)
            {
                var r = new Rect(sx, sy, widths[i], h);
                Fill(r, new Color(1f, 1f, 1f, 0.06f));
                Frame(r, new Color(cols[i].r, cols[i].g, cols[i].b, 0.55f), 1f);
                GUI.Label(r, texts[i], chipStyle);
                sx += widths[i] + pad;
            }
        }

        // 正面：卡牌本体 + 名称/品质/描述
        private static void DrawCardFront(int index, AugmentDef def, Rect rect, bool interactive)
        {
            // A null candidate draws nothing and gets no click area.
            if (def == null) return;
            // The colour and the tier chip come from HexRuntime.EffectiveTier for the owner, not
            // from def.tier directly.
            string effTier = HexRuntime.EffectiveTier(Owner, def);
            Color tier = TierColor(effTier);
            bool hover = interactive && rect.Contains(Event.current.mousePosition);

            // 卡牌底板（不再用 GUI.Box —— 它会回退成白底木纹纹理）
            Tex(rect, "card_bg", Color.white);
            // 卡牌上方的品质光晕
            Tex(new Rect(rect.x + (rect.width - 224f) * 0.5f, rect.y + 10f, 224f, 224f), "glow",
                new Color(tier.r, tier.g, tier.b, hover ? 0.62f : 0.42f));
            // 卡牌上半：该海克斯的图标，缺图时显示名称首字
            var ip = new Rect(rect.x + (rect.width - 136f) * 0.5f, rect.y + 54f, 136f, 136f);
            // Without an icon the first character of the name is drawn large, or "?" when the name
            // is empty.
            var ic = Icon(def.id);
            if (ic != null) GUI.DrawTexture(ip, ic, ScaleMode.ScaleToFit);
            else GUI.Label(ip, def.name != null && def.name.Length > 0 ? def.name.Substring(0, 1) : "?", new GUIStyle(chipStyle) { fontSize = 46, fontStyle = FontStyle.Bold });

            // 名称
            GUI.Label(new Rect(rect.x + 14f, rect.y + 198f, rect.width - 28f, 38f), def.name, nameStyle);
            // 属性标签（品质阶 + 海克斯自带 tags）
            DrawChips(rect, def, effTier, tier, 244f);
            // 描述
            GUI.Label(new Rect(rect.x + 26f, rect.y + 274f, rect.width - 52f, rect.height - 274f - 24f), def.desc, descStyle);
            // 卡牌框盖在最上面，品质色（白/金/紫）从这里透出来
            var frameCol = Color.Lerp(Color.white, tier, 0.82f);
            // Lerp at 0.82 keeps the frame mostly in the tier colour with a little white mixed in.
            Tex(rect, "card_frame", frameCol);
            // 悬停时 2px 亮描边
            if (hover) Frame(new Rect(rect.x + 18f, rect.y + 18f, rect.width - 36f, rect.height - 36f), new Color(tier.r, tier.g, tier.b, 0.42f), 2f);
            // The invisible button covering the whole card is made after all the drawing.
            if (interactive && GUI.Button(rect, GUIContent.none, GUIStyle.none)) Choose(def);
        }

        // ---------- 滚动选择 ----------
        private sealed class Roller
        {
            /// <summary>
            /// Order matters: PickTier breaks ties toward the earlier entry, and NextTier follows
            /// the same ladder.
            /// </summary>
            private static readonly string[] tiers = new[] { "Silver", "Gold", "Prismatic" };

            // 一次 3 选 1：抽一个候选档位（优先「还能拿到整档 3 个」的，没有就落到有哪档是哪档），然后在该档里随机取 3 张。
            public static List<AugmentDef> Roll(HexState state, int index)
            {
                // 按档位把「池内且本局没拥有过」的海克斯都捞出来
                var byTier = new Dictionary<string, List<AugmentDef>>();
                // Gathers every in-pool augment this player does not own, grouped by tier.
                foreach (var d in AugmentCatalog.All)
                    if (AugmentCatalog.InPool(d) && !HexStates.Owns(state, d.id))
                    {
                        if (!byTier.ContainsKey(d.tier)) byTier[d.tier] = new List<AugmentDef>();
                        byTier[d.tier].Add(d);
                    }

                // Null when no tier has anything left, which makes the batch empty.
                string tier = PickTier(byTier);
                // 勇中最勇：选择阶段把本批抽到的档位提升一档
                if (state != null && state.upgradeNext && !string.IsNullOrEmpty(tier))
                {
                    // The flag is consumed whenever a tier was picked, whether or not the raise
                    // succeeds.
                    state.upgradeNext = false;
                    string upper = NextTier(tier);
                    // Prismatic has no higher tier, and a higher tier with fewer than three
                    // unowned augments cannot fill a batch, so both cases pay 750 gold instead.
                    if (string.IsNullOrEmpty(upper))
                    {
                        HexRuntime.GiveGold(state, 750);
                        HextechPlugin.Log.LogInfo("勇中最勇：本批已是棱彩，折算 750 金币");
                    }
                    else if (byTier.TryGetValue(upper, out var upperList) && upperList.Count >= 3)
                    {
                        tier = upper;
                        HextechPlugin.Log.LogInfo("勇中最勇：本批档位提升为 " + upper);
                    }
                    else
                    {
                        HexRuntime.GiveGold(state, 750);
                        HextechPlugin.Log.LogInfo("勇中最勇：升档后池子不足 3 张，折算 750 金币");
                    }
                }
                var cs = new List<AugmentDef>();
                if (!string.IsNullOrEmpty(tier) && byTier.TryGetValue(tier, out var list))
                    while (cs.Count < 3 && list.Count > 0)
                    {
                        // Drawing without replacement keeps the candidates distinct. A tier with
                        // fewer than three entries gives a shorter batch.
                        int k = UnityEngine.Random.Range(0, list.Count);
                        cs.Add(list[k]); list.RemoveAt(k);
                    }
                HextechPlugin.Log.LogInfo("本批候选（" + tier + " 同档）：" + string.Join(" / ", cs.ConvertAll(d => d.tier + ":" + d.id).ToArray()));
                return cs;
            }

            private static string NextTier(string tier)
            {
                if (tier == "Silver") return "Gold";
                if (tier == "Gold") return "Prismatic";
                return null;
            }

            // 选本批档位：优先「本档还能拿出 3 张新的」；都拿不到整档 3 张时，退而求其次选「能拿出最多张的那档」。
            private static string PickTier(Dictionary<string, List<AugmentDef>> byTier)
            {
                // Any tier that can still give three new augments is chosen at random.
                var enough = new List<string>();
                foreach (var t in tiers)
                    if (byTier.TryGetValue(t, out var ls) && ls.Count >= 3) enough.Add(t);
                if (enough.Count > 0) return enough[UnityEngine.Random.Range(0, enough.Count)];
                // 没有哪档能拿出 3 张：按「档内新池大小」取最大那档
                string best = null; int bestN = 0;
                // Strict > means a tie goes to the earlier tier, Silver before Gold before
                // Prismatic. With every tier empty, null is returned.
                foreach (var t in tiers)
                    if (byTier.TryGetValue(t, out var ls) && ls.Count > bestN) { bestN = ls.Count; best = t; }
                return best;
            }

            // 额外选择专用：优先取指定档位，不够时用其他档补足，返回 count 个候选。
            public static List<AugmentDef> RollTier(HexState state, string tier, int count)
            {
                // A null tier puts every candidate in others, so the draw then comes from all
                // tiers.
                var same = new List<AugmentDef>(); var others = new List<AugmentDef>();
                foreach (var def in AugmentCatalog.All)
                    if (AugmentCatalog.InPool(def) && !HexStates.Owns(state, def.id))
                    {
                        if (tier != null && def.tier == tier) same.Add(def); else others.Add(def);
                    }
                var cs = new List<AugmentDef>();
                while (cs.Count < count && same.Count > 0)
                {
                    int k = UnityEngine.Random.Range(0, same.Count);
                    cs.Add(same[k]); same.RemoveAt(k);
                }
                // Short lists are topped up from other tiers, and the result holds fewer than
                // count only when the whole unowned pool is smaller.
                while (cs.Count < count && others.Count > 0)
                {
                    int k = UnityEngine.Random.Range(0, others.Count);
                    cs.Add(others[k]); others.RemoveAt(k);
                }
                HextechPlugin.Log.LogInfo("额外选择（" + tier + "）候选：" + string.Join(" / ", cs.ConvertAll(d => d.tier + ":" + d.id).ToArray()));
                return cs;
            }

            // 单张刷新：只换当前这一张，取同档且与本轮另外 2 张不重复的海克斯。
            public static AugmentDef RollOne(HexState state, List<string> exclude, AugmentDef current)
            {
                // With no current card, the tier filter is off.
                string tier = current != null ? current.tier : null;
                var list = new List<AugmentDef>();
                foreach (var def in AugmentCatalog.All)
                    if (AugmentCatalog.InPool(def) && (tier == null || def.tier == tier) &&
                        !HexStates.Owns(state, def.id) && (current == null || def.id != current.id) &&
                        (exclude == null || !exclude.Contains(def.id)))
                        list.Add(def);
                // Null tells the caller that no reroll is possible and nothing should be spent.
                if (list.Count == 0) return null;
                return list[UnityEngine.Random.Range(0, list.Count)];
            }

            /// <summary>
            /// Swaps a candidate for a random unowned augment of the next effective tier that is
            /// not already in siblings. Prismatic, or an empty pool, returns the card unchanged.
            /// </summary>
            private static AugmentDef Upgrade(AugmentDef def, HexState state, List<AugmentDef> siblings)
            {
                string eff = HexRuntime.EffectiveTier(state, def);
                string nextTier;
                if (eff == "Silver") nextTier = "Gold";
                else if (eff == "Gold") nextTier = "Prismatic";
                else return def;
                var pool = new List<AugmentDef>();
                foreach (var d in AugmentCatalog.All)
                    if (AugmentCatalog.InPool(d) && d.tier == nextTier && !HexStates.Owns(state, d.id) && (siblings == null || !siblings.Contains(d)) && d.id != def.id)
                        pool.Add(d);
                if (pool.Count == 0) return def;
                return pool[UnityEngine.Random.Range(0, pool.Count)];
            }
        }
    }
}
