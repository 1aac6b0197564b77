/*
 * Sets up the mod when BepInEx loads it. It binds every setting to the BepInEx config file, loads
 * the grade files and checks the names in them once the game has loaded. It then applies the
 * Harmony patches and, if Risk Of Options is installed, shows the same settings in its menu. The
 * config entries must be bound before the patches and Risk Of Options read them.
 * ShowInLookingGlass is bound only when LookingGlass is present, so it can be null.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;

namespace TierLens
{
    /// <summary>
    /// Soft dependencies do not require LookingGlass or Risk Of Options, but when they are
    /// installed BepInEx loads them first. That makes the Chainloader checks in Awake reliable.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(LookingGlassGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(RiskOfOptionsCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.Torvitia.TierLens";
        public const string Name = "TierLens";
        public const string Version = "0.4.0";
        private const string LookingGlassGuid = "droppod.lookingglass";

        /// <summary>
        /// Static so code without a Plugin instance can log through this plugin's source.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Static entries are read through Value, which follows later changes made in the file or
        /// the options menu.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> PerSurvivor;
        internal static ConfigEntry<GradeMode> Mode;
        internal static ConfigEntry<bool> HighVisibility;
        internal static ConfigEntry<BestPickMarker> BestPick;
        internal static ConfigEntry<bool> ShowLetter;
        internal static ConfigEntry<bool> ShowBorder;
        internal static ConfigEntry<bool> ShowInPicker;
        internal static ConfigEntry<bool> ShowInInspect;
        internal static ConfigEntry<bool> ShowOnPickup;
        /// <summary>
        /// Stays null unless LookingGlass is installed; every reader must check it.
        /// </summary>
        internal static ConfigEntry<bool> ShowInLookingGlass;

        private void Awake()
        {
            Log = Logger;

            // Bind reads the saved value or writes the default. Section plus key is the entry's
            // identity, so renaming either resets the player's choice.
            Enabled = Config.Bind("General", "Enabled", true,
                "Show item grades.");
            PerSurvivor = Config.Bind("General", "Per-survivor lists", true,
                "Use the grade list for the survivor you are playing. Off: everyone uses the [General] list.");
            Mode = Config.Bind("General", "Mode", GradeMode.Adaptive,
                "Adaptive: grades follow what you hold (hard caps such as 100% crit, roles you have enough of, synergies that need another item), and menus mark the best choice. Static: always the list grade.");
            ShowLetter = Config.Bind("Display", "Grade letter", true,
                "Show the grade letter in the corner of item icons.");
            ShowBorder = Config.Bind("Display", "Grade border", false,
                "Draw a border in the grade's color around item icons. Off by default: it competes with the rarity colors.");
            HighVisibility = Config.Bind("Display", "High visibility", false,
                "Thicker border and a larger letter.");
            BestPick = Config.Bind("Display", "Best pick marker",
                BestPickMarker.PulsingOutline,
                "Adaptive mode: how the best choice in the Command menu and other item choice menus is marked (in the scrapper, in red, the item worth least to keep).");
            ShowInPicker = Config.Bind("Where", "Command and picker menus", true,
                "Grades in the Artifact of Command menu and other item choice menus.");
            ShowInInspect = Config.Bind("Where", "Inspect panel", true,
                "Grade on the icon when you inspect an item (Tab on ground items, multishops and printers).");
            ShowOnPickup = Config.Bind("Where", "Pickup popup", true,
                "Grade on the icon of the popup when you pick an item up.");

            // Same id as the soft dependency above, so a loaded LookingGlass is already listed
            // here.
            bool lg = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(LookingGlassGuid);
            if (lg)
            {
                // Bound only when LookingGlass is present, so the config file has no such line
                // otherwise.
                ShowInLookingGlass = Config.Bind("Where", "LookingGlass tooltips", true,
                    "A 'TierLens: S' line at the top of LookingGlass item tooltips.");
            }

            // A failure here is logged instead of thrown, so the patches below are still applied.
            try
            {
                // Grade files live in a TierLens folder under the BepInEx config folder.
                Grades.Init(Path.Combine(Paths.ConfigPath, Name), Log);
            }
            catch (System.Exception e)
            {
                Log.LogError($"Could not set up the grade files: {e}");
            }
            // Survivors load after the plugins, so wait for the game's data before
            // checking the names in the config files.
            RoR2Application.onLoad += Grades.ValidateNames;

            // The Harmony id is the plugin Guid.
            var harmony = new Harmony(Guid);
            // Applies every patch declared in the Patches class.
            harmony.CreateClassProcessor(typeof(Patches)).Patch();
            // LookingGlass patches are applied separately, and only when it is installed.
            if (lg) Patches.PatchLookingGlass(harmony);
            // GetPatchedMethods counts every method this Harmony instance has patched, the
            // LookingGlass ones included.
            Log.LogInfo($"Loaded. Patched {harmony.GetPatchedMethods().Count()} methods. " +
                        $"LookingGlass {(lg ? "found" : "not installed")}.");

            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(RiskOfOptionsCompat.Guid))
            {
                // Any exception from Register, such as Risk Of Options types failing to load, only
                // logs a warning; the config file still works.
                try { RiskOfOptionsCompat.Register(); }
                catch (System.Exception e)
                { Log.LogWarning($"Could not add Risk Of Options settings, use the config file instead: {e.Message}"); }
            }
        }
    }

    // Optional: the settings appear in the Risk of Options menu when it is installed.
    internal static class RiskOfOptionsCompat
    {
        public const string Guid = "com.rune580.riskofoptions";

        // Kept in its own method so the jit does not hit Risk of Options types
        // when the mod is not installed.
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Register()
        {
            RiskOfOptions.ModSettingsManager.SetModDescription(
                "Letter grades (S to D) for items in the Command menu, the inspect panel, pickup popups and LookingGlass tooltips. Edit your own grades in BepInEx/config/TierLens/grades.txt.",
                Plugin.Guid, Plugin.Name);
            AddCheckBox(Plugin.Enabled);
            // The enum settings use ChoiceOption; all the bool settings get check boxes.
            RiskOfOptions.ModSettingsManager.AddOption(
                new RiskOfOptions.Options.ChoiceOption(Plugin.Mode),
                Plugin.Guid, Plugin.Name);
            RiskOfOptions.ModSettingsManager.AddOption(
                new RiskOfOptions.Options.ChoiceOption(Plugin.BestPick),
                Plugin.Guid, Plugin.Name);
            // ShowInLookingGlass is in this list even when it was never bound, hence the null
            // check below.
            foreach (var entry in new[]
            {
                Plugin.PerSurvivor, Plugin.ShowLetter, Plugin.ShowBorder, Plugin.HighVisibility,
                Plugin.ShowInPicker, Plugin.ShowInInspect, Plugin.ShowOnPickup, Plugin.ShowInLookingGlass
            })
            {
                if (entry != null) AddCheckBox(entry);
            }
            var icon = LoadIcon();
            // Unity's bool conversion treats a null or destroyed sprite as false, so a missing
            // icon is skipped.
            if (icon) RiskOfOptions.ModSettingsManager.SetModIcon(icon, Plugin.Guid, Plugin.Name);
        }

        private static void AddCheckBox(ConfigEntry<bool> entry)
        {
            RiskOfOptions.ModSettingsManager.AddOption(
                new RiskOfOptions.Options.CheckBoxOption(entry),
                Plugin.Guid, Plugin.Name);
        }

        private static UnityEngine.Sprite LoadIcon()
        {
            // The manifest resource name must match exactly; an unknown name gives a null stream.
            using (var stream = typeof(RiskOfOptionsCompat).Assembly
                .GetManifestResourceStream("icon.png"))
            {
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                // The 2x2 size does not matter; LoadImage resizes the texture to the image.
                var texture = new UnityEngine.Texture2D(2, 2);
                // LoadImage returns false for bytes it cannot decode, and then no icon is set.
                if (!UnityEngine.ImageConversion.LoadImage(texture, bytes)) return null;
                // The sprite covers the whole texture with a centered pivot.
                return UnityEngine.Sprite.Create(texture,
                    new UnityEngine.Rect(0, 0, texture.width, texture.height),
                    new UnityEngine.Vector2(0.5f, 0.5f));
            }
        }
    }
}
