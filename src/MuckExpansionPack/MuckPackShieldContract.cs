/*
 * Decides when to show the shield hint and how to prepare shield meshes. The hint has a
 * five-second window that opens only on the frame a shield becomes held, and it is shown only
 * while that window is open and gameplay is active. The mesh helpers pick an import rotation per
 * item name and double each triangle list so that both faces of the mesh get drawn.
 */
using System;

namespace MuckExpansionPack
{
    public static class MuckPackShieldHintPolicy
    {
        public const float HintDurationSeconds = 5f;

        /// <summary>
        /// Returns a deadline only on the not-holding to holding transition (for example, now 12
        /// gives 17); in every other case it returns 0.
        /// </summary>
        public static float GetVisibleUntilOnEquip(bool wasHoldingShield, bool isHoldingShield, float now) =>
            !wasHoldingShield && isHoldingShield ? now + HintDurationSeconds : 0f;

        /// <summary>
        /// The comparison is inclusive, so the hint is still visible at exactly the deadline.
        /// </summary>
        public static bool ShouldShowHint(bool isHoldingShield, bool menuOpen, bool gamePlaying,
            float now, float visibleUntil) =>
            isHoldingShield && !menuOpen && gamePlaying && now <= visibleUntil;
    }

    public static class MuckPackShieldMeshPolicy
    {
        /// <summary>
        /// Names with no shield definition, and "Mithril Shield" in any letter case, get 0 degrees;
        /// every other defined shield is rotated 90 degrees.
        /// </summary>
        public static float GetImportYawDegrees(string itemName) =>
            MuckPackShieldDefinitions.Get(itemName) == null ||
            string.Equals(itemName, "Mithril Shield", StringComparison.OrdinalIgnoreCase) ? 0f : 90f;

        public static int[] MakeDoubleSidedTriangles(System.Collections.Generic.IReadOnlyList<int> source, int vertexOffset)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (vertexOffset < 0) throw new ArgumentOutOfRangeException("vertexOffset");
            if (source.Count % 3 != 0) throw new ArgumentException("Triangle indices must be supplied in complete groups of three.", "source");
            // The output holds two triangles for each input triangle, so it is twice the input
            // length.
            int[] triangles = new int[source.Count * 2];
            int output = 0;
            for (int input = 0; input < source.Count; input += 3)
            {
                int first = vertexOffset + source[input], second = vertexOffset + source[input + 1],
                    third = vertexOffset + source[input + 2];
                triangles[output++] = first;
                triangles[output++] = second;
                triangles[output++] = third;
                // Emits the same triangle with its last two indices swapped, which reverses the
                // winding. For example, (0,1,2) with offset 4 becomes 4,5,6 and then 4,6,5.
                triangles[output++] = first;
                triangles[output++] = third;
                triangles[output++] = second;
            }
            return triangles;
        }
    }
}
