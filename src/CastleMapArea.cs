/*
 * Repaint is the only method that draws. It first restores every pixel saved by the last paint,
 * then paints afresh only when the area option is on and a castle exists. It uploads both textures
 * only if something changed. Both dictionaries are keyed by y * width + x and are filled in the
 * same loop. The probe is cleared by any restore and by Reset, so Verify stays inert until a paint
 * places a new probe. After map data loads, the saved pixels belong to old contents, so the
 * postfix drops them with Reset instead of writing them back.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ReignOfKings
{
    /// <summary>
    /// Paints the protected castle area onto the map textures, with the Royal Building's
    /// outer ring when that is enabled.
    ///
    /// The original pixels are kept so the paint can be restored, and one painted pixel
    /// is remembered as a probe to notice when something else has redrawn the map.
    /// </summary>
    internal static class CastleMapArea
    {
        /// <summary>
        /// Width in exploration pixels of the solid frontier band; twice this value is also the
        /// minimum gap between the outer and core radii before the inner ring is drawn.
        /// </summary>
        private const float BorderPixels = 2f;
        /// <summary>
        /// Per-channel tolerance for the probe check; alpha is not compared.
        /// </summary>
        private const float ProbeTolerance = 0.02f;

        private static readonly Dictionary<int, Color> _originalMap = new();
        private static readonly Dictionary<int, Color> _originalForest = new();
        /// <summary>
        /// An X of -1 means there is no probe; only X is tested.
        /// </summary>
        private static int _probeX = -1, _probeY = -1;
        private static Color _probeColor;

        /// <summary>Repaints when the probed pixel no longer shows the colour painted
        /// there.</summary>
        internal static void Verify()
        {
            // No paint has placed a probe yet, so there is nothing to verify.
            if (_probeX < 0) return;
            Minimap minimap = Minimap.instance;
            if (minimap == null || minimap.m_mapTexture == null || !minimap.m_hasGenerated) return;
            Color current = minimap.m_mapTexture.GetPixel(_probeX, _probeY);
            if (Mathf.Abs(current.r - _probeColor.r) < ProbeTolerance
                && Mathf.Abs(current.g - _probeColor.g) < ProbeTolerance
                && Mathf.Abs(current.b - _probeColor.b) < ProbeTolerance) return;
            // Reset rather than Restore: the saved originals no longer match what is on the
            // texture, so they are discarded and the new paint saves fresh ones.
            Reset();
            Repaint(true);
        }

        internal static void Repaint(bool mapReady = false)
        {
            Minimap minimap = Minimap.instance;
            if (minimap == null || minimap.m_mapTexture == null || minimap.m_forestMaskTexture == null) return;
            // The mapReady flag lets callers that know the texture is usable skip the
            // m_hasGenerated check.
            if (!mapReady && !minimap.m_hasGenerated) return;

            Texture2D map = minimap.m_mapTexture;
            Texture2D forest = minimap.m_forestMaskTexture;
            bool changed = Restore(map, _originalMap);
            changed |= Restore(forest, _originalForest);
            if (ReignOfKingsPlugin.CE_Area_ShowOnMap.Value && CastleState.HasCastle)
                changed |= Paint(minimap, map, forest);
            if (!changed) return;
            map.Apply();
            forest.Apply();
            // The probe colour is read back after painting, so Verify compares against the blended
            // colour actually stored rather than the border colour.
            if (_probeX >= 0) _probeColor = map.GetPixel(_probeX, _probeY);
        }

        private static bool Restore(Texture2D texture, Dictionary<int, Color> original)
        {
            // Keys decode as x = key % width and y = key / width; with width 2048, key 4100
            // restores pixel (4, 2).
            if (original.Count == 0) return false;
            int width = texture.width;
            foreach (KeyValuePair<int, Color> saved in original)
                texture.SetPixel(saved.Key % width, saved.Key / width, saved.Value);
            original.Clear();
            _probeX = -1;
            return true;
        }

        private static bool Paint(Minimap minimap, Texture2D map, Texture2D forest)
        {
            int width = map.width;
            float coreMeters = CastleState.Radius;
            float outerMeters = RoyalBuilding.Enabled ? RoyalBuilding.OuterRadius : coreMeters;
            float radius = outerMeters / minimap.m_pixelSize;   // meters to exploration pixels
            if (radius <= 0f) return false;
            float coreRadius = coreMeters / minimap.m_pixelSize;
            // Example: a core radius of 12 px inside an outer radius of 20 px leaves a gap of 8
            // px, which is more than 4, so the inner ring is drawn; with a gap of 4 px or less,
            // only the outer edge shows.
            bool showOuter = radius - coreRadius > BorderPixels * 2f;

            minimap.WorldToPixel(CastleState.Position, out int centerX, out int centerY);
            Color conquest = ReignOfKingsPlugin.CE_Area_MapColor.Value;
            Color border = new(conquest.r, conquest.g, conquest.b, 1f);
            // The scanned square reaches one pixel past the radius so the half-pixel feather is
            // covered.
            int span = Mathf.CeilToInt(radius) + 1;

            for (int y = centerY - span; y <= centerY + span; ++y)
            {
                if (y < 0 || y >= width) continue;
                for (int x = centerX - span; x <= centerX + span; ++x)
                {
                    if (x < 0 || x >= width) continue;
                    float distance = Mathf.Sqrt((x - centerX) * (x - centerX)
                                              + (y - centerY) * (y - centerY));
                    // Half-pixel feather so the border does not stair-step.
                    float visibility = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(radius + 0.5f - distance));
                    // Visibility is full up to radius - 0.5 and zero beyond radius + 0.5; pixels
                    // with zero visibility are neither saved nor changed.
                    if (visibility <= 0f) continue;

                    int index = y * width + x;
                    Color pixel = map.GetPixel(x, y);
                    _originalMap[index] = pixel;
                    // With radius 20, edge is 0 at distance 17.5 and 1 from 18.5 outwards, which
                    // gives the solid band just inside the rim.
                    float edge = Mathf.Clamp01(distance - radius + BorderPixels + 0.5f);
                    // The inner ring is solid within 0.5 px of the core radius and fades out at
                    // 1.5 px.
                    if (showOuter) edge = Mathf.Max(edge, Mathf.Clamp01(1.5f - Mathf.Abs(distance - coreRadius)));
                    edge = Mathf.SmoothStep(0f, 1f, edge);
                    // Inside stays lightly washed; the frontier is drawn solid.
                    float fill = Mathf.Lerp(conquest.a, 1f, edge) * visibility;
                    map.SetPixel(x, y, Color.Lerp(pixel, border, fill));
                    // The first pixel in scan order that is both fully frontier and fully visible
                    // becomes the probe; if none qualifies, the probe stays unset.
                    if (edge >= 1f && visibility >= 1f && _probeX < 0) { _probeX = x; _probeY = y; }

                    // The forest shading fades out inside the area.
                    Color mask = forest.GetPixel(x, y);
                    _originalForest[index] = mask;
                    // Only the red channel of the forest mask is scaled down by visibility; the
                    // other channels are kept.
                    forest.SetPixel(x, y, new Color(mask.r * (1f - visibility), mask.g, mask.b, mask.a));
                }
            }
            return _originalMap.Count > 0;
        }

        /// <summary>
        /// Drops the saved pixels and the probe without writing anything back to the textures.
        /// </summary>
        internal static void Reset()
        {
            _originalMap.Clear();
            _originalForest.Clear();
            _probeX = -1;
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.LoadMapData))]
    internal static class Minimap_LoadMapData_CastleArea
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            CastleMapArea.Reset();
            CastleMapArea.Repaint(true);
        }
    }
}
