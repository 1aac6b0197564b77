/*
 * Stand-in for the game's UI (RoR2.UI and the pickup picker): the picker panel with its pooled
 * buttons, the inspect panel, the pickup popup and the game's text component. Each method the
 * plug-in patches is kept out of line so that the patch runs where the game calls it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2
{
    /// <summary>
    /// Offers a choice of pickups, as the Artifact of Command's menu and the scrapper do.
    /// </summary>
    public class PickupPickerController : MonoBehaviour
    {
        public struct Pickup
        {
            public PickupIndex pickupIndex;
        }

        public struct Option
        {
            public Pickup pickup;
            public bool available;
        }
    }

    /// <summary>
    /// What an inspect panel shows: a pickup when it has one, else the thing named by its title.
    /// </summary>
    public sealed class InspectInfo
    {
        public PickupIndex dynamicInspectPickupIndex = PickupIndex.none;
        public string TitleToken;
    }
}

namespace RoR2.UI
{
    public class MPButton : Button
    {
    }

    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI
    {
        public static TMPro.TMP_FontAsset defaultLanguageFont;
    }

    /// <summary>
    /// Keeps a pool of UI elements under a container, adding or removing to match a count;
    /// elements that stay are reused as they are.
    /// </summary>
    public sealed class UIElementAllocator<T> where T : Component
    {
        private readonly RectTransform container;
        private readonly List<T> list = new List<T>();

        public UIElementAllocator(RectTransform container)
        {
            this.container = container;
        }

        public IReadOnlyList<T> elements => list;

        public void AllocateElements(int count)
        {
            while (list.Count > count)
            {
                list[list.Count - 1].transform.SetParent(null, false);
                list.RemoveAt(list.Count - 1);
            }
            while (list.Count < count)
            {
                var go = new GameObject(typeof(T).Name, typeof(RectTransform));
                go.transform.SetParent(container, false);
                list.Add(go.AddComponent<T>());
            }
        }
    }

    /// <summary>
    /// The picker's window: one button for each option of its controller.
    /// </summary>
    public class PickupPickerPanel : MonoBehaviour
    {
        public PickupPickerController pickerController;
        private UIElementAllocator<MPButton> buttonAllocator;
        private PickupPickerController.Option[] pickupOptions;

        private void Awake()
        {
            buttonAllocator = new UIElementAllocator<MPButton>((RectTransform)transform);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPickupOptions(PickupPickerController.Option[] options)
        {
            pickupOptions = options;
            buttonAllocator.AllocateElements(options.Length);
        }
    }

    /// <summary>
    /// The panel that describes an inspected pickup or drone around its picture, InspectVisual.
    /// </summary>
    public class InspectPanelController : MonoBehaviour
    {
        public Image InspectVisual;

        private void Awake()
        {
            var visual = new GameObject("InspectVisual", typeof(RectTransform));
            visual.transform.SetParent(transform, false);
            InspectVisual = visual.AddComponent<Image>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(InspectInfo info, bool allowTrash, UserProfile profile)
        {
            gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(DroneDef drone, bool allowTrash, UserProfile profile, int tier)
        {
            gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// The popup that names an item or equipment just picked up, beside its icon.
    /// </summary>
    public class GenericNotification : MonoBehaviour
    {
        public Image iconImage;

        private void Awake()
        {
            var icon = new GameObject("Icon", typeof(RectTransform));
            icon.transform.SetParent(transform, false);
            iconImage = icon.AddComponent<Image>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetItem(ItemDef itemDef)
        {
            gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetEquipment(EquipmentDef equipmentDef)
        {
            gameObject.SetActive(true);
        }
    }
}
