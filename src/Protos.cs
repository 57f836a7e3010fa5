/*
 * Defines a craftable item, its assembler recipe and a research entry, and queues all three with
 * LDBTool before the game tables are built. Register must run first: it queues the protos and
 * subscribes OnPostAdd, which later calls PreloadAll once LDBTool has filled LDB.items,
 * LDB.recipes and LDB.techs. PreloadAll appends any proto that did not land in its table, switches
 * the recipe inputs to name-matched items when the default IDs are absent, and hangs the research
 * under an anchor tech at a free grid position. It then attaches an icon decoded from an embedded
 * PNG, preloads the item and recipe, and reruns ItemProto's static initialisers. Static flags
 * record which stages finished, and EnsureTechState uses them to repair the research state in
 * loaded game history.
 */
using System;
using System.IO;
using System.Reflection;
using CommonAPI.Systems;
using HarmonyLib;
using UnityEngine;
using xiaoye97;

namespace StationTeleport
{
    internal static class Protos
    {
        /// <summary>
        /// Typed accessor to ItemProto's private _iconSprite, so ApplyIcon can read and assign the
        /// sprite directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemProto, Sprite> _iconRef = AccessTools.FieldRefAccess<ItemProto, Sprite>("_iconSprite");

        /// <summary>
        /// Proto instances built by Register; LayoutTech later swaps _tech for the matching object
        /// found in LDB.techs.
        /// </summary>
        private static ItemProto _item;
        private static RecipeProto _recipe;
        private static TechProto _tech;
        /// <summary>
        /// Anchor tech chosen by LayoutTech, used only in the completion log.
        /// </summary>
        private static TechProto _anchor;

        /// <summary>
        /// Guards Register so a second call does not queue the protos or subscribe OnPostAdd twice.
        /// </summary>
        public static bool Registered { get; private set; }
        /// <summary>
        /// Set only when PreloadAll reaches its end; early returns and exceptions leave it false,
        /// so a later call retries.
        /// </summary>
        public static bool Preloaded { get; private set; }

        /// <summary>
        /// Set by OnPostAdd; lets the public PreloadAll proceed once LDBTool's post-add stage has
        /// run.
        /// </summary>
        public static bool PostAddFired { get; private set; }

        /// <summary>
        /// True only after LayoutTech finished positioning the research; gates both the unlock
        /// fallback in PreloadAll and EnsureTechState.
        /// </summary>
        public static bool TechOk { get; private set; }

        /// <summary>
        /// Icon sprite cached after the first successful BuildIcon so it is decoded once.
        /// </summary>
        private static Sprite _icon;

        public static void Register()
        {
            if (Registered) return;

            // A string registration failure is only logged, and the protos are still queued with
            // their key names.
            try { RegisterStrings(); }
            catch (Exception e) { Plugin.Log.LogWarning("注册本地化字符串失败: " + e.Message); }

            // ID 8250 is tied to the recipe's Results, to the exclusion in FindItemByName and to
            // the lookup in EnsureInTables. UnlockKey 0 here is changed to -1 by PreloadAll when
            // the research could not be placed.
            _item = new ItemProto
            {
                ID = 8250,
                Name = "StationTeleport.Item.Lens.Name",
                SID = "",
                Type = EItemType.Component,
                SubID = 0,
                MiningFrom = "",
                ProduceFrom = "",
                StackSize = 100,
                Grade = 0,
                Upgrades = new int[0],
                IsFluid = false,
                IsEntity = false,
                CanBuild = false,
                BuildInGas = false,
                ModelIndex = 0,
                ModelCount = 0,
                HpMax = 1,
                IconPath = "",
                IconTag = "qjlj",
                Description = "StationTeleport.Item.Lens.Desc",
                GridIndex = 1313,
                BuildIndex = 0,
                BuildMode = 0,
                UnlockKey = 0,
                PreTechOverride = 0,
                DescFields = new int[0],
                Productive = true,
            };
            LDBTool.PreAddProto(_item);

            // The default inputs 1210 and 1211 may be replaced by ResolveRecipeItems; recipe 360
            // is what the research's UnlockRecipes unlocks.
            _recipe = new RecipeProto
            {
                ID = 360,
                Name = "StationTeleport.Recipe.Lens.Name",
                SID = "",
                Type = ERecipeType.Assemble,
                Handcraft = true,
                Explicit = false,
                TimeSpend = 240,
                Items = new[] { 1210, 1211 },
                ItemCounts = new[] { 1, 1 },
                Results = new[] { 8250 },
                ResultCounts = new[] { 1 },
                GridIndex = 1313,
                IconPath = "",
                IconTag = "",
                Description = "StationTeleport.Recipe.Lens.Desc",
                NonProductive = false,
            };
            LDBTool.PreAddProto(_recipe);

            // When LayoutTech finds an anchor it overwrites PreTechs, Position, HashNeeded and
            // IconPath; otherwise these values stay as written here.
            _tech = new TechProto
            {
                ID = 1997,
                Name = "StationTeleport.Tech.Lens.Name",
                SID = "",
                sid = "",
                Desc = "StationTeleport.Tech.Lens.Desc",
                Conclusion = "StationTeleport.Tech.Lens.Conclusion",
                Published = true,
                IsHiddenTech = false,
                IsObsolete = false,
                PreItem = new int[0],
                PreTechs = new int[0],
                PreTechsImplicit = new int[0],
                PreTechsMax = false,
                PropertyOverrideItems = new int[0],
                PropertyItemCounts = new int[0],
                UnlockRecipes = new[] { 360 },
                UnlockFunctions = new int[0],
                UnlockValues = new double[0],
                AddItems = new int[0],
                AddItemCounts = new int[0],
                Items = new[] { 6004, 6005 },
                ItemPoints = new[] { 10, 10 },
                IsLabTech = true,
                Level = 0,
                MaxLevel = 0,
                LevelCoef1 = 0,
                LevelCoef2 = 0,
                HashNeeded = 144000L,
                IconPath = "Icons/Tech/1509",
                IconTag = "",
                Position = Vector2.zero,
            };
            LDBTool.PreAddProto(_tech);

            // The post-add hook is what normally triggers the one-time preload after LDBTool has
            // merged the queued protos into the tables.
            LDBTool.PostAddDataAction += OnPostAdd;

            Registered = true;
            Plugin.Log.LogInfo("已注册曲率聚焦透镜 proto 骨架: item=8250 recipe=360 tech=1997");
        }

        /// <summary>
        /// The flag is set before the call, so public PreloadAll calls made afterwards are no
        /// longer held back even if this run returns early.
        /// </summary>
        private static void OnPostAdd()
        {
            PostAddFired = true;
            PreloadAll(true);
        }

        /// <summary>
        /// Entry point for other callers. It waits for LDBTool's post-add stage unless that action
        /// delegate is null, in which case there is nothing to wait for.
        /// </summary>
        public static void PreloadAll() { PreloadAll(false); }

        private static void PreloadAll(bool fromPostAdd)
        {
            if (Preloaded) return;
            if (!fromPostAdd && !PostAddFired && LDBTool.PostAddDataAction != null) return;

            // If any table is not built yet, it returns without setting Preloaded, so a later call
            // can try again.
            if (LDB.items == null || LDB.items.dataArray == null) return;
            if (LDB.recipes == null || LDB.recipes.dataArray == null) return;
            if (LDB.techs == null || LDB.techs.dataArray == null) return;

            try
            {
                // Ordering matters: the protos must be in the arrays before ResolveRecipeItems,
                // LayoutTech's FindTech and the IndexOf calls below look for them.
                EnsureInTables();
                ResolveRecipeItems();

                // Layout errors are logged and leave TechOk false, which triggers the unlock
                // fallback just below.
                try { LayoutTech(); }
                catch (Exception e) { Plugin.Log.LogWarning("科技节点布局失败: " + e); }

                if (!TechOk)
                {
                    // Without a placed research the recipe could not be unlocked, so the item gets
                    // UnlockKey -1, which the warning logs as the always-unlocked fallback.
                    _item.UnlockKey = -1;
                    Plugin.Log.LogWarning("科技节点未就位：曲率聚焦透镜改为「永远解锁」兜底");
                }

                // ApplyIcon only fills an icon that is still null.
                ApplyIcon();

                // IndexOf yields 0 when the proto is not in the array, so Preload then receives
                // index 0.
                int itemIdx = IndexOf(LDB.items.dataArray, _item);
                try { _item.Preload(itemIdx); }
                catch (Exception e) { Plugin.Log.LogError("ItemProto.Preload 失败: " + e); }

                int recipeIdx = IndexOf(LDB.recipes.dataArray, _recipe);
                try { _recipe.Preload(recipeIdx); }
                catch (Exception e) { Plugin.Log.LogError("RecipeProto.Preload 失败: " + e); }

                try
                {
                    // Reruns ItemProto's static initialisers after the item has been added to
                    // LDB.items; a failure is only logged and does not block Preloaded.
                    ItemProto.InitItemIds();
                    ItemProto.InitItemIndices();
                    ItemProto.InitProductionMask();
                }
                catch (Exception e) { Plugin.Log.LogWarning("补跑 ItemProto 初始化失败: " + e.Message); }

                Preloaded = true;
                Plugin.Log.LogInfo("曲率聚焦透镜 proto 预加载完成: " +
                    $"itemIndex={_item.index} recipeIndex={_recipe.index} " +
                    $"icon={(_item.iconSprite != null ? "ok" : "null")} " +
                    $"techId={_tech.ID} pos=({_tech.Position.x:0},{_tech.Position.y:0}) " +
                    (_anchor != null ? $"anchor={_anchor.ID}「{_anchor.name}」({TechAnchorNote})" : "anchor=无") +
                    $" recipePreTech={(_recipe.preTech != null ? (object)_recipe.preTech.ID : "null")}" +
                    $" itemPreTech={(_item.preTech != null ? (object)_item.preTech.ID : "null")}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("proto 预加载异常: " + e);
            }
        }

        /// <summary>
        /// Works on the table's instance of ID 1997, assigned to _tech so later edits land on the
        /// object held in LDB.techs.
        /// </summary>
        private static void LayoutTech()
        {
            TechProto[] all = LDB.techs.dataArray;

            TechProto self = FindTech(all, 1997);
            if (self == null) return;
            _tech = self;

            // An entry with this ID but another Name is left untouched, and TechOk stays false.
            if (_tech.Name != "StationTeleport.Tech.Lens.Name") return;

            TechProto anchor = FindAnchorTech(all);
            if (anchor == null)
            {
                Plugin.Log.LogWarning("科技节点：找不到锚点科技（高效翘曲器 / 空间翘曲器），跳过定位");
                return;
            }
            _anchor = anchor;

            // The anchor becomes the only prerequisite; implicit prerequisites are cleared.
            _tech.PreTechs = new[] { anchor.ID };
            _tech.PreTechsImplicit = new int[0];
            _tech.PreTechsMax = false;
            _tech.Position = FindFreePos(anchor, all, _tech.ID);
            // The cost is copied from the anchor at its own level, which replaces the 144000 set
            // in Register.
            _tech.HashNeeded = anchor.GetHashNeeded(anchor.Level);
            // The anchor's icon is reused; Icons/Tech/1509 is used only when the anchor has none.
            _tech.IconPath = string.IsNullOrEmpty(anchor.IconPath) ? "Icons/Tech/1509" : anchor.IconPath;
            _tech.IconTag = "";
            _tech.Published = true;
            _tech.IsHiddenTech = false;
            _tech.UnlockRecipes = new[] { 360 };

            // Preload errors are logged, but TechOk is still set. The anchor's Preload2 is rerun
            // after the new entry names it as a prerequisite.
            try { _tech.Preload(); }
            catch (Exception e) { Plugin.Log.LogWarning("科技节点 Preload 失败: " + e.Message); }
            try { _tech.Preload2(); }
            catch (Exception e) { Plugin.Log.LogWarning("科技节点 Preload2 失败: " + e.Message); }
            try { anchor.Preload2(); }
            catch (Exception e) { Plugin.Log.LogWarning("锚点科技 Preload2 失败: " + e.Message); }

            TechOk = true;
            Plugin.Log.LogInfo($"科技节点已就位: id={_tech.ID} 前置=#{anchor.ID}「{anchor.name}」({TechAnchorNote}) 坐标=({_tech.Position.x:0},{_tech.Position.y:0}) 需要hash={_tech.HashNeeded}");
        }

        /// <summary>
        /// Describes which rule picked the anchor; empty until FindAnchorTech succeeds and used
        /// only in log lines.
        /// </summary>
        public static string TechAnchorNote = "";

        /// <summary>
        /// Tries the tech that unlocks recipe 79, then recipe 78, then a name search. The name
        /// search walks techs in array order and tests every keyword for each tech, so the first
        /// matching tech wins, not the first keyword. IDs at or below 0, at or above 2000, and 1997
        /// itself are skipped.
        /// </summary>
        private static TechProto FindAnchorTech(TechProto[] all)
        {
            // 优先：解锁高效翘曲器(79)的支线，其次空间翘曲器(78)；最后按名称兜底
            TechProto t = FindTechByRecipe(all, 79);
            if (t != null) { TechAnchorNote = "高效翘曲器支线"; return t; }
            t = FindTechByRecipe(all, 78);
            if (t != null) { TechAnchorNote = "空间翘曲器支线"; return t; }

            string[] byName = { "高效翘曲器", "空间翘曲器", "曲率引擎", "Space Warper", "Gravitational Wave" };
            for (int i = 0; i < all.Length; i++)
            {
                TechProto p = all[i];
                if (p == null || p.ID <= 0 || p.ID >= 2000 || p.ID == 1997) continue;
                for (int k = 0; k < byName.Length; k++)
                {
                    if (Has(p.name, byName[k]) || Has(p.Name, byName[k]))
                    {
                        TechAnchorNote = "按名称兜底";
                        return p;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// When several techs unlock the recipe, it keeps the one with the largest Position.x and
        /// breaks ties by larger y. For example, among (9,-3), (9,1) and (12,-5) it returns
        /// (12,-5); without the last one it returns (9,1). It returns null when none match.
        /// </summary>
        private static TechProto FindTechByRecipe(TechProto[] all, int recipeId)
        {
            TechProto best = null;
            for (int i = 0; i < all.Length; i++)
            {
                TechProto p = all[i];
                if (p == null || p.ID <= 0 || p.ID >= 2000 || p.ID == 1997 || p.UnlockRecipes == null) continue;
                bool hit = false;
                for (int j = 0; j < p.UnlockRecipes.Length; j++)
                {
                    if (p.UnlockRecipes[j] == recipeId) { hit = true; break; }
                }
                if (!hit) continue;
                if (best == null || p.Position.x > best.Position.x ||
                    (p.Position.x == best.Position.x && p.Position.y > best.Position.y))
                {
                    best = p;
                }
            }
            return best;
        }

        /// <summary>
        /// Rounds the positions of every other tech into an occupied set, then tries 13 fixed
        /// offsets from the rounded anchor position in order. After that it tries columns x+4
        /// through x+32 at rows y-4 through y-40. Any candidate with |y| above 400 is skipped. For
        /// an anchor at (21,-13), the first try is (25,-17), then (21,-17), then (25,-13). If every
        /// slot is taken, it returns (x, y-4) even though that slot is occupied.
        /// </summary>
        private static Vector2 FindFreePos(TechProto anchor, TechProto[] all, int selfId)
        {
            var occupied = new System.Collections.Generic.HashSet<long>();
            for (int i = 0; i < all.Length; i++)
            {
                TechProto p = all[i];
                if (p == null || p.ID == selfId) continue;
                occupied.Add(Pack(Mathf.RoundToInt(p.Position.x), Mathf.RoundToInt(p.Position.y)));
            }

            int bx = Mathf.RoundToInt(anchor.Position.x);
            int by = Mathf.RoundToInt(anchor.Position.y);

            // 优先尝试的候选坐标（相对锚点的偏移）
            int[] ddx = { 4, 0, 4, -4, 8, 0, -4, 8, 4, 0, 12, 4, 4 };
            int[] ddy = { -4, -4, 0, -4, -4, -8, 0, 0, -8, -12, -4, -12, -16 };
            for (int i = 0; i < ddx.Length; i++)
            {
                int x = bx + ddx[i];
                int y = by + ddy[i];
                if (Mathf.Abs(y) > 400) continue;
                if (!occupied.Contains(Pack(x, y))) return new Vector2(x, y);
            }

            // 兜底：沿偏移环扩散
            for (int ring = 1; ring <= 8; ring++)
            {
                for (int step = 1; step <= 10; step++)
                {
                    int x = bx + ring * 4;
                    int y = by - step * 4;
                    if (Mathf.Abs(y) > 400) continue;
                    if (!occupied.Contains(Pack(x, y))) return new Vector2(x, y);
                }
            }
            return new Vector2(bx, by - 4);
        }

        /// <summary>
        /// x fills the high 32 bits and y is cast to uint so a negative y cannot sign-extend over
        /// x; Pack(1,-1) gives 0x1FFFFFFFF.
        /// </summary>
        private static long Pack(int x, int y) { return ((long)x << 32) | (uint)y; }

        /// <summary>
        /// Linear scan that returns the first non-null entry with the ID, or null.
        /// </summary>
        private static TechProto FindTech(TechProto[] all, int id)
        {
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].ID == id) return all[i];
            }
            return null;
        }

        /// <summary>
        /// Keeps 1210 and 1211 when those items exist and otherwise searches by name. If the first
        /// lens search returns 0, a broader key is tried. When either input still resolves to 0,
        /// the recipe keeps its defaults and only a warning is logged.
        /// </summary>
        private static void ResolveRecipeItems()
        {
            int space = 1210;
            int darkFog = 1211;

            if (SelectItem(space) == null) {
                space = FindItemByName("空间翘曲器", "Space Warper");
            }
            if (SelectItem(darkFog) == null) {
                darkFog = FindItemByName("黑雾引力透镜", "Dark Fog Graviton Lens");
            }
            if (darkFog <= 0) {
                darkFog = FindItemByName("引力透镜", "Graviton Lens");
            }

            if (space > 0 && darkFog > 0)
            {
                _recipe.Items = new[] { space, darkFog };
                _recipe.ItemCounts = new[] { 1, 1 };
                Plugin.Log.LogInfo($"曲率聚焦透镜配方: 空间翘曲器#{space}×1 + 黑雾引力透镜#{darkFog}×1 → 曲率聚焦透镜#8250×1");
            }
            else
            {
                Plugin.Log.LogWarning($"曲率聚焦透镜配方：原料解析失败 warper={space} darkFog={darkFog}");
            }
        }

        /// <summary>
        /// Any exception from Select is treated the same as a missing item.
        /// </summary>
        private static ItemProto SelectItem(int id)
        {
            try { return LDB.items != null ? LDB.items.Select(id) : null; }
            catch { return null; }
        }

        /// <summary>
        /// Skips IDs at or below 0, the lens item itself, and IDs at or above 12000. The first item
        /// whose trimmed name or Name equals any key, ignoring case, is returned at once.
        /// Otherwise, among substring matches, the one with the shortest internal name wins, so
        /// lengths 20 and 12 pick the 12, and on a tie the earlier item is kept. It returns 0 when
        /// nothing matches.
        /// </summary>
        private static int FindItemByName(params string[] keys)
        {
            ItemProto[] all = LDB.items != null ? LDB.items.dataArray : null;
            if (all == null) return 0;
            int best = 0;
            int bestLen = int.MaxValue;
            for (int i = 0; i < all.Length; i++)
            {
                ItemProto p = all[i];
                if (p == null || p.ID <= 0 || p.ID == 8250 || p.ID >= 12000) continue;
                string sn = p.name;
                string dn = p.Name;
                for (int k = 0; k < keys.Length; k++)
                {
                    if (Eq(sn, keys[k]) || Eq(dn, keys[k])) return p.ID;
                }
                for (int k = 0; k < keys.Length; k++)
                {
                    if (Has(sn, keys[k]) || Has(dn, keys[k]))
                    {
                        // A null internal name counts as length 0, so a match found only through
                        // Name beats every other substring match.
                        int len = sn != null ? sn.Length : 0;
                        if (len < bestLen)
                        {
                            bestLen = len;
                            best = p.ID;
                        }
                        break;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Both helpers return false for a null or empty source string.
        /// </summary>
        private static bool Eq(string s, string key) { return !string.IsNullOrEmpty(s) && string.Equals(s.Trim(), key, StringComparison.OrdinalIgnoreCase); }
        private static bool Has(string s, string key) { return !string.IsNullOrEmpty(s) && s.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// An icon already present is left in place; exceptions are logged rather than thrown.
        /// </summary>
        private static void ApplyIcon()
        {
            if (_item == null || _iconRef == null) return;
            try
            {
                if (_iconRef(_item) != null) return;
                if (_icon == null) _icon = BuildIcon();
                if (_icon != null) _iconRef(_item) = _icon;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("挂曲率聚焦透镜图标失败: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the embedded PNG, decodes it, resamples it to 80×80 if needed and wraps it in a
        /// sprite. It returns null when the resource is missing or cannot be decoded.
        /// </summary>
        private static Sprite BuildIcon()
        {
            byte[] bytes = null;

            Assembly asm = typeof(Protos).Assembly;
            const string iconName = "StationTeleport.Assets.lens_icon_80.png";
            using (Stream stream = asm.GetManifestResourceStream(iconName))
            {
                if (stream != null)
                {
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        bytes = ms.ToArray();
                    }
                }
            }

            if (bytes == null)
            {
                // Accepts any resource whose name ends with the file name. The loop stops at the
                // first such name even if its stream comes back null.
                string[] names = asm.GetManifestResourceNames();
                for (int i = 0; i < names.Length; i++)
                {
                    if (!names[i].EndsWith("lens_icon_80.png", StringComparison.OrdinalIgnoreCase)) continue;
                    using (Stream stream = asm.GetManifestResourceStream(names[i]))
                    using (var ms = new MemoryStream())
                    {
                        if (stream != null)
                        {
                            stream.CopyTo(ms);
                            bytes = ms.ToArray();
                        }
                        break;
                    }
                }
            }

            if (bytes == null || bytes.Length == 0)
            {
                Plugin.Log.LogWarning("找不到嵌入图标资源 lens_icon_80.png");
                return null;
            }

            Texture2D decoded = null;
            try
            {
                // The 2×2 size is replaced by the PNG's own dimensions when LoadImage succeeds.
                decoded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(decoded, bytes, false))
                {
                    Plugin.Log.LogWarning("解码曲率聚焦透镜图标 PNG 失败");
                    return null;
                }

                const int size = 80;
                var tex = new Texture2D(size, size, TextureFormat.ARGB32, false)
                {
                    name = "station-teleport-lens-icon",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.HideAndDontSave,
                };
                Color[] src = decoded.GetPixels();
                int sw = decoded.width;
                int sh = decoded.height;
                Color[] dst = new Color[size * size];
                // Pixels are copied as-is only when the image is already 80×80.
                if (sw == size && sh == size)
                {
                    Array.Copy(src, dst, dst.Length);
                }
                else
                {
                    for (int y = 0; y < size; y++)
                    {
                        // Maps each destination pixel centre into source space. With sh=160 and
                        // y=0, sy=0.5, so rows 0 and 1 are blended half and half. With sh=40 and
                        // y=0, sy=-0.25, which clamps to row 0 with fy=0.
                        float sy = (y + 0.5f) / size * sh - 0.5f;
                        int y0 = Mathf.Clamp(Mathf.FloorToInt(sy), 0, sh - 1);
                        int y1 = Mathf.Min(y0 + 1, sh - 1);
                        float fy = Mathf.Clamp01(sy - y0);
                        for (int x = 0; x < size; x++)
                        {
                            float sx = (x + 0.5f) / size * sw - 0.5f;
                            int x0 = Mathf.Clamp(Mathf.FloorToInt(sx), 0, sw - 1);
                            int x1 = Mathf.Min(x0 + 1, sw - 1);
                            float fx = Mathf.Clamp01(sx - x0);
                            Color c00 = src[y0 * sw + x0];
                            Color c10 = src[y0 * sw + x1];
                            Color c01 = src[y1 * sw + x0];
                            Color c11 = src[y1 * sw + x1];
                            dst[y * size + x] = Color.Lerp(Color.Lerp(c00, c10, fx), Color.Lerp(c01, c11, fx), fy);
                        }
                    }
                }
                tex.SetPixels(dst);
                // Uploads without mipmaps and keeps the pixel data readable.
                tex.Apply(false, false);
                var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                sprite.name = "station-teleport-lens-icon";
                // HideAndDontSave keeps the sprite out of scene saves and out of unused-asset
                // unloading; the texture gets the same flag above.
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
            finally
            {
                // The decode texture is destroyed on every exit path, while tex survives because
                // the sprite refers to it.
                if (decoded != null) UnityEngine.Object.Destroy(decoded);
            }
        }

        /// <summary>
        /// Each table is checked in its own try, so a failure on one does not stop the others from
        /// being patched.
        /// </summary>
        private static void EnsureInTables()
        {
            try
            {
                if (_item != null && FindBy<ItemProto>(() => LDB.items.dataArray, (ItemProto p) => p.ID == 8250) == null)
                {
                    AppendProto<ItemProto>(LDB.items, _item, 8250, "物品");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("补物品 proto 失败: " + e.Message); }

            try
            {
                if (_recipe != null && FindBy<RecipeProto>(() => LDB.recipes.dataArray, (RecipeProto p) => p.ID == 360) == null)
                {
                    AppendProto<RecipeProto>(LDB.recipes, _recipe, 360, "配方");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("补配方 proto 失败: " + e.Message); }

            try
            {
                if (_tech != null && FindTech(LDB.techs.dataArray, 1997) == null)
                {
                    AppendProto<TechProto>(LDB.techs, _tech, 1997, "科技");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("补科技 proto 失败: " + e.Message); }
        }

        /// <summary>
        /// The getter runs inside this call, so an exception from a null table surfaces in the
        /// caller's try. The first non-null match is returned.
        /// </summary>
        private static T FindBy<T>(Func<T[]> getter, Func<T, bool> match) where T : Proto
        {
            T[] arr = getter();
            if (arr == null) return null;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] != null && match(arr[i])) return arr[i];
            }
            return null;
        }

        /// <summary>
        /// Grows the array by one and puts the proto at the end. It then looks up the dataIndices
        /// dictionary through reflection, on ProtoSet&lt;T&gt; or its base type, and maps the ID to
        /// the new slot so Select(id) can find it. If the field is missing or not a
        /// Dictionary&lt;int,int&gt;, only the array is updated.
        /// </summary>
        private static void AppendProto<T>(ProtoSet<T> set, T proto, int id, string label) where T : Proto
        {
            int oldLen = set.dataArray.Length;
            Array.Resize(ref set.dataArray, oldLen + 1);
            set.dataArray[oldLen] = proto;

            try
            {
                Type setType = typeof(ProtoSet<T>);
                FieldInfo fi = setType.GetField("dataIndices",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi == null && setType.BaseType != null)
                {
                    fi = setType.BaseType.GetField("dataIndices",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                var dict = fi != null ? fi.GetValue(set) as System.Collections.Generic.Dictionary<int, int> : null;
                if (dict != null) dict[id] = oldLen;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"{label}：补 dataIndices 失败: " + e.Message); }

            Plugin.Log.LogWarning($"{label}：LDBTool PreAdd 未落地，已自行追加进表 id={id} index={oldLen}");
        }

        /// <summary>
        /// Compares by reference. Not found, a null array and a null target all return 0, which
        /// cannot be told apart from a real index 0.
        /// </summary>
        private static int IndexOf<T>(T[] arr, T target) where T : class
        {
            if (arr == null || target == null) return 0;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] == target) return i;
            }
            return 0;
        }

        /// <summary>
        /// Runs once game history exists and only after LayoutTech succeeded. It creates a state
        /// for the research if the history lacks one. An existing locked state is replaced only
        /// when nothing has been uploaded and its hashNeeded differs from the current cost. For
        /// example, a state with hashUploaded 0 and hashNeeded 144000 is rebuilt when GetHashNeeded
        /// now gives another value, while a state with hashUploaded 500 is kept.
        /// </summary>
        public static void EnsureTechState()
        {
            if (!TechOk || _tech == null || GameMain.data == null || GameMain.history == null) return;
            try
            {
                var states = GameMain.history.techStates;
                if (states == null || LDB.techs == null) return;

                // Prefers the table entry and falls back to the cached instance when Select
                // returns null.
                TechProto tp = LDB.techs.Select(_tech.ID) ?? _tech;
                if (tp.ID != 1997 || tp.Items == null || tp.Items.Length == 0) return;

                // Points per level come from the first ItemPoints entry, 10 as defined in
                // Register, or 0 when the array is empty.
                int pointsPerLevel = (tp.ItemPoints != null && tp.ItemPoints.Length > 0) ? tp.ItemPoints[0] : 0;
                long needHash = tp.GetHashNeeded(tp.Level);

                if (!states.ContainsKey(tp.ID))
                {
                    states[tp.ID] = new TechState(false, tp.Level, tp.MaxLevel, 0L, needHash, pointsPerLevel);
                    Plugin.Log.LogInfo($"科技：已补建科技状态 #{tp.ID}（需要 hash={needHash}）");
                    return;
                }

                TechState st = states[tp.ID];
                if (!st.unlocked && st.hashUploaded == 0 && st.hashNeeded != needHash)
                {
                    states[tp.ID] = new TechState(false, tp.Level, tp.MaxLevel, 0L, needHash, pointsPerLevel);
                    Plugin.Log.LogInfo($"科技：修正科技状态 #{tp.ID}（hashNeeded {st.hashNeeded} → {needHash}）");
                }
            }
            catch (Exception e) { if (Plugin.Log != null) Plugin.Log.LogWarning("科技状态兜底失败: " + e.Message); }
        }

        /// <summary>
        /// Each key matches a Name, Description, Desc or Conclusion field set in Register, given as
        /// English then Chinese text. The last key is a UI label that none of these protos
        /// reference.
        /// </summary>
        private static void RegisterStrings()
        {
            ProtoRegistry.RegisterString("StationTeleport.Item.Lens.Name", "Curvature Focusing Lens", "曲率聚焦透镜");
            ProtoRegistry.RegisterString("StationTeleport.Item.Lens.Desc",
                "A focusing lens fused from a Space Warper and a Dark Fog Graviton Lens. It stabilizes and focuses the curvature field around a spatial gateway.\n" +
                "Consumed 1 per teleport: every logistics-station teleport and every planet \"Space Teleport\" from the star map consumes 1 Curvature Focusing Lens.\n" +
                "Crafted in an Assembler (or by hand) from 1 Space Warper + 1 Dark Fog Graviton Lens.",
                "由空间翘曲器与黑雾引力透镜熔合加工而成的聚焦透镜，能稳定折叠并聚焦空间通道周围的曲率场。\n" +
                "【用途】每次启动物流站空间传送消耗 1 个：物流站列表的「传送」按钮、星图里点击星球后的「空间传送」按钮都会消耗。\n" +
                "【制造】在组装机（或手工）用 1 个空间翘曲器 + 1 个黑雾引力透镜加工而成。");

            ProtoRegistry.RegisterString("StationTeleport.Recipe.Lens.Name", "Curvature Focusing Lens", "曲率聚焦透镜");
            ProtoRegistry.RegisterString("StationTeleport.Recipe.Lens.Desc",
                "Process 1 Space Warper and 1 Dark Fog Graviton Lens into 1 Curvature Focusing Lens.",
                "用 1 个空间翘曲器和 1 个黑雾引力透镜加工成 1 个曲率聚焦透镜。");

            ProtoRegistry.RegisterString("StationTeleport.Tech.Lens.Name", "Curvature Focusing Lens", "曲率聚焦透镜");
            ProtoRegistry.RegisterString("StationTeleport.Tech.Lens.Desc",
                "Fold a Space Warper's curvature field through a Dark Fog Graviton Lens so it locks onto a destination before the gateway opens.\n" +
                "Unlocks crafting of the Curvature Focusing Lens: consumed 1 per logistics-station space teleport (station list button or star map planet Space Teleport).",
                "把空间翘曲器的曲率场经由黑雾引力透镜聚焦，使空间通道在开启前就锁定目的地。\n" +
                "解锁「曲率聚焦透镜」的制造配方：每次物流站空间传送消耗 1 个（物流站列表的「传送」按钮 / 星图里点击星球后的「空间传送」都会消耗）。\n\n" +
                "研究材料：粒子矩阵 + 引力矩阵。\n" +
                "制造材料：空间翘曲器 ×1 + 黑雾引力透镜 ×1。");
            ProtoRegistry.RegisterString("StationTeleport.Tech.Lens.Conclusion",
                "Unlocks the Curvature Focusing Lens recipe.",
                "解锁「曲率聚焦透镜」的制造配方。");

            ProtoRegistry.RegisterString("StationTeleport.UI.PlanetTeleport", "Space Teleport", "空间传送");
        }
    }
}
