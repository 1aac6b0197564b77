/*
 * Stand-ins for the two optional mods the plug-in talks to: Risk Of Options, the in-game settings
 * menu, and LookingGlass, which writes item tooltips. Risk Of Options keeps what each mod gave it
 * by mod GUID so the host can show that mod's menu; LookingGlass builds a plain tooltip.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace RiskOfOptions
{
    /// <summary>
    /// Each mod's menu: its description, its options in the order added, and its icon.
    /// </summary>
    public static class ModSettingsManager
    {
        public static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>();
        public static readonly Dictionary<string, List<Options.BaseOption>> OptionsOf = new Dictionary<string, List<Options.BaseOption>>();
        public static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        public static void SetModDescription(string description, string modGuid, string modName) { Descriptions[modGuid] = description; }
        public static void SetModIcon(Sprite icon, string modGuid, string modName) { Icons[modGuid] = icon; }

        public static void AddOption(Options.BaseOption option, string modGuid, string modName)
        {
            if (!OptionsOf.TryGetValue(modGuid, out var list)) OptionsOf[modGuid] = list = new List<Options.BaseOption>();
            list.Add(option);
        }
    }
}

namespace RiskOfOptions.Options
{
    /// <summary>
    /// A menu control bound to one config entry.
    /// </summary>
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry)
        {
            Entry = entry;
        }

        public ConfigEntryBase Entry { get; }
    }

    /// <summary>A drop-down over an enum setting's values.</summary>
    public sealed class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase entry) : base(entry)
        {
        }
    }

    public sealed class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> entry) : base(entry)
        {
        }
    }
}

namespace LookingGlass.ItemStatsNameSpace
{
    public static class ItemStats
    {
        /// <summary>
        /// An item's tooltip: its name and the stack it describes, one more when withOneMore.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetItemDescription(ItemDef itemDef, int newItemCount, CharacterMaster master, bool withOneMore)
        {
            int stack = newItemCount + (withOneMore ? 1 : 0);
            return itemDef.nameToken + " (" + stack + (stack == 1 ? " stack)" : " stacks)");
        }
    }
}
