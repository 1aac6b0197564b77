/*
 * Stand-in for the game's code in the RoR2 namespace: its start event, the item, equipment, body
 * and pickup catalogs, the player's body, master and inventory, and the few types the patched UI
 * methods take. The host fills the catalogs from its content and adds the player, as the game
 * does when it loads and a run starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public static class RoR2Application
    {
        /// <summary>Invoked once, when the game's content has loaded.</summary>
        public static Action onLoad;
    }

    public enum ItemIndex
    {
        None = -1
    }

    public enum EquipmentIndex
    {
        None = -1
    }

    public enum BodyIndex
    {
        None = -1
    }

    public class ItemDef : ScriptableObject
    {
        public string nameToken;
        public ItemIndex itemIndex;
    }

    public class EquipmentDef : ScriptableObject
    {
        public string nameToken;
        public EquipmentIndex equipmentIndex;
    }

    public class DroneDef : ScriptableObject
    {
    }

    /// <summary>
    /// Every item, indexed in the order it was registered; names are internal names.
    /// </summary>
    public static class ItemCatalog
    {
        private static ItemDef[] defs = new ItemDef[0];

        public static IEnumerable<ItemDef> allItemDefs => defs;
        public static int itemCount => defs.Length;

        public static void SetItemDefs(ItemDef[] items)
        {
            defs = items;
            for (int i = 0; i < defs.Length; i++) defs[i].itemIndex = (ItemIndex)i;
        }

        public static ItemIndex FindItemIndex(string name) => defs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
    }

    public static class EquipmentCatalog
    {
        private static EquipmentDef[] defs = new EquipmentDef[0];

        public static int equipmentCount => defs.Length;

        public static void SetEquipmentDefs(EquipmentDef[] equipment)
        {
            defs = equipment;
            for (int i = 0; i < defs.Length; i++) defs[i].equipmentIndex = (EquipmentIndex)i;
        }

        public static EquipmentIndex FindEquipmentIndex(string name) => defs.FirstOrDefault(d => d.name == name)?.equipmentIndex ?? EquipmentIndex.None;
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
    }

    /// <summary>
    /// Every character body by name, such as CommandoBody.
    /// </summary>
    public static class BodyCatalog
    {
        private static string[] names = new string[0];

        public static void SetBodyNames(string[] bodyNames) { names = bodyNames; }
        public static BodyIndex FindBodyIndex(string name) => (BodyIndex)Array.IndexOf(names, name);
        public static string GetBodyName(BodyIndex index) => index >= 0 && (int)index < names.Length ? names[(int)index] : null;
    }

    /// <summary>
    /// Anything that can be picked up: every item, then every equipment. Built from the two
    /// catalogs by Init once they are filled.
    /// </summary>
    public static class PickupCatalog
    {
        private static PickupDef[] defs = new PickupDef[0];

        public static void Init()
        {
            defs = ItemCatalog.allItemDefs.Select(d => new PickupDef { itemIndex = d.itemIndex, equipmentIndex = EquipmentIndex.None })
                .Concat(Enumerable.Range(0, EquipmentCatalog.equipmentCount).Select(i => new PickupDef { itemIndex = ItemIndex.None, equipmentIndex = (EquipmentIndex)i }))
                .ToArray();
        }

        public static PickupIndex FindPickupIndex(ItemIndex index) => Find(d => d.itemIndex == index && index != ItemIndex.None);
        public static PickupIndex FindPickupIndex(EquipmentIndex index) => Find(d => d.equipmentIndex == index && index != EquipmentIndex.None);
        public static PickupDef GetPickupDef(PickupIndex index) => index.isValid ? defs[index.value] : null;

        private static PickupIndex Find(Func<PickupDef, bool> match) => new PickupIndex(Array.FindIndex(defs, d => match(d)));
        internal static int count => defs.Length;
    }

    public struct PickupIndex
    {
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }

        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool isValid => value >= 0 && value < PickupCatalog.count;
    }

    public sealed class PickupDef
    {
        public ItemIndex itemIndex;
        public EquipmentIndex equipmentIndex;
    }

    /// <summary>
    /// A character in play; crit is in percent, levelCrit added per level above 1.
    /// </summary>
    public class CharacterBody : MonoBehaviour
    {
        public float baseCrit;
        public float levelCrit;
        public float level = 1f;
        public BodyIndex bodyIndex = BodyIndex.None;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public Inventory inventory;
    }

    /// <summary>
    /// The items a master holds, by index.
    /// </summary>
    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();

        public void GiveItem(ItemIndex index, int count = 1)
        {
            counts.TryGetValue(index, out int held);
            counts[index] = Math.Max(0, held + count);
        }

        public int GetItemCountPermanent(ItemIndex index) => counts.TryGetValue(index, out int held) ? held : 0;
    }

    /// <summary>
    /// A player at this machine, with the body and master of their current run.
    /// </summary>
    public sealed class LocalUser
    {
        public CharacterBody cachedBody;
        public CharacterMaster cachedMaster;
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> users = new List<LocalUser>();

        public static void AddUser(LocalUser user) { users.Add(user); }
        public static LocalUser GetFirstLocalUser() => users.FirstOrDefault();
    }

    public class ScrapperController : MonoBehaviour
    {
    }

    public sealed class UserProfile
    {
    }
}
