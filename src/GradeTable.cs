/*
 * Parses one grade text into lookup tables. A bracketed header line switches the current section,
 * and each later "name = value" line is sent, by that section, to roles, copy values, stacking
 * steps, per-body role rules, or a per-section grade. A bad line is logged with its source and
 * position and then skipped, so one typo never stops the load. Every dictionary ignores case, and
 * only Parse ever writes to them, so a table stays fixed once Parse returns. Grades keeps one
 * table for the built-in list and one for the user file, and asks them in turn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;

namespace TierLens
{
    // Grades from one text file. Lines are "ItemName = S"; "-" means no grade; "#" starts a comment.
    // Sections: [General] for every survivor, [BodyName] (e.g. [CommandoBody]) for one survivor.
    // Copies and Stacking give numbers; Roles lists what an item gives and needs;
    // Rules[:BodyName] holds the roles' thresholds.
    internal sealed class GradeTable
    {
        /// <summary>
        /// Maps a section name to its item grades; [General] and every [BodyName] section share
        /// this one map.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Grade>> sections = new Dictionary<string, Dictionary<string, Grade>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ItemRoles> roles = new Dictionary<string, ItemRoles>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> copies = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, float> steps = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds each item's first position in [General], counting from 0. A repeated name keeps
        /// that first position, while its grade takes the later line's value.
        /// </summary>
        private readonly Dictionary<string, int> order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a body name to its role rules; the key "" holds the plain [Rules] section.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, RoleRule>> rules = new Dictionary<string, Dictionary<string, RoleRule>>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<KeyValuePair<string, Dictionary<string, Grade>>> Sections { get { return sections; } }
        public IEnumerable<string> RoleItems { get { return roles.Keys; } }
        public IEnumerable<string> CopyItems { get { return copies.Keys; } }
        public IEnumerable<string> StackingItems { get { return steps.Keys; } }
        public bool TryGetCopyValue(string item, out float value) { return copies.TryGetValue(item, out value); }
        public bool TryGetStackStep(string item, out float value) { return steps.TryGetValue(item, out value); }

        // Position in this table's [General] list. int.MaxValue if unlisted.
        public int RankOf(string item) { int rank; return order.TryGetValue(item, out rank) ? rank : int.MaxValue; }

        public IEnumerable<string> RuleSurvivors { get { return rules.Keys; } }

        public bool TryGetRoles(string item, out ItemRoles found) { return roles.TryGetValue(item, out found); }

        // body may be null: only "" (for everyone) applies then.
        public bool TryGetRule(string body, string role, out RoleRule rule)
        {
            // Assigned first so the out value is null whenever the body has no rules or the role
            // is absent.
            rule = null;
            Dictionary<string, RoleRule> forBody;
            return rules.TryGetValue(body ?? "", out forBody) && forBody.TryGetValue(role, out rule);
        }

        public static GradeTable Parse(IEnumerable<string> lines, string source, ManualLogSource log)
        {
            var table = new GradeTable();
            // Lines before any header count as [General].
            string section = Grades.GeneralSection;
            int number = 0;
            foreach (var raw in lines)
            {
                // Counts every raw line, blank and comment lines included, so the position given
                // in a warning matches the place in the file.
                number++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // A header replaces the section for all following lines. Its name is trimmed but
                // otherwise kept, so "[ Rules:CommandoBody ]" gives "Rules:CommandoBody".
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                // Requiring separator > 0 rejects both a missing '=' and a line that starts with
                // '='. In those cases item and value are null, and each branch below logs a
                // warning instead of storing. For "Syringe = A", item is "Syringe" and value is "
                // A".
                int separator = line.IndexOf('=');
                string item = separator > 0 ? line.Substring(0, separator).Trim() : null;
                string value = separator > 0 ? line.Substring(separator + 1) : null;

                // The named sections are tested in this order. Any section that matches none of
                // them, including [RulesX], falls through to grades.
                if (section.Equals(Grades.RolesSection, StringComparison.OrdinalIgnoreCase))
                {
                    ItemRoles rolesOf;
                    if (item != null && Adaptive.TryParseRoles(value, out rolesOf)) table.roles[item] = rolesOf;
                    else log.LogWarning(source + " line " + number + ": expected 'ItemName = role [amount] [once], wants role, scales role', got '" + line + "'");
                    continue;
                }

                if (section.Equals(Grades.CopiesSection, StringComparison.OrdinalIgnoreCase))
                {
                    float copyValue;
                    // The && chain stops at item != null, so value.Trim() never runs on a null
                    // value. A parsed NaN fails both range comparisons and is rejected like "3".
                    if (item != null && float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out copyValue) && copyValue >= 0f && copyValue <= 2f) table.copies[item] = copyValue;
                    else log.LogWarning(source + " line " + number + ": expected 'ItemName = 0.5' (value of each extra copy, 0 to 2), got '" + line + "'");
                    continue;
                }

                if (section.Equals(Grades.StackingSection, StringComparison.OrdinalIgnoreCase))
                {
                    float step;
                    // Same checks as [Copies], with a range of 0 to 10. A repeated item keeps the
                    // last valid line.
                    if (item != null && float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out step) && step >= 0f && step <= 10f) table.steps[item] = step;
                    else log.LogWarning(source + " line " + number + ": expected 'ItemName = 0.75' (what one copy adds, 0 to 10), got '" + line + "'");
                    continue;
                }

                string rulesFor;
                // rulesFor is "" for [Rules] and the body name for [Rules:BodyName].
                if (Grades.IsRulesSection(section, out rulesFor))
                {
                    RoleRule rule;
                    if (item != null && Adaptive.TryParseRule(value, out rule))
                    {
                        Dictionary<string, RoleRule> forBody;
                        // The inner map is created on the first valid rule for that body.
                        if (!table.rules.TryGetValue(rulesFor, out forBody)) table.rules[rulesFor] = forBody = new Dictionary<string, RoleRule>(StringComparer.OrdinalIgnoreCase);
                        forBody[item] = rule;
                    }
                    else log.LogWarning(source + " line " + number + ": expected 'role = uncapped / cap N / enough N, full N, base N, distinct', got '" + line + "'");
                    continue;
                }

                Grade grade;
                // The grade is parsed from the raw text after '=', and GradeStyle.TryParse does
                // its own trimming or rejection.
                if (separator <= 0 || !GradeStyle.TryParse(line.Substring(separator + 1), out grade))
                {
                    log.LogWarning(source + " line " + number + ": expected 'ItemName = S/A/B/C/D' (or '-' for no grade), got '" + line + "'");
                    continue;
                }
                Dictionary<string, Grade> forSection;
                // Section maps are created lazily, so a header with no valid grade lines leaves no
                // entry.
                if (!table.sections.TryGetValue(section, out forSection)) table.sections[section] = forSection = new Dictionary<string, Grade>(StringComparer.OrdinalIgnoreCase);
                forSection[item] = grade;
                // Order is recorded only for [General]. Lines Syringe, Bear, Syringe give Syringe
                // 0 and Bear 1.
                if (section.Equals(Grades.GeneralSection, StringComparison.OrdinalIgnoreCase) && !table.order.ContainsKey(item)) table.order[item] = table.order.Count;
            }
            return table;
        }

        // False if this section has no entry for the item.
        public bool TryGet(string section, string item, out Grade grade)
        {
            grade = Grade.None;
            Dictionary<string, Grade> entries;
            // Checking section != null first keeps a null section from reaching TryGetValue, which
            // throws on a null key.
            return section != null && sections.TryGetValue(section, out entries) && entries.TryGetValue(item, out grade);
        }
    }
}
