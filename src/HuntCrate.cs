/*
 * Gives treasure hunt crates, which are containers whose prefab is named RDR_RoyalTreasure, a
 * floating label, and keeps blocked players from opening them. A postfix on Container.Awake
 * attaches HuntCrate once per crate, and a prefix on Container.Interact shows the block message
 * instead of opening. Each crate registers itself so HuntClient can relabel every crate when new
 * hunt state arrives.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ReignOfKings
{
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class Container_Awake_HuntCrate
    {
        private static void Postfix(Container __instance)
        {
            if (HuntCrate.Is(__instance) && __instance.GetComponent<HuntCrate>() == null) __instance.gameObject.AddComponent<HuntCrate>();
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class Container_Interact_HuntCrate
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Hold interactions and unblocked players fall through to the normal container logic.
            if (hold || !HuntCrate.Is(__instance) || !HuntClient.LocalBlocked(out string key)) return true;
            character.Message(MessageHud.MessageType.Center, RoKMessages.Localize(key));
            // Returning false with __result true skips the original method, so the crate stays
            // closed while the interaction still counts as handled.
            __result = true;
            return false;
        }
    }

    public class HuntCrate : MonoBehaviour
    {
        private const string AnchorName = "Label_Tesouro";
        private const float LabelHeight = 0.5f;
        private static readonly List<HuntCrate> _all = new List<HuntCrate>();

        private TMPro.TextMeshPro _label;
        private float _offset;

        internal static bool Is(Component component) { return Utils.GetPrefabName(component.gameObject) == "RDR_RoyalTreasure"; }

        internal static void RefreshAll()
        {
            foreach (HuntCrate crate in _all) crate.Refresh();
        }

        private void Awake()
        {
            Transform anchor = Utils.FindChild(transform, AnchorName);
            if (anchor != null)
            {
                // When the named anchor child exists, the label sits at that child's height above
                // the crate's origin.
                _offset = anchor.position.y - transform.position.y;
            }
            else
            {
                _offset = 1.5f;
                Renderer[] renderers = GetComponentsInChildren<Renderer>();
                if (renderers.Length > 0)
                {
                    Bounds bounds = renderers[0].bounds;
                    for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
                    // Otherwise the label goes 0.5 above the top of all child renderers, or 1.5
                    // above the origin when there are none.
                    _offset = bounds.max.y - transform.position.y + LabelHeight;
                }
            }
            _label = RoKLabel.CreateFree("HuntCrateLabel");
            _all.Add(this);
            Refresh();
            // LateUpdate is called once here so the label starts in the right place.
            LateUpdate();
        }

        private void OnDestroy()
        {
            _all.Remove(this);
            // The label's own GameObject is destroyed along with the crate.
            if (_label != null) Destroy(_label.gameObject);
        }

        private void Refresh()
        {
            if (_label == null) return;
            string text = RoKMessages.Localize("$rok_hunt_chest");
            // While a hunt with a prize is active, the prize name goes on a second line at 70%
            // size.
            _label.text = HuntClient.Active && HuntClient.Prize.Length > 0 ? (text + "\n<size=70%>" + HuntClient.Prize + "</size>") : text;
        }

        private void LateUpdate()
        {
            if (_label != null) _label.transform.position = transform.position + Vector3.up * _offset;
        }
    }
}
