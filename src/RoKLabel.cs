using TMPro;
using UnityEngine;

namespace ReignOfKings;

// A name sign in the game's message font that turns to face the camera.
// Built active.

internal static class RoKLabel
{
    // A sign over an object: at the named anchor if the object has one,
    // else just above the top of its renderers.
    internal static TextMeshPro Create(Transform owner, string name, float height, string anchorName)
    {
        // Null without the message hud, since the font is taken from it.
        if (MessageHud.instance == null || MessageHud.instance.m_messageText == null) return null;
        var root = owner.root;
        // Looks among the root's direct children first, then searches deeper.
        var anchor = root.Find(anchorName) ?? Utils.FindChild(root, anchorName);
        if (anchor != null) return Build(anchor, name, anchor.position);

        // Used only if the object has no renderers: a fixed 2.5 above its position plus the
        // height.
        Vector3 position = owner.position + Vector3.up * (2.5f + height);
        var renderers = owner.GetComponentsInChildren<Renderer>();
        if (renderers.Length > 0)
        {
            var bounds = renderers[0].bounds;
            for (var i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            // Centered over all renderers together, height above the highest point; a height of
            // 0.5 over bounds topping out at 3 puts it at 3.5.
            position = new Vector3(bounds.center.x, bounds.max.y + height, bounds.center.z);
        }
        return Build(root, name, position);
    }

    // A sign under no parent, at the origin; the caller puts it where it goes.
    internal static TextMeshPro CreateFree(string name)
    {
        if (MessageHud.instance == null || MessageHud.instance.m_messageText == null) return null;
        return Build(null, name, Vector3.zero);
    }

    // A fresh TextMeshPro in the game's message font, set up while inactive.
    private static TextMeshPro Build(Transform parent, string name, Vector3 position)
    {
        var go = new GameObject(name);
        // Kept inactive until the text and billboard are set, so the first frame isn't drawn at
        // defaults.
        go.SetActive(false); // set up before it wakes
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = position;
        go.transform.rotation = Quaternion.identity;
        // Undo the parent's scale so the sign keeps its own size.
        var parentScale = parent != null ? parent.lossyScale : Vector3.one;
        // The inverse of the parent's world scale cancels it: under a parent scaled 2 the sign
        // gets 0.5, so it stays at its own size.
        go.transform.localScale = new Vector3(SafeInverse(parentScale.x), SafeInverse(parentScale.y), SafeInverse(parentScale.z));
        var tmp = go.AddComponent<TextMeshPro>();
        tmp.font = MessageHud.instance.m_messageText.font;
        tmp.fontSize = 3f;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.color = RoKMessages.TextColor;
        tmp.rectTransform.sizeDelta = new Vector2(6f, 1.5f);
        var billboard = go.AddComponent<Billboard>();
        billboard.m_vertical = true;
        // TextMeshPro faces away from its forward axis, so the billboard is inverted to keep the
        // text readable.
        billboard.m_invert = true;
        go.SetActive(true);
        return tmp;
    }

    private static float SafeInverse(float value) =>
        Mathf.Abs(value) < 0.0001f ? 1f : 1f / Mathf.Abs(value);
}
