/*
 * Holds the built-in and user grade tables and answers every grade, role, rule, copy and stacking
 * lookup, asking the user table first and the built-in table second. Init must run first: it
 * parses the embedded defaults, writes them beside the config as a reference, creates the user
 * file from a template when none exists, and loads that file. Each Get call checks the user file's
 * write time at most once per second of unscaled time, and reparses the file when the time has
 * changed. If the read fails, the loaded grades are kept. RateItem combines these lookups with the
 * local player's body and inventory and passes them to Adaptive.Rate when adaptive mode is on.
 */
using System;
using System.IO;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace TierLens
{
    internal static class Grades
    {
        /// <summary>
        /// Section names that GradeTable.Parse compares without regard to case. RulesSection stays
        /// private and is matched by prefix in IsRulesSection.
        /// </summary>
        public const string GeneralSection = "General";
        public const string RolesSection = "Roles";
        public const string CopiesSection = "Copies";
        public const string StackingSection = "Stacking";
        private const string RulesSection = "Rules";
        /// <summary>
        /// The name of the embedded resource for the built-in list. If the resource is absent,
        /// ReadDefaults returns no lines and the defaults table stays empty.
        /// </summary>
        private const string DefaultsResource = "TierLens.grades.default.txt";
        /// <summary>
        /// Written only when grades.txt does not exist, so user edits are never replaced. It ends
        /// with a [General] header, so names added at the bottom apply to every survivor.
        /// </summary>
        private const string UserTemplate =
            "# TierLens: your own grades. Lines here override the built-in grades (see grades.default.txt next to this file).\n" +
            "# Edits are picked up while the game runs.\n" +
            "#\n" +
            "# Format:   ItemName = S, A, B, C or D      ('-' removes the grade)\n" +
            "# Names are internal names, the same ones used in grades.default.txt (e.g. Syringe, Bear, CritGlasses).\n" +
            "#\n" +
            "# [General] applies to every survivor. A survivor section such as [CommandoBody] or [HuntressBody]\n" +
            "# applies only to that survivor, and only while 'Per-survivor lists' is on in the settings.\n" +
            "# Order of lookup: your survivor section, built-in survivor section, your [General], built-in [General].\n" +
            "#\n" +
            "# Adaptive mode changes a grade only when what you hold changes what the item adds:\n" +
            "#   [Roles]  what an item gives and needs:   ItemName = role[:kind] [amount] [once], wants role, scales role\n" +
            "#            kind groups items that count as one for 'distinct' roles (debuff:burn).\n" +
            "#            Only the first role given is scored; the others count toward what you hold.\n" +
            "#            wants = weaker without that role, up to one grade better with plenty of it. scales = useless without it.\n" +
            "#   [Rules]  how a role holds up:             role = cap N / enough N / uncapped, full N, base N, distinct\n" +
            "#            cap = hard limit (crit 100). enough = value falls past N. full = amount that fully feeds wants/scales.\n" +
            "#            base = amount the survivor starts with. distinct = count different items, not copies.\n" +
            "#   [Rules:RailgunnerBody] overrides a rule for one survivor.\n" +
            "#   [Copies] what each copy after the first adds, relative to the first:   ItemName = 0.35\n" +
            "#            1 (the default) for items that scale linearly; Ukulele's extra copies only add targets, so 0.35.\n" +
            "#   [Stacking] what one copy adds relative to having none, for the best pick only:   ItemName = 0.75\n" +
            "#            Copies add to each other but different items multiply, so the next copy of an item worth 'step'\n" +
            "#            counts 1 / (1 + step x copies held). Default 0.15; 0 for items that multiply per copy (Shaped Glass).\n" +
            "# The built-in roles and rules are at the end of grades.default.txt. Roles not listed in [Rules] never drop.\n" +
            "#\n" +
            "# Examples (remove the # to use them):\n" +
            "# [General]\n" +
            "# Syringe = A\n" +
            "#\n" +
            "# [CommandoBody]\n" +
            "# Crowbar = S\n" +
            "#\n" +
            "# [Roles]\n" +
            "# Feather = jumps\n" +
            "#\n" +
            "# [Rules]\n" +
            "# jumps = enough 2\n\n" +
            "[General]\n";

        private static ManualLogSource log;
        private static string userPath;
        /// <summary>
        /// The write time at the last successful parse; any other time on disk causes a reload.
        /// </summary>
        private static DateTime userStamp;
        /// <summary>
        /// The unscaled time before which ReloadIfChanged returns without touching the disk.
        /// </summary>
        private static float nextReloadCheck;
        /// <summary>
        /// Both tables start empty, so lookups made before Init find nothing instead of failing.
        /// </summary>
        private static GradeTable defaults = new GradeTable();
        private static GradeTable user = new GradeTable();
        /// <summary>
        /// Set while reads keep failing, so only the first failure in a run is logged; the next
        /// successful load clears it.
        /// </summary>
        private static bool readFailing;

        public static void Init(string configDir, ManualLogSource logger)
        {
            log = logger;
            Directory.CreateDirectory(configDir);
            userPath = Path.Combine(configDir, "grades.txt");

            string[] lines = ReadDefaults();
            // The same lines are parsed and written out, so the reference file always matches what
            // is in use.
            defaults = GradeTable.Parse(lines, "built-in grades", log);
            // Reference copy of the built-in grades, rewritten at every start.
            File.WriteAllLines(Path.Combine(configDir, "grades.default.txt"), lines);

            // An existing grades.txt is left as it is.
            if (!File.Exists(userPath)) File.WriteAllText(userPath, UserTemplate);
            LoadUser();
        }

        private static string[] ReadDefaults()
        {
            using (var stream = typeof(Grades).Assembly.GetManifestResourceStream(DefaultsResource))
            {
                if (stream == null)
                {
                    log.LogError(DefaultsResource + " is missing from the DLL; only your own grades.txt is used.");
                    return new string[0];
                }
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd().Replace("\r\n", "\n").Split('\n');
            }
        }

        private static bool LoadUser()
        {
            try
            {
                // The stamp is read before the contents. If the file is written during the read,
                // the stored stamp is older than the file, and the next check loads it again.
                DateTime stamp = File.GetLastWriteTimeUtc(userPath);
                user = GradeTable.Parse(File.ReadAllLines(userPath), userPath, log);
                // The table and stamp change only after both the read and Parse succeed. After a
                // failure both stay as they were, so the unchanged stamp makes the next check
                // retry.
                userStamp = stamp;
                readFailing = false;
                return true;
            }
            catch (Exception e)
            {
                if (!readFailing) log.LogError("Could not read " + userPath + ", keeping the grades already loaded: " + e.Message);
                readFailing = true;
                return false;
            }
        }

        public static void ReloadIfChanged()
        {
            // userPath is null until Init has run.
            if (userPath == null || Time.unscaledTime < nextReloadCheck) return;
            // The next check is scheduled whatever the outcome below. A check at 10.2 s blocks
            // further checks until 11.2 s.
            nextReloadCheck = Time.unscaledTime + 1f;
            // An IOException while reading the write time skips this round only.
            try { if (File.GetLastWriteTimeUtc(userPath) == userStamp) return; }
            catch (IOException) { return; }
            if (!LoadUser()) return;
            // Names are checked after each reload so typos in the fresh edit are reported.
            ValidateNames();
            log.LogInfo("Reloaded grades.txt");
        }

        // Grade for an item while playing bodyName; Grade.None when the item is not in the list.
        public static Grade Get(string itemName, string bodyName)
        {
            // Returns before any reload check for a missing name.
            if (string.IsNullOrEmpty(itemName)) return Grade.None;
            ReloadIfChanged();
            Grade grade;
            // Body sections are used only when the per-survivor setting is on and a body is known.
            // A built-in body entry therefore beats the user's [General] entry.
            if (Plugin.PerSurvivor.Value && bodyName != null)
            {
                if (user.TryGet(bodyName, itemName, out grade)) return grade;
                if (defaults.TryGet(bodyName, itemName, out grade)) return grade;
            }
            if (user.TryGet(GeneralSection, itemName, out grade)) return grade;
            if (defaults.TryGet(GeneralSection, itemName, out grade)) return grade;
            return Grade.None;
        }

        // "Rules" applies to every survivor, "Rules:CommandoBody" to one.
        public static bool IsRulesSection(string section, out string body)
        {
            body = null;
            // "Rules" and "Rules:" give body "". "Rules:CommandoBody" gives "CommandoBody".
            // "RulesX" returns false because what follows is neither empty nor ':'.
            if (!section.StartsWith(RulesSection, StringComparison.OrdinalIgnoreCase)) return false;
            string rest = section.Substring(RulesSection.Length).Trim();
            if (rest.Length == 0) body = "";
            else if (rest[0] == ':') body = rest.Substring(1).Trim();
            return body != null;
        }

        private static float CopyValueOf(string itemName)
        {
            float value;
            if (user.TryGetCopyValue(itemName, out value)) return value;
            // An item listed in neither table counts its extra copies at 1, the same as the first.
            return defaults.TryGetCopyValue(itemName, out value) ? value : 1f;
        }
        private static float StackStepOf(string itemName)
        {
            float value;
            if (user.TryGetStackStep(itemName, out value)) return value;
            // Items listed in neither table use a step of 0.15.
            return defaults.TryGetStackStep(itemName, out value) ? value : Adaptive.DefaultStackStep;
        }

        private static ItemRoles RolesOf(string itemName)
        {
            ItemRoles roles;
            // A user [Roles] entry replaces the built-in entry for that item as a whole; the two
            // are not merged.
            if (user.TryGetRoles(itemName, out roles)) return roles;
            return defaults.TryGetRoles(itemName, out roles) ? roles : null;
        }

        /// <summary>
        /// Order: user body rules, built-in body rules, user [Rules], built-in [Rules], then
        /// RoleRule.Default.
        /// </summary>
        private static RoleRule RuleOf(string role, string bodyName)
        {
            RoleRule rule;
            if (bodyName != null)
            {
                if (user.TryGetRule(bodyName, role, out rule)) return rule;
                if (defaults.TryGetRule(bodyName, role, out rule)) return rule;
            }
            if (user.TryGetRule("", role, out rule)) return rule;
            return defaults.TryGetRule("", role, out rule) ? rule : RoleRule.Default;
        }

        // A pickup's rating. 'heldOffset' -1 while that pickup is in the inventory, 0 for one being offered.
        public static Rating RateItem(ItemDef def, int heldOffset = 0)
        {
            // Unity's bool conversion also treats a destroyed ItemDef as absent.
            if (!def) return Rating.None;
            var body = CurrentBody();
            string bodyName = BodyName(body);
            var grade = Get(def.name, bodyName);
            // Ungraded items, and every item outside adaptive mode, get the list grade without any
            // inventory work.
            if (grade == Grade.None || Plugin.Mode.Value != GradeMode.Adaptive) return Rating.Static(grade);

            var inventory = LocalUserManager.GetFirstLocalUser()?.cachedMaster?.inventory;
            // With 2 copies held and heldOffset -1, held is 1, meaning copies besides this one.
            // With 0 held, the result is clamped at 0. With no local master, held is 0.
            int held = inventory ? Math.Max(0, inventory.GetItemCountPermanent(def.itemIndex) + heldOffset) : 0;
            // An item already in the inventory is left out of what it is rated against.
            var holds = HoldingsOf(inventory, body, heldOffset < 0 ? def.itemIndex : ItemIndex.None);
            // Each rule is looked up only when Adaptive.Rate asks for it, using the body name
            // captured here.
            var rating = Adaptive.Rate(grade, RolesOf(def.name), role => RuleOf(role, bodyName), holds, held, CopyValueOf(def.name), StackStepOf(def.name));
            // Items graded above their [General] grade come first; the rest keep the built-in [General] order.
            rating.Rank = grade > Get(def.name, null) ? -1 : defaults.RankOf(def.name);
            return rating;
        }

        // Kind comes from the roles list; items without a kind count on their own.
        private static Holdings HoldingsOf(Inventory inventory, CharacterBody body, ItemIndex lessOne)
        {
            var holds = new Holdings();
            // Crit is added even without an inventory: baseCrit plus levelCrit per level above 1.
            // Base 1 with 0.5 per level at level 3 gives 1 + 0.5 × 2 = 2.
            if (body) holds.Add("crit", body.baseCrit + body.levelCrit * Math.Max(0f, body.level - 1f), null);

            if (!inventory) return holds;

            // Own and built-in roles can name different items; each item counts once.
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The user table is walked first. Each item is counted once, and RolesOf again prefers
            // the user entry.
            foreach (var table in new[] { user, defaults })
            {
                foreach (string item in table.RoleItems)
                {
                    if (!seen.Add(item)) continue;
                    // Names missing from the item catalog add nothing.
                    ItemIndex index = ItemCatalog.FindItemIndex(item);
                    if (index == ItemIndex.None) continue;
                    // Removes one copy of the item being rated, so holding a single copy gives 0
                    // and the item is skipped.
                    int count = inventory.GetItemCountPermanent(index) - (index == lessOne ? 1 : 0);
                    if (count <= 0) continue;
                    // RolesOf never returns null here because the item came from a roles list. A
                    // "once" role adds its amount once whatever the count; others multiply it, so
                    // 0.5 × 3 copies gives 1.5. The kind defaults to the item name, so different
                    // items stay separate.
                    foreach (var give in RolesOf(item).Gives)
                        if (give.Once) holds.Add(give.Role, give.Amount, give.Kind ?? item);
                        else holds.Add(give.Role, give.Amount * count, give.Kind ?? item);
                }
            }
            return holds;
        }

        public static Rating RateEquipment(EquipmentDef def)
        {
            // Equipment always gets its list grade; adaptive mode never changes it.
            return def ? Rating.Static(Get(def.name, BodyName(CurrentBody()))) : Rating.None;
        }

        public static Rating RatePickup(PickupIndex index, int heldOffset = 0)
        {
            var def = PickupCatalog.GetPickupDef(index);
            if (def == null) return Rating.None;
            // A pickup that is neither an item nor equipment gets Rating.None.
            if (def.itemIndex != ItemIndex.None) return RateItem(ItemCatalog.GetItemDef(def.itemIndex), heldOffset);
            if (def.equipmentIndex != EquipmentIndex.None) return RateEquipment(EquipmentCatalog.GetEquipmentDef(def.equipmentIndex));
            return Rating.None;
        }

        /// <summary>
        /// With no local user or body the result is null, and lookups fall back to [General] only.
        /// </summary>
        private static CharacterBody CurrentBody() { return LocalUserManager.GetFirstLocalUser()?.cachedBody; }
        private static string BodyName(CharacterBody body) { return body ? BodyCatalog.GetBodyName(body.bodyIndex) : null; }

        // An unknown name never matches anything, so a typo would look like no grade at all.
        public static void ValidateNames()
        {
            // While the item catalog is still empty every name would look unknown, so nothing is
            // checked.
            if (ItemCatalog.itemCount == 0) return;
            Validate(defaults, "built-in grades");
            Validate(user, userPath);
        }

        private static void Validate(GradeTable table, string source)
        {
            foreach (var section in table.Sections)
            {
                // A grade section must be [General] or a known body name.
                if (!section.Key.Equals(GeneralSection, StringComparison.OrdinalIgnoreCase) && BodyCatalog.FindBodyIndex(section.Key) == BodyIndex.None)
                    log.LogWarning(source + ": unknown survivor section [" + section.Key + "] (use body names like CommandoBody)");
                // Grade sections may name equipment, but the roles, copies and stacking lists
                // below accept items only.
                foreach (var item in section.Value.Keys)
                    if (ItemCatalog.FindItemIndex(item) == ItemIndex.None && EquipmentCatalog.FindEquipmentIndex(item) == EquipmentIndex.None)
                        log.LogWarning(source + ": unknown item or equipment '" + item + "' in [" + section.Key + "]");
            }
            foreach (string item in table.RoleItems)
                if (ItemCatalog.FindItemIndex(item) == ItemIndex.None) log.LogWarning(source + ": unknown item '" + item + "' in [" + Grades.RolesSection + "]");
            foreach (string item in table.CopyItems)
                if (ItemCatalog.FindItemIndex(item) == ItemIndex.None) log.LogWarning(source + ": unknown item '" + item + "' in [" + Grades.CopiesSection + "]");
            foreach (string item in table.StackingItems)
                if (ItemCatalog.FindItemIndex(item) == ItemIndex.None) log.LogWarning(source + ": unknown item '" + item + "' in [" + Grades.StackingSection + "]");
            // The "" key belongs to plain [Rules] and needs no body.
            foreach (string body in table.RuleSurvivors)
                if (body.Length > 0 && BodyCatalog.FindBodyIndex(body) == BodyIndex.None) log.LogWarning(source + ": unknown survivor section [" + Grades.RulesSection + ":" + body + "]");
        }
    }
}
