/*
 * Builds Unity assets for gem tools from a GemToolDefinition: a material whose texture is
 * generated in code, an icon sprite decoded from an embedded assembly resource, and, for three
 * matched item names, a mesh assembled from boxes, extruded flat outlines and a crystal blade.
 * Each mesh builder owns three lists (vertices, triangles, uvs) that the Add helpers append to.
 * Every helper reads vertices.Count before adding, so its triangle indices point at its own
 * vertices, and it adds exactly one uv per vertex. UV u values choose a texture column: about 0.25
 * falls in the left, secondary-colour half and about 0.75 in the right, primary-colour half.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace IxdeTia
{
    // Creates the gem materials, icons and simple flat-faced crystal meshes used by gem tools.
    internal static class GemToolAssets
    {
        public static Material CreateGemMaterial(Material fallback, GemToolDefinition definition)
        {
            // Uses the Standard shader when it can be found, otherwise a copy of the fallback
            // material, otherwise Diffuse; the glossiness, metallic and emission settings below
            // only take effect on a shader that has those properties.
            Shader standard = Shader.Find("Standard");
            Material material = standard != null
                ? new Material(standard)
                : (fallback != null ? new Material(fallback) : new Material(Shader.Find("Diffuse")));
            material.name = definition.MaterialName;
            // White tint leaves the generated texture's colours unchanged; the emission adds a
            // faint glow at 18% of the primary colour.
            material.color = Color.white;
            material.mainTexture = CreateGemTexture(definition);
            material.SetFloat("_Glossiness", 0.58f);
            material.SetFloat("_Metallic", 0.5f);
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", definition.PrimaryColor * 0.18f);
            return material;
        }

        public static Mesh CreateGemMesh(Mesh fallback, GemToolDefinition definition)
        {
            // Item names are compared case-insensitively against the three known definitions; any
            // other name returns the fallback mesh as given, and a null definition would throw
            // here.
            if (string.Equals(definition.ItemName, GemToolDefinitions.RedSword.ItemName, StringComparison.OrdinalIgnoreCase))
            {
                return CreateRedCrystalSwordMesh(definition);
            }
            if (string.Equals(definition.ItemName, GemToolDefinitions.GreenPickaxe.ItemName, StringComparison.OrdinalIgnoreCase))
            {
                return CreateGreenCrystalPickaxeMesh(definition);
            }
            if (string.Equals(definition.ItemName, GemToolDefinitions.PinkAxe.ItemName, StringComparison.OrdinalIgnoreCase))
            {
                return CreatePinkBattleaxeMesh(definition);
            }
            return fallback;
        }

        public static Sprite CreateIconSprite(GemToolDefinition definition)
        {
            // Returns null for a null definition, a missing resource name, or a resource that is
            // absent or empty, so callers must handle a null sprite.
            if (definition == null || string.IsNullOrEmpty(definition.IconResourceName))
            {
                return null;
            }

            byte[] bytes = ReadEmbeddedBytes(definition.IconResourceName);
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            // The 2x2 size is a placeholder: LoadImage resizes the texture to the decoded image's
            // dimensions before the sprite rect is taken from width and height.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Spaces are stripped, so a name such as "A B" becomes "ABIcon".
            texture.name = definition.ItemName.Replace(" ", string.Empty) + "Icon";
            texture.filterMode = FilterMode.Bilinear;
            texture.LoadImage(bytes);
            // Pivot is the centre and 96 pixels span one world unit, so a 96-pixel-wide icon is
            // one unit wide.
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                96f);
        }

        private static Texture2D CreateGemTexture(GemToolDefinition definition)
        {
            // A 16x16 texture split at x = 8: the left half (u below 0.5) holds darker
            // secondary-colour facets with glints, and the right half holds lighter primary
            // colour.
            Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            texture.name = definition.MaterialName + "Texture";
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Repeat;

            for (int y = 0; y < texture.height; y++)
            {
                for (int x = 0; x < texture.width; x++)
                {
                    // diagonal repeats every 8 cells along x+y and runs 0 to 1; for example x=3,
                    // y=2 gives 5/7, about 0.71.
                    float diagonal = ((x + y) % 8) / 7f;
                    // Glints only appear in the left half, where (3x+y) mod 9 is 0 or 1; x=3, y=0
                    // gives 9 mod 9 = 0, so that pixel is a glint.
                    float glint = x < texture.width / 2 && ((x * 3 + y) % 9 < 2) ? 1f : 0f;
                    // On the left the blend factor is diagonal*0.65 + glint*0.35, at most 1. On
                    // the right it only reaches 25% toward white, so the primary half stays
                    // flatter.
                    Color color = x < texture.width / 2
                        ? Color.Lerp(definition.SecondaryColor * 0.28f, Color.Lerp(definition.SecondaryColor * 0.75f, Color.white, 0.18f), diagonal * 0.65f + glint * 0.35f)
                        : Color.Lerp(definition.PrimaryColor * 0.55f, Color.white, diagonal * 0.25f);
                    // Multiplying a Color by a float also scales alpha, so alpha is reset to fully
                    // opaque.
                    color.a = 1f;
                    texture.SetPixel(x, y, color);
                }
            }

            // Builds no mipmaps and releases the CPU-side copy, so SetPixel can no longer be
            // called on this texture afterwards; point filtering keeps the cells crisp.
            texture.Apply(false, true);
            return texture;
        }

        private static Mesh CreateRedCrystalSwordMesh(GemToolDefinition definition)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            List<Vector2> uvs = new List<Vector2>();

            // The sword runs along +Z: the grip box spans z -0.49 to 0.03, followed by the pommel
            // and thin bands. The guard sits near z 0.08, and the blade runs from z 0.14 to z
            // 3.15.
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, -0.23f), new Vector3(0.09f, 0.09f, 0.52f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, -0.5f), new Vector3(0.2f, 0.2f, 0.13f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, -0.41f), new Vector3(0.14f, 0.14f, 0.035f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, -0.28f), new Vector3(0.105f, 0.105f, 0.03f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, -0.14f), new Vector3(0.13f, 0.13f, 0.035f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, 0.01f), new Vector3(0.105f, 0.105f, 0.03f), 0.25f);
            AddCurvedSwordGuard(vertices, triangles, uvs);

            // Two primary-coloured bars sit above and below the guard (y ±0.068).
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0.068f, 0.095f), new Vector3(0.22f, 0.05f, 0.09f), 0.75f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, -0.068f, 0.095f), new Vector3(0.22f, 0.05f, 0.09f), 0.75f);
            AddCrystalBlade(vertices, triangles, uvs, 0.14f, 3.15f);

            // The object initializer assigns vertices before triangles, and that order matters
            // because Unity checks triangle indices against the current vertex count.
            Mesh mesh = new Mesh
            {
                name = definition.MeshName,
                vertices = vertices.ToArray(),
                triangles = triangles.ToArray(),
                uv = uvs.ToArray()
            };
            // Normals are recomputed from the final geometry, so the faces of each part shade
            // according to which vertices they share.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh CreateGreenCrystalPickaxeMesh(GemToolDefinition definition)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            List<Vector2> uvs = new List<Vector2>();

            // The handle is 2.0 long, centred at z 0.03, so it spans z -0.97 to 1.03. The end cap
            // sits at -0.98, and the wide head block sits at 0.78.
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, 0.03f), new Vector3(0.105f, 0.105f, 2.0f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, -0.98f), new Vector3(0.17f, 0.17f, 0.14f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, -0.5f), new Vector3(0.13f, 0.13f, 0.035f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, 0.28f), new Vector3(0.13f, 0.13f, 0.035f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, 0.78f), new Vector3(0.36f, 0.12f, 0.18f), 0.25f);

            // The wings are mirrored about x = 0 and lie in the XZ plane, extruded 0.09 along Y.
            // For the left wing the outline reaches x -0.82 at z 0.82, with its upper point at z
            // 0.78+0.117 = 0.897 and its lower point at 0.78-0.081 = 0.699.
            float wingTip = 0.82f;
            float wingUp = 0.18f;
            AddFlatPrism(vertices, triangles, uvs, new[]
            {
                new Vector2(-0.08f, 0.68f),
                new Vector2(-0.34f, 0.78f + wingUp * 0.65f),
                new Vector2(-wingTip, 0.82f),
                new Vector2(-0.46f, 0.78f - wingUp * 0.45f),
                new Vector2(-0.08f, 0.61f)
            }, 0.09f, 0.75f);
            AddFlatPrism(vertices, triangles, uvs, new[]
            {
                new Vector2(0.08f, 0.68f),
                new Vector2(0.34f, 0.78f + wingUp * 0.65f),
                new Vector2(wingTip, 0.82f),
                new Vector2(0.46f, 0.78f - wingUp * 0.45f),
                new Vector2(0.08f, 0.61f)
            }, 0.09f, 0.75f);
            // The thin secondary-coloured strips sit at y 0.055, just above the wing top face at y
            // 0.045. Each spans 0.42 in x around ±0.34, giving 0.13 to 0.55 from centre.
            AddBox(vertices, triangles, uvs, new Vector3(-0.34f, 0.055f, 0.8f), new Vector3(0.42f, 0.025f, 0.035f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0.34f, 0.055f, 0.8f), new Vector3(0.42f, 0.025f, 0.035f), 0.25f);

            Mesh mesh = new Mesh
            {
                name = definition.MeshName,
                vertices = vertices.ToArray(),
                triangles = triangles.ToArray(),
                uv = uvs.ToArray()
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh CreatePinkBattleaxeMesh(GemToolDefinition definition)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            List<Vector2> uvs = new List<Vector2>();

            // The haft is 1.9 long and spans z -0.93 to 0.97. The pommel, bands and head block are
            // centred on the same axis.
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, 0.02f), new Vector3(0.105f, 0.105f, 1.9f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, -0.94f), new Vector3(0.18f, 0.18f, 0.14f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, -0.35f), new Vector3(0.14f, 0.14f, 0.04f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, 0.35f), new Vector3(0.14f, 0.14f, 0.04f), 0.25f);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0f, 0.78f), new Vector3(0.28f, 0.18f, 0.46f), 0.25f);

            // The blade outlines are scaled from the head centre. The outer edge reaches x ±0.53
            // at z 0.78-0.066 = 0.714, and the blade spans z 0.483 to 1.077 (0.78 ± 0.297).
            float headRadius = 0.53f;
            float headCenter = 0.78f;
            float axeHeight = 0.33f;
            AddFlatPrism(vertices, triangles, uvs, new[]
            {
                new Vector2(-0.08f, headCenter - axeHeight * 0.82f),
                new Vector2(-headRadius * 0.66f, headCenter - axeHeight * 0.9f),
                new Vector2(-headRadius, headCenter - axeHeight * 0.2f),
                new Vector2(-headRadius * 0.92f, headCenter + axeHeight * 0.18f),
                new Vector2(-headRadius * 0.58f, headCenter + axeHeight * 0.9f),
                new Vector2(-0.08f, headCenter + axeHeight * 0.78f)
            }, 0.10f, 0.75f);
            AddFlatPrism(vertices, triangles, uvs, new[]
            {
                new Vector2(0.08f, headCenter - axeHeight * 0.82f),
                new Vector2(headRadius * 0.66f, headCenter - axeHeight * 0.9f),
                new Vector2(headRadius, headCenter - axeHeight * 0.2f),
                new Vector2(headRadius * 0.92f, headCenter + axeHeight * 0.18f),
                new Vector2(headRadius * 0.58f, headCenter + axeHeight * 0.9f),
                new Vector2(0.08f, headCenter + axeHeight * 0.78f)
            }, 0.10f, 0.75f);

            // These inner plates are 0.112 thick against the blades' 0.10, so they stand 0.006
            // proud of each blade face. They use u 0.25 to show the darker secondary colour.
            AddFlatPrism(vertices, triangles, uvs, new[]
            {
                new Vector2(-0.10f, headCenter - axeHeight * 0.48f),
                new Vector2(-0.25f, headCenter - axeHeight * 0.22f),
                new Vector2(-0.27f, headCenter + axeHeight * 0.06f),
                new Vector2(-0.10f, headCenter + axeHeight * 0.44f)
            }, 0.112f, 0.25f);
            AddFlatPrism(vertices, triangles, uvs, new[]
            {
                new Vector2(0.10f, headCenter - axeHeight * 0.48f),
                new Vector2(0.25f, headCenter - axeHeight * 0.22f),
                new Vector2(0.27f, headCenter + axeHeight * 0.06f),
                new Vector2(0.10f, headCenter + axeHeight * 0.44f)
            }, 0.112f, 0.25f);

            Mesh mesh = new Mesh
            {
                name = definition.MeshName,
                vertices = vertices.ToArray(),
                triangles = triangles.ToArray(),
                uv = uvs.ToArray()
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds a diamond-section blade. Four base vertices (left, top, right, bottom) at baseZ
        /// lead to a fixed ring at z 1.62 that is narrower (half width 0.16 vs 0.21) but thicker
        /// (0.075 vs 0.055), and then to a single tip at tipZ. The geometry stays unfolded only
        /// while baseZ is below 1.62 and tipZ above it.
        /// </summary>
        private static void AddCrystalBlade(List<Vector3> vertices, List<int> triangles, List<Vector2> uvs, float baseZ, float tipZ)
        {
            int offset = vertices.Count;
            float halfWidth = 0.21f;
            float upperHalfWidth = 0.16f;
            vertices.Add(new Vector3(-halfWidth, 0f, baseZ));
            vertices.Add(new Vector3(0f, 0.055f, baseZ));
            vertices.Add(new Vector3(halfWidth, 0f, baseZ));
            vertices.Add(new Vector3(0f, -0.055f, baseZ));
            vertices.Add(new Vector3(-upperHalfWidth, 0f, 1.62f));
            vertices.Add(new Vector3(0f, 0.075f, 1.62f));
            vertices.Add(new Vector3(upperHalfWidth, 0f, 1.62f));
            vertices.Add(new Vector3(0f, -0.075f, 1.62f));
            vertices.Add(new Vector3(0f, 0f, tipZ));

            for (int i = 0; i < 9; i++)
            {
                // u alternates between 0.75 and 0.93 (primary half). v is 0.1 for the four base
                // vertices and 0.9 for the ring and tip.
                uvs.Add(new Vector2(0.75f + (i % 2) * 0.18f, i < 4 ? 0.1f : 0.9f));
            }

            // Each side quad joins one base edge to the matching ring edge, and the four triangles
            // fan the ring to the tip; no cap closes the base.
            AddQuad(triangles, offset + 0, offset + 1, offset + 5, offset + 4);
            AddQuad(triangles, offset + 1, offset + 2, offset + 6, offset + 5);
            AddQuad(triangles, offset + 2, offset + 3, offset + 7, offset + 6);
            AddQuad(triangles, offset + 3, offset + 0, offset + 4, offset + 7);
            AddTriangle(triangles, offset + 4, offset + 5, offset + 8);
            AddTriangle(triangles, offset + 5, offset + 6, offset + 8);
            AddTriangle(triangles, offset + 6, offset + 7, offset + 8);
            AddTriangle(triangles, offset + 7, offset + 4, offset + 8);
        }

        /// <summary>
        /// A 12-point crescent in the XZ plane, traced as an upper arc and then a lower arc and
        /// extruded 0.13 along Y. The tips are at x ±0.51, z -0.10, and the middle runs from z
        /// -0.0064 up to 0.179. The outline is concave, which is why the caps go through ear
        /// clipping.
        /// </summary>
        private static void AddCurvedSwordGuard(List<Vector3> vertices, List<int> triangles, List<Vector2> uvs)
        {
            float halfSpan = 0.51f;
            float center = 0.08f;
            float rise = 0.18f;
            AddFlatPrism(vertices, triangles, uvs, new[]
            {
                new Vector2(-halfSpan, center - rise),
                new Vector2(-halfSpan * 0.72f, center - rise * 0.32f),
                new Vector2(-halfSpan * 0.22f, center + rise * 0.42f),
                new Vector2(0f, center + rise * 0.55f),
                new Vector2(halfSpan * 0.22f, center + rise * 0.42f),
                new Vector2(halfSpan * 0.72f, center - rise * 0.32f),
                new Vector2(halfSpan, center - rise),
                new Vector2(halfSpan * 0.84f, center - rise * 1.36f),
                new Vector2(halfSpan * 0.28f, center - rise * 0.78f),
                new Vector2(0f, center - rise * 0.48f),
                new Vector2(-halfSpan * 0.28f, center - rise * 0.78f),
                new Vector2(-halfSpan * 0.84f, center - rise * 1.36f)
            }, 0.13f, 0.25f);
        }

        /// <summary>
        /// Corner names encode the sign of each half extent: p101 is (+x, -y, +z). Each face gets
        /// its own four vertices, 24 per box, so recalculated normals stay flat per face instead of
        /// averaging across corners.
        /// </summary>
        private static void AddBox(List<Vector3> vertices, List<int> triangles, List<Vector2> uvs, Vector3 center, Vector3 size, float u)
        {
            Vector3 h = size * 0.5f;
            Vector3 p000 = center + new Vector3(-h.x, -h.y, -h.z);
            Vector3 p100 = center + new Vector3(h.x, -h.y, -h.z);
            Vector3 p110 = center + new Vector3(h.x, h.y, -h.z);
            Vector3 p010 = center + new Vector3(-h.x, h.y, -h.z);
            Vector3 p001 = center + new Vector3(-h.x, -h.y, h.z);
            Vector3 p101 = center + new Vector3(h.x, -h.y, h.z);
            Vector3 p111 = center + new Vector3(h.x, h.y, h.z);
            Vector3 p011 = center + new Vector3(-h.x, h.y, h.z);
            // Faces are added in the order +Z, -Z, -X, +X, +Y, -Y. Each is listed clockwise as
            // seen from outside, which Unity treats as the front face.
            AddFace(vertices, triangles, uvs, p001, p101, p111, p011, u);
            AddFace(vertices, triangles, uvs, p100, p000, p010, p110, u);
            AddFace(vertices, triangles, uvs, p000, p001, p011, p010, u);
            AddFace(vertices, triangles, uvs, p101, p100, p110, p111, u);
            AddFace(vertices, triangles, uvs, p011, p111, p110, p010, u);
            AddFace(vertices, triangles, uvs, p000, p100, p101, p001, u);
        }

        /// <summary>
        /// Every face maps a full-height strip 0.18 wide starting at u, so the u argument alone
        /// picks the texture colour.
        /// </summary>
        private static void AddFace(List<Vector3> vertices, List<int> triangles, List<Vector2> uvs, Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u)
        {
            int index = vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            vertices.Add(d);
            uvs.Add(new Vector2(u, 0f));
            uvs.Add(new Vector2(u + 0.18f, 0f));
            uvs.Add(new Vector2(u + 0.18f, 1f));
            uvs.Add(new Vector2(u, 1f));
            AddQuad(triangles, index, index + 1, index + 2, index + 3);
        }

        /// <summary>
        /// Extrudes a 2D outline whose x maps to X and whose y maps to Z, giving it thickness along
        /// Y. Indices 0..n-1 are the top ring (y = +half) and n..2n-1 are the bottom ring, so n
        /// points give 2n vertices.
        /// </summary>
        private static void AddFlatPrism(List<Vector3> vertices, List<int> triangles, List<Vector2> uvs, Vector2[] points, float thickness, float u)
        {
            int offset = vertices.Count;
            float half = thickness * 0.5f;
            for (int i = 0; i < points.Length; i++)
            {
                vertices.Add(new Vector3(points[i].x, half, points[i].y));
                uvs.Add(new Vector2(u + (i % 2) * 0.18f, 1f));
            }
            for (int i = 0; i < points.Length; i++)
            {
                vertices.Add(new Vector3(points[i].x, -half, points[i].y));
                uvs.Add(new Vector2(u + (i % 2) * 0.18f, 0f));
            }

            List<int> cap = TriangulatePolygon(points);
            for (int i = 0; i < cap.Count; i += 3)
            {
                // The bottom cap reuses the top triangulation with two indices swapped, which
                // reverses its winding so it faces -Y.
                AddTriangle(triangles, offset + cap[i], offset + cap[i + 1], offset + cap[i + 2]);
                AddTriangle(triangles, offset + points.Length + cap[i], offset + points.Length + cap[i + 2], offset + points.Length + cap[i + 1]);
            }

            // The side walls wrap around, so the last point joins back to the first. Their
            // vertices are shared with the caps, so recalculated normals blend at those rims.
            for (int i = 0; i < points.Length; i++)
            {
                int next = (i + 1) % points.Length;
                AddQuad(triangles, offset + i, offset + next, offset + points.Length + next, offset + points.Length + i);
            }
        }

        /// <summary>
        /// Ear clipping for a simple polygon returns 3(n-2) indices into points; fewer than three
        /// points gives an empty list. area accumulates twice the signed area (shoelace formula),
        /// and only its sign is used, to tell whether the outline winds clockwise or
        /// counter-clockwise.
        /// </summary>
        private static List<int> TriangulatePolygon(Vector2[] points)
        {
            List<int> result = new List<int>();
            List<int> remaining = new List<int>();
            float area = 0f;
            for (int i = 0; i < points.Length; i++)
            {
                remaining.Add(i);
                Vector2 p = points[i];
                Vector2 q = points[(i + 1) % points.Length];
                area += p.x * q.y - q.x * p.y;
            }

            while (remaining.Count > 3)
            {
                int ear = 0;
                for (int i = 0; i < remaining.Count; i++)
                {
                    Vector2 a = points[remaining[(i + remaining.Count - 1) % remaining.Count]];
                    Vector2 b = points[remaining[i]];
                    Vector2 c = points[remaining[(i + 1) % remaining.Count]];
                    // A corner is convex when its cross product has the same sign as the area;
                    // reflex or collinear corners are skipped.
                    if (Cross(a, b, c) * area <= 0f)
                    {
                        continue;
                    }
                    bool inside = false;
                    for (int j = 0; j < remaining.Count && !inside; j++)
                    {
                        Vector2 p = points[remaining[j]];
                        // The ear's own corners are skipped by value, so any point with the same
                        // coordinates as a corner is skipped too. The inside test is strict, so
                        // points lying on an edge do not block an ear.
                        if (p == a || p == b || p == c)
                        {
                            continue;
                        }
                        inside = Cross(a, b, p) * area > 0f && Cross(b, c, p) * area > 0f && Cross(c, a, p) * area > 0f;
                    }
                    if (!inside)
                    {
                        ear = i;
                        break;
                    }
                }
                // If no ear qualifies, ear stays 0 and that corner is clipped anyway. One point is
                // removed per pass, so the loop always ends. A square, for example, yields two
                // triangles (6 indices).
                result.Add(remaining[(ear + remaining.Count - 1) % remaining.Count]);
                result.Add(remaining[ear]);
                result.Add(remaining[(ear + 1) % remaining.Count]);
                remaining.RemoveAt(ear);
            }

            if (remaining.Count == 3)
            {
                result.Add(remaining[0]);
                result.Add(remaining[1]);
                result.Add(remaining[2]);
            }
            return result;
        }

        /// <summary>
        /// Returns the Z component of (b-a) x (p-a): positive when p lies to the left of the line
        /// from a to b.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b, Vector2 p)
        {
            return (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
        }

        /// <summary>
        /// Splits the quad along the a-c diagonal into (a,b,c) and (a,c,d), keeping the winding of
        /// the given order.
        /// </summary>
        private static void AddQuad(List<int> triangles, int a, int b, int c, int d)
        {
            AddTriangle(triangles, a, b, c);
            AddTriangle(triangles, a, c, d);
        }

        private static void AddTriangle(List<int> triangles, int a, int b, int c)
        {
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        /// <summary>
        /// The name must match a manifest resource name exactly; null is returned when there is
        /// none, and otherwise the whole stream is copied into a byte array.
        /// </summary>
        private static byte[] ReadEmbeddedBytes(string resourceName)
        {
            using (Stream stream = typeof(GemToolAssets).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }

                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }
    }
}
