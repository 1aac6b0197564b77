/*
 * The host of the plug-in: what BepInEx and the game would do, through the stand-ins in stubs/.
 * Start loads the plug-in as BepInEx does and fills the game's catalogs from Content before the
 * game's onLoad; Run plays one game event a line and prints what the player would see.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using LookingGlass.ItemStatsNameSpace;
using RiskOfOptions;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TierLens.Example
{
    /// <summary>
    /// Builds a small game around the plug-in and replays events against it. Start must run once,
    /// before any Run, because Run's handlers use the master, panels and notification it creates
    /// without checking for null. Run turns a command line into a verb and its arguments and sends
    /// them to one handler. Each handler changes the shared inventory, a panel or the popup, then
    /// prints the icon tree the player would see through Print. Print keeps that printer so "frame"
    /// can print the same view again once the clock has moved.
    /// </summary>
    public static class Host
    {
        /// <summary>The game's content: every name the built-in list uses, and Pearl, which no list grades.</summary>
        public static readonly string[] Items =
        {
            "Syringe", "Bear", "CritGlasses", "Hoof", "Crowbar", "StickyBomb", "BleedOnHit", "Feather", "Mushroom",
            "BossDamageBonus", "IgniteOnKill", "Tooth", "Medkit", "SecondarySkillMagazine", "FlatHealth", "HealWhileSafe",
            "Firework", "ChainLightning", "Missile", "AttackSpeedOnCrit", "HealOnCrit", "FireRing", "IceRing", "Infusion",
            "DeathMark", "Phasing", "SlowOnHit", "Thorns", "Behemoth", "Clover", "Dagger", "AlienHead", "BounceNearby",
            "Icicle", "ExtraLife", "ShockNearby", "LunarDagger", "ShieldOnly", "Pearl"
        };
        /// <summary>
        /// The catalogs number names by array position, so an entry's place here is its index;
        /// "body" looks survivors up in Bodies the same way.
        /// </summary>
        public static readonly string[] Equipment = { "BFG", "Blackhole", "CommandMissile", "CritOnUse", "Fruit", "Meteor", "Recycle" };
        public static readonly string[] Bodies = { "CommandoBody", "HuntressBody", "MageBody", "RailgunnerBody" };

        public static CharacterMaster Master { get; private set; }
        public static PickupPickerPanel CommandPanel { get; private set; }
        public static PickupPickerPanel ScrapperPanel { get; private set; }
        public static InspectPanelController InspectPanel { get; private set; }
        public static GenericNotification Notification { get; private set; }

        /// <summary>
        /// The printer of the last command that drew icons, replayed by "frame". Commands that
        /// print only text leave it unchanged, and it stays null until the first drawing command,
        /// so "frame" then prints only the time.
        /// </summary>
        private static Action<TextWriter> lastPrint;

        public static void Start(string gameDir, bool lookingGlass, bool riskOfOptions)
        {
            // BepInEx's part: its config folder, the other installed plug-ins, then this one.
            Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");
            // An entry under a mod's GUID makes that mod appear installed. Without the flag no
            // entry is written, and entries already in this static dictionary are never removed.
            if (lookingGlass) Chainloader.PluginInfos["droppod.lookingglass"] = new BepInPlugin("droppod.lookingglass", "LookingGlass", "1.0.0");
            if (riskOfOptions) Chainloader.PluginInfos["com.rune580.riskofoptions"] = new BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0");
            // Adding the component runs the BaseUnityPlugin constructor, which opens
            // BepInEx/config/<guid>.cfg under ConfigPath. ConfigPath must therefore be set on the
            // line above first.
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            // The game's part: its content, the player and the menus the events open.
            ItemCatalog.SetItemDefs(Items.Select(n => new ItemDef { name = n, nameToken = "ITEM_" + n.ToUpperInvariant() + "_NAME" }).ToArray());
            // Each nameToken is built from the name in upper case, so "Fruit" gets
            // "EQUIPMENT_FRUIT_NAME"; SetEquipmentDefs then numbers the defs 0 to 6.
            EquipmentCatalog.SetEquipmentDefs(Equipment.Select(n => new EquipmentDef { name = n, nameToken = "EQUIPMENT_" + n.ToUpperInvariant() + "_NAME" }).ToArray());
            BodyCatalog.SetBodyNames(Bodies);
            // Init copies both catalogs, so it must follow them. Items come first: Syringe is
            // pickup 0, and BFG, after the 39 items, is pickup 39.
            PickupCatalog.Init();
            Master = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
            Master.inventory = Master.gameObject.AddComponent<Inventory>();
            // The local user gets the master now; its body stays unset until a "body" command.
            LocalUserManager.AddUser(new LocalUser { cachedMaster = Master });
            CommandPanel = Picker("CommandPickerPanel", false);
            // The two pickers differ only in the ScrapperController added to this one's controller
            // object.
            ScrapperPanel = Picker("ScrapperPickerPanel", true);
            InspectPanel = new GameObject("InspectPanel", typeof(RectTransform)).AddComponent<InspectPanelController>();
            Notification = new GameObject("GenericNotification", typeof(RectTransform)).AddComponent<GenericNotification>();
            // Fired last, once content, player and panels exist; with no subscriber the null check
            // makes it do nothing.
            RoR2Application.onLoad?.Invoke();
        }

        private static PickupPickerPanel Picker(string name, bool scrapper)
        {
            // "ScrapperPickerPanel" names its controller "ScrapperPickerController".
            var controller = new GameObject(name.Replace("Panel", "Controller")).AddComponent<PickupPickerController>();
            if (scrapper) controller.gameObject.AddComponent<ScrapperController>();
            var panel = new GameObject(name, typeof(RectTransform)).AddComponent<PickupPickerPanel>();
            panel.pickerController = controller;
            return panel;
        }

        /// <summary>Plays one command line and prints what the player sees.</summary>
        public static void Run(string line, TextWriter output)
        {
            // Spaces and tabs both split, and empty pieces are dropped, so a blank line returns
            // without writing anything.
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var args = words.Skip(1).ToArray();
            // Only the exceptions named in the filter are turned into messages; any other
            // exception reaches the caller.
            try
            {
                switch (words[0])
                {
                    case "body": SetBody(args, output); return;
                    case "give": Give(args, output); return;
                    case "picker": ShowPicker(CommandPanel, args, output); return;
                    case "scrapper": ShowPicker(ScrapperPanel, args, output); return;
                    case "inspect": Inspect(args, output); return;
                    case "drone":
                        // A fresh DroneDef with tier 0 is shown, then the inspect picture is
                        // printed.
                        InspectPanel.Show(new DroneDef(), true, null, 0);
                        Print(output, w => PrintIcon(w, "InspectVisual", InspectPanel.InspectVisual.transform));
                        return;
                    case "pickup": PickUp(args, output); return;
                    case "tooltip": Tooltip(args, output); return;
                    case "frame":
                        // Takes exactly one argument, parsed with the invariant culture; the time
                        // prints with at most two decimals, such as "time 1.5".
                        UnityEngine.Time.Frame(float.Parse(args.Single(), CultureInfo.InvariantCulture));
                        output.WriteLine("time " + UnityEngine.Time.unscaledTime.ToString("0.##", CultureInfo.InvariantCulture));
                        lastPrint?.Invoke(output);
                        return;
                    case "options": PrintOptions(output); return;
                    default: output.WriteLine("unknown command '" + words[0] + "'"); return;
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidOperationException || e is IndexOutOfRangeException || e is UnknownName)
            {
                // UnknownName carries its own text. Other errors name the verb and its arguments,
                // so "give Hoof x" prints "bad arguments for 'give': Hoof x".
                output.WriteLine(e is UnknownName ? e.Message : "bad arguments for '" + words[0] + "': " + string.Join(" ", args));
            }
        }

        /// <summary>
        /// Raised for a name no catalog knows, so Run can print its message unchanged.
        /// </summary>
        private sealed class UnknownName : Exception
        {
            public UnknownName(string message) : base(message)
            {
            }
        }

        private static void SetBody(string[] args, TextWriter output)
        {
            var index = BodyCatalog.FindBodyIndex(args[0]);
            // Array.IndexOf gives -1 for an absent name, which equals BodyIndex.None.
            if (index == BodyIndex.None) throw new UnknownName("unknown survivor '" + args[0] + "'");
            var body = new GameObject(args[0]).AddComponent<CharacterBody>();
            body.bodyIndex = index;
            // Survivors start with 1% crit.
            body.baseCrit = 1f;
            // The level is optional and defaults to 1, so "body MageBody 3" prints "playing
            // MageBody at level 3".
            body.level = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 1f;
            // Every call creates a new body and replaces the first local user's cachedBody; the
            // master keeps its inventory.
            LocalUserManager.GetFirstLocalUser().cachedBody = body;
            output.WriteLine("playing " + args[0] + " at level " + body.level);
        }

        private static ItemDef Item(string name)
        {
            var def = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name));
            // GetItemDef returns null for ItemIndex.None, so an unknown name fails Unity's truth
            // test and throws.
            return def ? def : throw new UnknownName("unknown item '" + name + "'");
        }

        private static PickupIndex Pickup(string name)
        {
            var index = PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(name));
            // Items are searched first, so a name found in both catalogs resolves to the item. An
            // absent name yields None, which Find never matches, giving an invalid index.
            if (!index.isValid) index = PickupCatalog.FindPickupIndex(EquipmentCatalog.FindEquipmentIndex(name));
            return index.isValid ? index : throw new UnknownName("unknown item or equipment '" + name + "'");
        }

        private static void Give(string[] args, TextWriter output)
        {
            var def = Item(args[0]);
            // A count can be negative, but Inventory floors the stack at 0, so "give Hoof -5"
            // while holding 2 leaves 0 held.
            Master.inventory.GiveItem(def.itemIndex, args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 1);
            output.WriteLine(def.name + ": " + Master.inventory.GetItemCountPermanent(def.itemIndex) + " held");
        }

        private static void ShowPicker(PickupPickerPanel panel, string[] names, TextWriter output)
        {
            // ToArray resolves every name before SetPickupOptions, so one unknown name throws
            // before the panel changes.
            var options = names.Select(n => new PickupPickerController.Option { pickup = new PickupPickerController.Pickup { pickupIndex = Pickup(n) }, available = true }).ToArray();
            panel.SetPickupOptions(options);
            Print(output, w =>
            {
                // The allocator adds buttons under the panel in order and detaches removed ones,
                // so child i is the button for name i.
                for (int i = 0; i < names.Length; i++) PrintIcon(w, names[i], panel.transform.GetChild(i));
            });
        }

        private static void Inspect(string[] args, TextWriter output)
        {
            var def = PickupCatalog.GetPickupDef(Pickup(args.Single()));
            // A pickup def sets either itemIndex or equipmentIndex, and the title token comes from
            // whichever one is set.
            string token = def.itemIndex != ItemIndex.None ? ItemCatalog.GetItemDef(def.itemIndex).nameToken : EquipmentCatalog.GetEquipmentDef(def.equipmentIndex).nameToken;
            InspectPanel.Show(new InspectInfo { TitleToken = token }, true, null);
            Print(output, w => PrintIcon(w, "InspectVisual", InspectPanel.InspectVisual.transform));
        }

        private static void PickUp(string[] args, TextWriter output)
        {
            var def = PickupCatalog.GetPickupDef(Pickup(args.Single()));
            if (def.itemIndex != ItemIndex.None)
            {
                // Picking up an item also adds one to its stack; equipment goes into no inventory.
                Master.inventory.GiveItem(def.itemIndex);
                Notification.SetItem(ItemCatalog.GetItemDef(def.itemIndex));
            }
            else Notification.SetEquipment(EquipmentCatalog.GetEquipmentDef(def.equipmentIndex));
            // The icon is labelled with the name as typed.
            Print(output, w => PrintIcon(w, args[0], Notification.iconImage.transform));
        }

        private static void Tooltip(string[] args, TextWriter output)
        {
            var def = Item(args.Single());
            // The tooltip describes the stack held now, not one more, and LookingGlass is called
            // whether or not its flag was given.
            output.WriteLine(ItemStats.GetItemDescription(def, Master.inventory.GetItemCountPermanent(def.itemIndex), Master, false));
        }

        private static void PrintOptions(TextWriter output)
        {
            // With no options registered under the plug-in's GUID, only this line is printed.
            if (!ModSettingsManager.OptionsOf.TryGetValue(Plugin.Guid, out var options))
            {
                output.WriteLine("no Risk Of Options entries for " + Plugin.Guid);
                return;
            }
            foreach (var option in options)
                output.WriteLine(option.GetType().Name + " [" + option.Entry.Section + "] " + option.Entry.Key + " = " + option.Entry.Text);
            output.WriteLine("description: " + ModSettingsManager.Descriptions[Plugin.Guid]);
            // A set icon prints its texture size, such as "set, 64x64".
            output.WriteLine("icon: " + (ModSettingsManager.Icons.TryGetValue(Plugin.Guid, out var icon) ? "set, " + icon.texture.width + "x" + icon.texture.height : "not set"));
        }

        private static void Print(TextWriter output, Action<TextWriter> print)
        {
            // The printer is stored before it runs, so a later "frame" repeats exactly this view.
            lastPrint = print;
            print(output);
        }

        /// <summary>
        /// An icon's name, then each active object under it, indented by depth: a Graphic's colour
        /// and alpha (marked when disabled), an Image's slice border, a text's text.
        /// </summary>
        public static void PrintIcon(TextWriter output, string name, Transform icon)
        {
            output.WriteLine(name);
            // Depth 1 indents the icon's direct children by two spaces.
            PrintChildren(output, icon, 1);
        }

        private static void PrintChildren(TextWriter output, Transform node, int depth)
        {
            for (int i = 0; i < node.childCount; i++)
            {
                var child = node.GetChild(i);
                // An inactive child is skipped together with everything under it.
                if (!child.gameObject.activeSelf) continue;
                string line = new string(' ', depth * 2) + child.gameObject.name;
                var graphic = child.GetComponent<Graphic>();
                if (graphic)
                    line += " #" + ColorUtility.ToHtmlStringRGB(graphic.color) + " a" + graphic.color.a.ToString("0.00", CultureInfo.InvariantCulture) + (graphic.enabled ? "" : " (disabled)");
                if (graphic is Image image && image.sprite)
                    line += FormattableString.Invariant($" slice {image.sprite.border.x}/{image.sprite.border.y}/{image.sprite.border.z}/{image.sprite.border.w}");
                if (graphic is TextMeshProUGUI text) line += " \"" + text.text + "\"";
                output.WriteLine(line);
                PrintChildren(output, child, depth + 1);
            }
        }
    }
}
