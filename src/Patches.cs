/*
 * Harmony postfixes add a grade badge to game UI after the game fills it: the pickup picker, the
 * inspect panel, pickup notifications and, when present, LookingGlass item tooltips. Each postfix
 * gets a Rating from Grades and passes its shown grade to GradeBadge. When a display is turned
 * off, the postfix still calls GradeBadge with Grade.None rather than skipping, so reused UI is
 * updated every time. Every body runs inside Safe or its own try block, so a failure is logged and
 * the game's method still completes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace TierLens
{
    // Badges piggyback on UI that already exists.
    [HarmonyPatch]
    internal static class Patches
    {
        /// <summary>
        /// These read the picker's private button allocator and option array, which
        /// SetPickupOptions has just filled.
        /// </summary>
        private static readonly AccessTools.FieldRef<PickupPickerPanel, UIElementAllocator<MPButton>> PickerButtons = AccessTools.FieldRefAccess<PickupPickerPanel, UIElementAllocator<MPButton>>("buttonAllocator");
        private static readonly AccessTools.FieldRef<PickupPickerPanel, PickupPickerController.Option[]> PickerOptions = AccessTools.FieldRefAccess<PickupPickerPanel, PickupPickerController.Option[]>("pickupOptions");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PickupPickerPanel), "SetPickupOptions")]
        private static void PickerOptionsSet(PickupPickerPanel __instance)
        {
            Safe(delegate
            {
                var buttons = PickerButtons(__instance);
                var options = PickerOptions(__instance);
                if (buttons == null || options == null) return;
                bool show = Plugin.Enabled.Value && Plugin.ShowInPicker.Value;
                // In a scrapper the items are rated with offset -1, BestOf is told about it, and
                // the winning option gets the Scrap mark instead of Best.
                bool scrapper = __instance.pickerController && __instance.pickerController.GetComponentInParent<ScrapperController>(); // scrapper: the offered items are already held
                // Only pairs present in both the buttons and the options are badged.
                int count = Math.Min(buttons.elements.Count, options.Length);
                var ratings = new Rating[count];
                // Unavailable options, and all options when the display is off, get Rating.None.
                for (int i = 0; i < count; i++) ratings[i] = show && options[i].available ? Grades.RatePickup(options[i].pickup.pickupIndex, scrapper ? -1 : 0) : Rating.None;
                // best stays -1 outside adaptive mode or with the marker off, so no option is
                // marked.
                int best = GradeMode.Adaptive == Plugin.Mode.Value && Plugin.BestPick.Value != BestPickMarker.Off ? Adaptive.BestOf(ratings, scrapper) : -1;
                PickMark prize = scrapper ? PickMark.Scrap : PickMark.Best;

                for (int i = 0; i < count; i++)
                {
                    // Once a best exists, each graded option is marked. Ratings B, none, S with
                    // best 2 give Other, None and the prize mark.
                    var mark = best >= 0 && ratings[i].Shown != Grade.None ? (i == best ? prize : PickMark.Other) : PickMark.None;
                    GradeBadge.On((RectTransform)buttons.elements[i].transform).Show(ratings[i].Shown, mark);
                }
            });
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InspectPanelController), "Show", new Type[] { typeof(InspectInfo), typeof(bool), typeof(UserProfile) })]
        private static void InspectShown(InspectPanelController __instance, InspectInfo __0)
        {
            Safe(delegate
            {
                if (!__instance.InspectVisual) return;
                var host = __instance.InspectVisual.rectTransform;
                // An inspect panel that shows no grade still passes Grade.None to its badge.
                Grade grade = Plugin.Enabled.Value && Plugin.ShowInInspect.Value ? RatingOf(__0).Shown : Grade.None;
                GradeBadge.On(host).Show(grade, PickMark.None);
            });
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(InspectPanelController), "Show", new Type[] { typeof(DroneDef), typeof(bool), typeof(UserProfile), typeof(int) })]
        private static void InspectDroneShown(InspectPanelController __instance)
        {
            // A drone shown in the same panel must not keep the badge of the item inspected before
            // it.
            Safe(delegate { if (__instance.InspectVisual) GradeBadge.Hide(__instance.InspectVisual.rectTransform); });
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GenericNotification), "SetItem")]
        private static void NotificationItem(GenericNotification __instance, ItemDef __0)
        {
            // Offset -1 because the notified item is already in the inventory.
            Safe(delegate { NotificationBadge(__instance, Grades.RateItem(__0, -1).Shown); });
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GenericNotification), "SetEquipment")]
        private static void NotificationEquipment(GenericNotification __instance, EquipmentDef __0)
        {
            Safe(delegate { NotificationBadge(__instance, Grades.RateEquipment(__0).Shown); });
        }

        private static void NotificationBadge(GenericNotification notification, Grade grade)
        {
            if (!notification.iconImage) return;
            // With the display off, the call still goes through with Grade.None.
            if (!Plugin.Enabled.Value || !Plugin.ShowOnPickup.Value) grade = Grade.None;
            GradeBadge.On(notification.iconImage.rectTransform).Show(grade, PickMark.None);
        }

        // Looked up by name, so LookingGlass stays optional.
        private const string LookingGlassMethod = "LookingGlass.ItemStatsNameSpace.ItemStats:GetItemDescription";

        public static void PatchLookingGlass(Harmony harmony)
        {
            // When the method is missing, a warning is logged and tooltips are left unpatched.
            var target = AccessTools.Method(LookingGlassMethod);
            if (target == null) { Plugin.Log.LogWarning("LookingGlass is installed but " + LookingGlassMethod + " was not found; no grade line in its tooltips."); return; }
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(Patches), "LookingGlassDescription"));
        }

        private static void LookingGlassDescription(ItemDef __0, ref string __result)
        {
            try
            {
                // A null setting counts as off, as does a null description.
                if (__result == null || !Plugin.Enabled.Value || Plugin.ShowInLookingGlass?.Value != true) return;
                var rating = Grades.RateItem(__0);
                if (rating.Shown == Grade.None) return;
                string line = "<color=#" + GradeStyle.Hex(rating.Shown) + ">TierLens: <b>" + rating.Shown + "</b></color>";
                // The list grade is added only when adaptive mode changed the grade, e.g.
                // "TierLens: A (list B: reason)".
                if (rating.Shown != rating.Base) line += " <color=#" + GradeStyle.Hex(rating.Base) + ">(list " + rating.Base + (rating.Reason != null ? ": " + rating.Reason : "") + ")</color>";
                // The grade line goes above the LookingGlass text.
                __result = line + "\n" + __result;
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        /// <summary>
        /// A map from name token to pickup, built on first need and then reused.
        /// </summary>
        private static Dictionary<string, PickupIndex> pickupByNameToken;


        private static Rating RatingOf(InspectInfo info)
        {
            if (info == null) return Rating.None;
            // A dynamic pickup index is used first; otherwise the panel's title token is looked
            // up.
            if (info.dynamicInspectPickupIndex.isValid) return Grades.RatePickup(info.dynamicInspectPickupIndex);
            if (pickupByNameToken == null)
            {
                pickupByNameToken = new Dictionary<string, PickupIndex>();
                // A token used twice keeps the last entry. Equipment is added after items, so
                // equipment wins a shared token.
                foreach (var def in ItemCatalog.allItemDefs) if (def && !string.IsNullOrEmpty(def.nameToken)) pickupByNameToken[def.nameToken] = PickupCatalog.FindPickupIndex(def.itemIndex);
                for (int i = 0; i < EquipmentCatalog.equipmentCount; i++) { var def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i); if (def && !string.IsNullOrEmpty(def.nameToken)) pickupByNameToken[def.nameToken] = PickupCatalog.FindPickupIndex(def.equipmentIndex); }
            }
            PickupIndex index;
            return info.TitleToken != null && pickupByNameToken.TryGetValue(info.TitleToken, out index) ? Grades.RatePickup(index) : Rating.None;
        }

        // An exception here would otherwise propagate into the game's UI code.
        private static void Safe(Action action)
        {
            try { action(); }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }
}
