/*
 * Builds the hammer's visuals in code: an icon sprite decoded from an embedded PNG, a mesh
 * assembled from boxes and slanted slats, and a material whose texture is a five-texel color
 * atlas. AddBox and AddSlat append each piece to three shared lists. AddUvs points every vertex of
 * a piece at one atlas texel chosen by AtlasRegion, so each piece renders as one flat color. The
 * AtlasRegion values, the atlas width of 5 and the divisor in AddUvs must agree. The uv list must
 * grow by eight for every eight vertices so it stays parallel to the vertex list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace IxdeTia {
    internal static class ThorHammerAssets {
        /// <summary>
        /// Returns null when the resource is absent or empty, so the caller can fall back to
        /// another sprite.
        /// </summary>
        public static Sprite CreateIconSprite() {
            byte[] bytes = ReadEmbeddedBytes("IxdeTia.Assets.ThorHammerIcon.png");
            if (bytes == null || bytes.Length == 0) {
                return null;
            }

            // The 2x2 size is only a placeholder, because LoadImage replaces the texture's size
            // and contents with the decoded PNG. Point filtering keeps the icon's pixel edges
            // sharp.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.name = "ThorHammerIcon";
            texture.filterMode = FilterMode.Point;
            texture.LoadImage(bytes);

            // The pivot is the sprite's center, and 16 texture pixels span one world unit, so a
            // 32x32 icon would be 2 units wide.
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                16f
            );
        }

        /// <summary>
        /// Each AddBox takes a center and a full size. For example, the Wood piece centered at y
        /// -0.22 with height 1.22 spans y -0.83 to 0.39. Nine boxes plus the 14 relief pieces make
        /// 23 pieces, giving 184 vertices and 828 indices, well under the limit of the default
        /// 16-bit index format.
        /// </summary>
        public static Mesh CreateHammerMesh() {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            List<Vector2> uvs = new List<Vector2>();

            AddBox(vertices, triangles, uvs, new Vector3(0f, 0.70f, 0f), new Vector3(1.18f, 0.42f, 0.42f), AtlasRegion.Metal);
            AddBox(vertices, triangles, uvs, new Vector3(-0.72f, 0.70f, 0f), new Vector3(0.24f, 0.54f, 0.54f), AtlasRegion.DarkMetal);
            AddBox(vertices, triangles, uvs, new Vector3(0.72f, 0.70f, 0f), new Vector3(0.24f, 0.54f, 0.54f), AtlasRegion.DarkMetal);
            AddBox(vertices, triangles, uvs, new Vector3(-0.48f, 0.70f, -0.010f), new Vector3(0.07f, 0.50f, 0.48f), AtlasRegion.DarkMetal);
            AddBox(vertices, triangles, uvs, new Vector3(0.48f, 0.70f, -0.010f), new Vector3(0.07f, 0.50f, 0.48f), AtlasRegion.DarkMetal);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0.41f, 0f), new Vector3(0.30f, 0.16f, 0.34f), AtlasRegion.DarkMetal);
            AddBox(vertices, triangles, uvs, new Vector3(0f, -0.22f, 0f), new Vector3(0.18f, 1.22f, 0.18f), AtlasRegion.Wood);
            AddBox(vertices, triangles, uvs, new Vector3(0f, -0.90f, 0f), new Vector3(0.36f, 0.16f, 0.34f), AtlasRegion.Grip);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0.22f, 0f), new Vector3(0.32f, 0.16f, 0.32f), AtlasRegion.DarkMetal);
            // The first box is centered at z 0 with depth 0.42, so its -z face lies at -0.21.
            // Relief boxes 0.035 deep centered at -0.230 span z -0.2475 to -0.2125, just beyond
            // that face.
            AddFaceRelief(vertices, triangles, uvs, -0.230f);

            Mesh mesh = new Mesh {
                name = ThorHammerDefinition.MeshName
            };
            // Vertices are set before triangles because SetTriangles checks its indices against
            // the mesh's current vertex count.
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.SetUVs(0, uvs);
            // Each box corner vertex is shared by three faces, so the recalculated normals are
            // averaged across those faces rather than being flat per face.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Prefers the Standard shader. Otherwise it copies the caller's fallback material, and
        /// only if that is also null does it use the Diffuse shader. Every call also builds a new
        /// atlas texture.
        /// </summary>
        public static Material CreateHammerMaterial(Material fallback) {
            Shader standard = Shader.Find("Standard");
            Material material = standard != null
                ? new Material(standard)
                : fallback != null ? new Material(fallback) : new Material(Shader.Find("Diffuse"));
            material.name = ThorHammerDefinition.MaterialName;
            material.color = Color.white;
            material.mainTexture = CreateAtlasTexture();
            // _Glossiness is a Standard shader property, and 0.2 keeps the surfaces mostly matte.
            material.SetFloat("_Glossiness", 0.2f);
            return material;
        }

        /// <summary>
        /// One row of five texels, one per AtlasRegion value; each texel's x position equals the
        /// enum's integer value.
        /// </summary>
        private static Texture2D CreateAtlasTexture() {
            Texture2D texture = new Texture2D(5, 1, TextureFormat.RGBA32, false) {
                name = "CaptainBoltWarhammerAtlas"
            };
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixel(0, 0, new Color(0.42f, 0.48f, 0.48f, 1f));
            texture.SetPixel(1, 0, new Color(0.24f, 0.28f, 0.28f, 1f));
            texture.SetPixel(2, 0, new Color(0.23f, 0.13f, 0.07f, 1f));
            texture.SetPixel(3, 0, new Color(0.70f, 0.62f, 0.45f, 1f));
            texture.SetPixel(4, 0, new Color(0.12f, 0.14f, 0.14f, 1f));
            // Uploads without mipmaps and marks the texture no longer readable, which frees its
            // CPU-side copy; SetPixel cannot be used on it afterwards.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Returns null when no manifest resource has exactly this name; otherwise returns the
        /// stream's full contents.
        /// </summary>
        private static byte[] ReadEmbeddedBytes(string resourceName) {
            using (Stream stream = typeof(ThorHammerAssets).Assembly.GetManifestResourceStream(resourceName)) {
                if (stream == null) {
                    return null;
                }

                using (MemoryStream destination = new MemoryStream()) {
                    stream.CopyTo(destination);
                    return destination.ToArray();
                }
            }
        }

        /// <summary>
        /// Adds 14 pieces (eight boxes and six slats) at depth z, all using the Shadow texel. This
        /// count matches ThorHammerDefinition.DecorativeReliefBoxCount.
        /// </summary>
        private static void AddFaceRelief(List<Vector3> vertices, List<int> triangles, List<Vector2> uvs, float z) {
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0.70f, z), new Vector3(0.62f, 0.040f, 0.035f), AtlasRegion.Shadow);
            AddBox(vertices, triangles, uvs, new Vector3(0f, 0.86f, z), new Vector3(0.62f, 0.040f, 0.035f), AtlasRegion.Shadow);
            AddBox(vertices, triangles, uvs, new Vector3(-0.31f, 0.78f, z), new Vector3(0.040f, 0.36f, 0.035f), AtlasRegion.Shadow);
            AddBox(vertices, triangles, uvs, new Vector3(0.31f, 0.78f, z), new Vector3(0.040f, 0.36f, 0.035f), AtlasRegion.Shadow);

            // Each pair of slats uses mirrored x positions and opposite angles, so the pattern is
            // symmetric about x = 0.
            AddSlat(vertices, triangles, uvs, new Vector3(-0.16f, 0.78f, z), new Vector2(0.42f, 0.040f), -42f, AtlasRegion.Shadow);
            AddSlat(vertices, triangles, uvs, new Vector3(0.16f, 0.78f, z), new Vector2(0.42f, 0.040f), 42f, AtlasRegion.Shadow);
            AddSlat(vertices, triangles, uvs, new Vector3(-0.03f, 0.78f, z), new Vector2(0.34f, 0.035f), 42f, AtlasRegion.Shadow);
            AddSlat(vertices, triangles, uvs, new Vector3(0.03f, 0.78f, z), new Vector2(0.34f, 0.035f), -42f, AtlasRegion.Shadow);

            AddBox(vertices, triangles, uvs, new Vector3(-0.57f, 0.70f, z), new Vector3(0.035f, 0.40f, 0.035f), AtlasRegion.Shadow);
            AddBox(vertices, triangles, uvs, new Vector3(0.57f, 0.70f, z), new Vector3(0.035f, 0.40f, 0.035f), AtlasRegion.Shadow);
            AddBox(vertices, triangles, uvs, new Vector3(-0.67f, 0.70f, z), new Vector3(0.035f, 0.36f, 0.035f), AtlasRegion.Shadow);
            AddBox(vertices, triangles, uvs, new Vector3(0.67f, 0.70f, z), new Vector3(0.035f, 0.36f, 0.035f), AtlasRegion.Shadow);
            AddSlat(vertices, triangles, uvs, new Vector3(-0.62f, 0.78f, z), new Vector2(0.18f, 0.03f), 58f, AtlasRegion.Shadow);
            AddSlat(vertices, triangles, uvs, new Vector3(0.62f, 0.78f, z), new Vector2(0.18f, 0.03f), -58f, AtlasRegion.Shadow);
        }

        /// <summary>
        /// Works like AddBox but rotates the piece in the XY plane by angleDegrees about its
        /// center. size.x is the length along the rotated axis and size.y the width across it.
        /// </summary>
        private static void AddSlat(
            List<Vector3> vertices,
            List<int> triangles,
            List<Vector2> uvs,
            Vector3 center,
            Vector2 size,
            float angleDegrees,
            AtlasRegion region
        ) {
            int start = vertices.Count;
            float angle = angleDegrees * Mathf.Deg2Rad;
            // axisX and axisY are half-extent vectors. At 42 degrees with length 0.42, axisX is
            // about (0.156, 0.141), that is 0.21 times cos 42 (about 0.743) and sin 42 (about
            // 0.669).
            Vector2 axisX = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (size.x * 0.5f);
            Vector2 axisY = new Vector2(-Mathf.Sin(angle), Mathf.Cos(angle)) * (size.y * 0.5f);
            // The depth is not centered on center.z: it runs from 0.001 above to 0.035 below, so
            // at z -0.230 the slat spans -0.265 to -0.229.
            float frontZ = center.z + 0.001f;
            float backZ = center.z - 0.035f;

            Vector2 lowerLeft = new Vector2(center.x, center.y) - axisX - axisY;
            Vector2 lowerRight = new Vector2(center.x, center.y) + axisX - axisY;
            Vector2 upperRight = new Vector2(center.x, center.y) + axisX + axisY;
            Vector2 upperLeft = new Vector2(center.x, center.y) - axisX + axisY;

            vertices.Add(new Vector3(lowerLeft.x, lowerLeft.y, frontZ));
            vertices.Add(new Vector3(lowerRight.x, lowerRight.y, frontZ));
            vertices.Add(new Vector3(upperRight.x, upperRight.y, frontZ));
            vertices.Add(new Vector3(upperLeft.x, upperLeft.y, frontZ));
            vertices.Add(new Vector3(lowerLeft.x, lowerLeft.y, backZ));
            vertices.Add(new Vector3(lowerRight.x, lowerRight.y, backZ));
            vertices.Add(new Vector3(upperRight.x, upperRight.y, backZ));
            vertices.Add(new Vector3(upperLeft.x, upperLeft.y, backZ));

            // Uses the same index table as AddBox on the same eight-vertex layout. Adding start
            // rebases the indices onto this piece's own vertices.
            int[] indexes = {
                0, 2, 1, 0, 3, 2,
                4, 5, 6, 4, 6, 7,
                0, 1, 5, 0, 5, 4,
                2, 3, 7, 2, 7, 6,
                1, 2, 6, 1, 6, 5,
                3, 0, 4, 3, 4, 7
            };
            foreach (int index in indexes) {
                triangles.Add(start + index);
            }

            // Adds one UV for each of the eight vertices above.
            AddUvs(uvs, region);
        }

        private static void AddBox(
            List<Vector3> vertices,
            List<int> triangles,
            List<Vector2> uvs,
            Vector3 center,
            Vector3 size,
            AtlasRegion region
        ) {
            // Corners 0 to 3 form the face at center.z minus half the depth, and 4 to 7 the face
            // at plus half the depth. Each face lists its corners as lower-left, lower-right,
            // upper-right, upper-left.
            Vector3 half = size * 0.5f;
            int start = vertices.Count;

            vertices.Add(center + new Vector3(-half.x, -half.y, -half.z));
            vertices.Add(center + new Vector3(half.x, -half.y, -half.z));
            vertices.Add(center + new Vector3(half.x, half.y, -half.z));
            vertices.Add(center + new Vector3(-half.x, half.y, -half.z));
            vertices.Add(center + new Vector3(-half.x, -half.y, half.z));
            vertices.Add(center + new Vector3(half.x, -half.y, half.z));
            vertices.Add(center + new Vector3(half.x, half.y, half.z));
            vertices.Add(center + new Vector3(-half.x, half.y, half.z));

            // Twelve triangles, two per face. Indices are relative to start, the vertex count
            // before this box, so each box references only its own vertices. Face 0, 2, 1 on the
            // -z side is clockwise when viewed from -z, which is the winding Unity treats as
            // front-facing.
            int[] indexes = {
                0, 2, 1, 0, 3, 2,
                4, 5, 6, 4, 6, 7,
                0, 1, 5, 0, 5, 4,
                2, 3, 7, 2, 7, 6,
                1, 2, 6, 1, 6, 5,
                3, 0, 4, 3, 4, 7
            };
            foreach (int index in indexes) {
                triangles.Add(start + index);
            }

            AddUvs(uvs, region);
        }

        private static void AddUvs(List<Vector2> uvs, AtlasRegion region) {
            // u falls on the center of the region's texel: Wood (2) gives (2 + 0.5) / 5 = 0.5, and
            // Shadow (4) gives 0.9. With point filtering, sampling a texel center returns exactly
            // that texel's color.
            float u = ((int)region + 0.5f) / 5f;
            for (int i = 0; i < 8; i++) {
                uvs.Add(new Vector2(u, 0.5f));
            }
        }

        /// <summary>
        /// The integer values are atlas texel columns. A new value needs a matching texel, a wider
        /// atlas and a new divisor in AddUvs.
        /// </summary>
        private enum AtlasRegion {
            Metal = 0,
            DarkMetal = 1,
            Wood = 2,
            Grip = 3,
            Shadow = 4
        }
    }
}
