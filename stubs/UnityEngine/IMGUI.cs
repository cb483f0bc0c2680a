// Stand-in for Unity's immediate-mode GUI and its small UI types: GUI keeps what was drawn this frame (for the host's
// screen report); RectOffset, TextAnchor, CursorLockMode.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum CursorLockMode { None, Locked, Confined }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public static class GUI
    {
        private static readonly List<(Rect rect, Color color, Texture image)> _drawn = new List<(Rect, Color, Texture)>();
        private static int _frame = -1;
        public static Color color { get; set; } = Color.white;

        /// <summary>Textures drawn during the current frame, in order, with the colour they were tinted.</summary>
        public static IReadOnlyList<(Rect rect, Color color, Texture image)> Drawn =>
            _frame == Time.frameCount ? _drawn : (IReadOnlyList<(Rect, Color, Texture)>)System.Array.Empty<(Rect, Color, Texture)>();

        public static void DrawTexture(Rect position, Texture image)
        {
            if (_frame != Time.frameCount) { _drawn.Clear(); _frame = Time.frameCount; }
            _drawn.Add((position, color, image));
        }
    }
}
