/*
 * Shows a full-screen IMGUI list of catalogue titles for the first locally authoritative player.
 * Toggle captures that player's HexState as the owner, saves and frees the cursor, and may zero
 * Time.timeScale. Close undoes these steps. On every OnGUI call, Draw rebuilds and sorts the owned
 * and unowned lists, measures their height, and clamps the scroll offset. It then draws both
 * sections inside a group shifted up by that offset, followed by a hover description bar and a
 * scroll thumb. The static fields carry state between Toggle, Draw and Close, and the field
 * hovered carries state from DrawCard to the end of Draw.
 */
using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace HextechAugments
{
    // Read-only report of the owned and not yet owned titles, each section
    // sorted Prismatic > Gold > Silver, with icon, tier colour, stacks and the
    // full description on hover. It only READS HexState and stays closed while
    // the choosing screen is open. In singleplayer it gets the cursor +
    // Time.timeScale pause; in multiplayer the cursor only (the world keeps ticking).
    public static class OwnedList
    {
        /// <summary>
        /// Player state captured at Toggle. Draw closes the list if this is null, so the report
        /// never switches players while open.
        /// </summary>
        private static HexState owner;
        /// <summary>
        /// Pixels scrolled from the top of the content. It is reset to 0 on each open and clamped
        /// to 0..maxScroll on every Draw.
        /// </summary>
        private static float scroll;
        /// <summary>
        /// Cleared before each section pass and set by DrawCard. After EndGroup it is read to draw
        /// the description bar. If two cards contain the mouse, the last one drawn wins.
        /// </summary>
        private static AugmentDef hovered;

        /// <summary>
        /// Ensures the cursor state from before opening is saved only once and restored only once.
        /// Repeated toggles therefore cannot overwrite it with the list's own visible, unlocked
        /// cursor.
        /// </summary>
        private static bool cursorSaved;
        private static bool prevCursorVisible;
        private static CursorLockMode prevCursorLock;
        /// <summary>
        /// Close touches Time.timeScale only when this flag is set. A pause that was already in
        /// effect before opening is left alone.
        /// </summary>
        private static bool pausedByUs;

        // local GUIStyle cache (built once)
        private static Font cjkFont;
        private static GUIStyle titleStyle, sectionStyle, nameStyle, tierStyle, hintStyle, closeStyle, hoverBarStyle;
        private static bool stylesReady;

        public static bool Open { get; private set; }

        /// <summary>
        /// A second press closes the list. Opening is refused while the choosing screen is up.
        /// GetOrCreate may create the player's state on first use.
        /// </summary>
        public static void Toggle()
        {
            if (Open) { Close(); return; }
            if (ChoiceUI.Open) return;
            HexState s = null;
            var pcs = PlayerCharacterMasterController.instances;
            for (int i = 0; i < pcs.Count; i++)
            {
                var pc = pcs[i];
                if (pc == null || !pc.hasEffectiveAuthority || pc.master == null) continue;
                s = HexStates.GetOrCreate(pc.master);
                if (s != null) break;
            }
            if (s == null) return;
            owner = s;
            scroll = 0f;
            if (!cursorSaved)
            {
                prevCursorVisible = Cursor.visible;
                prevCursorLock = Cursor.lockState;
                cursorSaved = true;
            }
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // Pauses only when there is at most one player controller and time is still running.
            // If timeScale is already 0, pausedByUs stays false and Close will not resume.
            if (PlayerCharacterMasterController.instances.Count <= 1 && Time.timeScale > 0f)
            {
                Time.timeScale = 0f;
                pausedByUs = true;
            }
            Open = true;
        }

        public static void Close()
        {
            // Safe to call repeatedly. It returns at once when already closed, so callers may use
            // it unconditionally.
            if (!Open) return;
            Open = false;
            owner = null;
            // Time is resumed to a fixed 1, not to a saved value.
            if (pausedByUs) { Time.timeScale = 1f; pausedByUs = false; }
            if (cursorSaved)
            {
                Cursor.visible = prevCursorVisible;
                Cursor.lockState = prevCursorLock;
                cursorSaved = false;
            }
        }

        /// <summary>
        /// Relies on GUI.skin, so it must first run inside an OnGUI call. The font tries each OS
        /// font name in turn. If none loads, the styles keep the skin's default font.
        /// </summary>
        private static void EnsureStyles()
        {
            if (stylesReady) return;
            cjkFont = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "SimHei", "Noto Sans CJK SC", "Arial Unicode MS" }, 18);
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            sectionStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            nameStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true, normal = { textColor = Color.white } };
            tierStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
            hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, 1f, 1f, 0.55f) } };
            closeStyle = new GUIStyle(GUI.skin.button) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
            hoverBarStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.UpperLeft, wordWrap = true, richText = true, normal = { textColor = new Color(0.86f, 0.88f, 0.92f, 1f) } };
            if (cjkFont != null)
                foreach (var st in new[] { titleStyle, sectionStyle, nameStyle, tierStyle, hintStyle, closeStyle, hoverBarStyle })
                    st.font = cjkFont;
            stylesReady = true;
        }

        /// <summary>
        /// Tints the white texture through GUI.color, then resets the colour so later draws are
        /// unaffected.
        /// </summary>
        private static void Fill(Rect r, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws four strips of thickness w along the inside of the rect's edges.
        /// </summary>
        private static void Frame(Rect r, Color c, float w)
        {
            Fill(new Rect(r.x, r.y, r.width, w), c);
            Fill(new Rect(r.x, r.yMax - w, r.width, w), c);
            Fill(new Rect(r.x, r.y, w, r.height), c);
            Fill(new Rect(r.xMax - w, r.y, w, r.height), c);
        }

        private static int TierRank(string tier)
        {
            if (tier == "Prismatic") return 0;
            if (tier == "Gold") return 1;
            return 2; // Silver and anything else
        }

        /// <summary>
        /// Orders cards by the tier rank from HexRuntime.EffectiveTier for this state, then by
        /// ordinal name. The same titles therefore always appear in the same order.
        /// </summary>
        private static void SortTiered(List<AugmentDef> list, HexState state)
        {
            list.Sort((a, b) =>
            {
                int c = TierRank(HexRuntime.EffectiveTier(state, a)).CompareTo(TierRank(HexRuntime.EffectiveTier(state, b)));
                if (c != 0) return c;
                return string.CompareOrdinal(a.name, b.name);
            });
        }

        public static void Draw()
        {
            if (!Open) return;
            // If the choosing screen opens while the list is showing, the list closes itself
            // instead of drawing over it.
            if (ChoiceUI.Open) { Close(); return; }
            EnsureStyles();
            // The cursor is freed on every draw, not only at Toggle.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;

            HexState s = owner;
            if (s == null) { Close(); return; }

            var owned = new List<AugmentDef>();
            var unowned = new List<AugmentDef>();
            foreach (var def in AugmentCatalog.All)
            {
                // owned: shown even when hidden
                if (s.owned.Contains(def.id)) owned.Add(def);
                // unowned: hidden titles stay out of the catalogue
                else if (!def.hidden) unowned.Add(def);
            }
            SortTiered(owned, s);
            SortTiered(unowned, s);

            float sw = Screen.width, sh = Screen.height;
            Fill(new Rect(0f, 0f, sw, sh), new Color(0f, 0f, 0f, 0.74f));
            GUI.Label(new Rect(0f, sh * 0.035f, sw, 34f), "海克斯大全 · 已获得 " + owned.Count + " / " + (owned.Count + unowned.Count), titleStyle);
            GUI.Label(new Rect(0f, sh * 0.035f + 38f, sw, 22f), "按 " + HextechPlugin.ListKey + " 或 Esc 关闭 · 滚轮翻页 · 单人时游戏已暂停", hintStyle);

            // Close button (top-right)
            var closeRect = new Rect(sw - 132f, 28f, 96f, 34f);
            GUI.backgroundColor = new Color(0.55f, 0.18f, 0.18f);
            if (GUI.Button(closeRect, "关闭", closeStyle))
            {
                GUI.backgroundColor = Color.white;
                Close();
                return;
            }
            GUI.backgroundColor = Color.white;

            const float CardW = 132f, CardH = 158f, Gap = 12f;
            var area = new Rect(sw * 0.09f, sh * 0.125f, sw * 0.82f, sh * 0.75f);
            // For example, at 1920 px wide the area is 1574.4 px. (1574.4 − 12) / 144 gives 10.85,
            // so there are 10 columns. Narrow screens still get 3.
            int cols = Mathf.Max(3, Mathf.FloorToInt((area.width - Gap) / (CardW + Gap)));

            float contentH = Measure(owned, unowned, cols, area.width);
            // Zero when everything fits, which also hides the scroll thumb.
            float maxScroll = Mathf.Max(0f, contentH - area.height);
            // The wheel only scrolls while the mouse is over the area, 34 px per unit; turned up
            // (a positive delta) it moves toward the top. Use() stops the event reaching other
            // GUI code.
            if (area.Contains(Event.current.mousePosition) && Event.current.type == EventType.ScrollWheel)
            {
                scroll -= Input.mouseScrollDelta.y * 34f;
                Event.current.Use();
            }
            // Clamping on every draw also corrects the offset when the content becomes shorter.
            scroll = Mathf.Clamp(scroll, 0f, maxScroll);

            GUI.BeginGroup(area);
            hovered = null;
            // Starting at −scroll draws the content shifted up within the group, and the group
            // clips what falls outside the area.
            float y = -scroll;
            y = DrawSection("已获得（" + owned.Count + "）", owned, s, cols, area, y);
            y = DrawSection("未获得（" + unowned.Count + "）", unowned, s, cols, area, y);
            GUI.EndGroup();

            // hovered description bar
            if (hovered != null)
            {
                // The bar sits below the area. At a height of 1080, area.yMax is 945 and 1080 −
                // 945 − 16 leaves 119, so the bar is capped at 74 px.
                var bar = new Rect(area.x, area.yMax + 8f, area.width, Mathf.Min(74f, sh - area.yMax - 16f));
                Fill(bar, new Color(0f, 0f, 0f, 0.72f));
                Frame(bar, new Color(0.8f, 0.8f, 0.85f, 0.25f), 1f);
                var nameInBar = new GUIStyle(nameStyle) { fontSize = 15, alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold };
                nameInBar.normal.textColor = Color.white;
                GUI.Label(new Rect(bar.x + Gap, bar.y + 5f, bar.width - Gap * 2f, 22f), hovered.name, nameInBar);
                GUI.Label(new Rect(bar.x + Gap, bar.y + 26f, bar.width - Gap * 2f, bar.height - 30f), hovered.desc, hoverBarStyle);
            }

            if (maxScroll > 0f)
            {
                float barH = area.height - 8f;
                // The thumb scales with the visible fraction. With contentH 2000 and an area of
                // 810, barH is 802 and the thumb is about 325 px tall, with a minimum of 40.
                float thumbH = Mathf.Max(40f, barH * area.height / contentH);
                // The thumb's offset along the free track is proportional to scroll / maxScroll.
                float thumbY = area.y + 4f + (barH - thumbH) * (scroll / maxScroll);
                Fill(new Rect(area.xMax + 4f, thumbY, 5f, thumbH), new Color(1f, 1f, 1f, 0.55f));
            }
        }

        private static float Measure(List<AugmentDef> owned, List<AugmentDef> unowned, int cols, float width)
        {
            return SectionHeight(owned, cols) + SectionHeight(unowned, cols);
        }

        /// <summary>
        /// A 34 px header, 170 px per row of cards, and 8 px of trailing space. This must match how
        /// far DrawSection advances y, or the scroll range will be wrong. An empty section still
        /// takes 42 px.
        /// </summary>
        private static float SectionHeight(List<AugmentDef> items, int cols)
        {
            int rows = Mathf.CeilToInt(items.Count / (float)cols);
            return 34f + rows * (158f + 12f) + 8f;
        }

        private static float DrawSection(string title, List<AugmentDef> items, HexState state, int cols, Rect area, float y)
        {
            GUI.contentColor = Color.white;
            GUI.Label(new Rect(0f, y, area.width, 28f), title, sectionStyle);
            y += 34f;
            const float CardW = 132f, CardH = 158f, Gap = 12f;
            for (int k = 0; k < items.Count; k++)
            {
                // Cards fill row by row. For example, with k = 13 and 10 columns, the card goes to
                // row 1, column 3, at x = 12 + 3 × 144 = 444.
                int row = k / cols, col = k % cols;
                float cx = Gap + col * (CardW + Gap);
                float cy = y + row * (CardH + Gap);
                DrawCard(new Rect(cx, cy, CardW, CardH), items[k], state, area);
            }
            int rows = Mathf.CeilToInt(items.Count / (float)cols);
            y += rows * (CardH + Gap) + 8f;
            return y;
        }

        private static void DrawCard(Rect rect, AugmentDef def, HexState state, Rect area)
        {
            bool own = state.owned.Contains(def.id);
            string tier = HexRuntime.EffectiveTier(state, def);
            Color tc = ChoiceUI.TierColor(tier);

            // hover detection (in screen coords, clipped to the scroll area)
            var screenRect = new Rect(area.x + rect.x, area.y + rect.y, rect.width, rect.height);
            // Input.mousePosition has its origin at the bottom-left, so y is flipped to match GUI
            // coordinates. Testing against area as well stops cards scrolled out of view from
            // catching hover.
            Vector2 mp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (screenRect.Contains(mp) && area.Contains(mp)) hovered = def;

            if (own)
            {
                Fill(rect, new Color(0.11f, 0.13f, 0.17f, 0.98f));
                Frame(rect, tc, 2f);
                Fill(new Rect(rect.x, rect.y, rect.width, 4f), tc);
            }
            else
            {
                Fill(rect, new Color(0.07f, 0.07f, 0.09f, 0.75f));
                Frame(rect, new Color(tc.r, tc.g, tc.b, 0.22f), 1f);
            }

            const float Gap = 12f;
            var iconRect = new Rect(rect.x + (rect.width - 80f) * 0.5f, rect.y + Gap, 80f, 80f);
            var it = ChoiceUI.IconOf(def.id);
            if (it != null)
            {
                Fill(iconRect, new Color(0f, 0f, 0f, 0.25f));
                // Unowned icons are drawn dimmed and translucent.
                GUI.color = own ? Color.white : new Color(0.55f, 0.55f, 0.6f, 0.45f);
                GUI.DrawTexture(iconRect, it, ScaleMode.ScaleToFit);
                GUI.color = Color.white;
            }

            int stacks = HexStates.Stacks(state, def);
            // The stack count is shown only for owned titles whose effect defines killsPerStack
            // greater than 0.
            string stackText = (def.fx != null && def.fx.killsPerStack > 0 && own) ? "  · 层数 " + stacks : "";
            // Each card tints a copy of the style, so the cached nameStyle and tierStyle keep
            // their original colours.
            var nameStyleLocal = new GUIStyle(nameStyle);
            nameStyleLocal.normal.textColor = own ? Color.white : new Color(1f, 1f, 1f, 0.42f);
            GUI.Label(new Rect(rect.x + 6f, rect.y + 96f, rect.width - Gap, 38f), def.name + stackText, nameStyleLocal);

            var tierStyleLocal = new GUIStyle(tierStyle);
            tierStyleLocal.normal.textColor = own ? tc : new Color(tc.r, tc.g, tc.b, 0.4f);
            GUI.Label(new Rect(rect.x, rect.y + 132f, rect.width, 18f), ChoiceUI.TierCn(tier), tierStyleLocal);
        }
    }
}
