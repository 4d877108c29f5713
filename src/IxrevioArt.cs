/*
 * Rebuilds the portrait face of an area's model mesh as carved wood. Build sorts the native
 * triangles into face and kept sets, walks the single vertex loop where they meet, and
 * triangulates that loop with Triangulate. It then subdivides each triangle with Grid and lifts it
 * onto a height field from VisageDepth, Brooch and Cut. The rest of the mesh is copied, with hood
 * triangles grooved by HairCut. Everything collects in a Surface whose four extra submeshes get
 * new Wood materials. The new mesh and materials are assigned only after the rebuilt face passes
 * an edge-count and manifold check; any failed precondition logs a warning or returns and leaves
 * the native mesh in place.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MelsaNex
{
    static class IxrevioArt
    {
        static bool In(Vector2 p, float a, float b, float c, float d) => p.x >= a && p.x <= c && p.y >= b && p.y <= d;
        /// <summary>
        /// Ten UV boxes. A triangle counts as face when each of its three UVs lies in some box, and
        /// the three may fall in different boxes.
        /// </summary>
        static bool Face(Vector2 p) => In(p,.643f,.701f,.812f,.822f) || In(p,.831f,.026f,.915f,.161f) ||
            In(p,.837f,.826f,.929f,.891f) || In(p,.511f,.896f,.581f,.988f) || In(p,.881f,.216f,.915f,.259f) ||
            In(p,.929f,.215f,.963f,.258f) || In(p,.84f,.936f,.855f,.967f) || In(p,.91f,.936f,.923f,.965f) ||
            In(p,.027f,.937f,.036f,.953f) || In(p,.09f,.937f,.094f,.954f);
        /// <summary>
        /// Two narrow UV boxes. Copied triangles lying wholly inside them move to the robe submesh
        /// and get WoodUV instead of their image UVs.
        /// </summary>
        static bool BeardSeam(Vector2 p) => In(p,.942f,.418f,.951f,.480f) || In(p,.942f,.535f,.951f,.597f);
        /// <summary>
        /// Decides whether a native triangle is dropped and rebuilt. Build calls it in both passes
        /// with the same arguments, so the face count, the seam edges and the skipped triangles
        /// stay consistent.
        /// </summary>
        static bool ReplaceTriangle(Vector3[] v, Vector2[] uv, int a, int b, int c, int sub)
        {
            if (Face(uv[a]) && Face(uv[b]) && Face(uv[c])) return true;
            Vector3 p = v[a], q = v[b], r = v[c];
            // Otherwise the test is by position: every corner has y in [.98, 1.95] and z above
            // .15, the mean z is above .20, and in submesh 0 the lowest corner must also be above
            // y 1.10. Corners at y 1.05, 1.2 and 1.3 are kept in submesh 0 but replaced in submesh
            // 1.
            return p.y >= .98f && q.y >= .98f && r.y >= .98f && p.y <= 1.95f && q.y <= 1.95f && r.y <= 1.95f &&
                p.z > .15f && q.z > .15f && r.z > .15f && (p.z + q.z + r.z) / 3f > .20f &&
                (sub != 0 || Mathf.Min(p.y, Mathf.Min(q.y, r.y)) > 1.10f);
        }
        /// <summary>
        /// Two UV boxes marking triangles that the copy pass subdivides eightfold and grooves with
        /// HairCut.
        /// </summary>
        static bool Hood(Vector2 p) => In(p,.474f,.027f,.598f,.245f) || In(p,.652f,.027f,.776f,.245f);
        /// <summary>
        /// Quantizes to 1e-4 units, so copies of a vertex split across UV or submesh seams share
        /// one key; x = .12346 becomes 1235.
        /// </summary>
        static Vector3Int Key(Vector3 p) => new Vector3Int(Mathf.RoundToInt(p.x * 10000), Mathf.RoundToInt(p.y * 10000), Mathf.RoundToInt(p.z * 10000));
        /// <summary>
        /// Orders the two endpoint strings ordinally, so (a, b) and (b, a) give the same undirected
        /// key.
        /// </summary>
        static string Edge(Vector3Int a, Vector3Int b)
        {
            string x = a.ToString(), y = b.ToString();
            return string.CompareOrdinal(x, y) < 0 ? x + '/' + y : y + '/' + x;
        }
        /// <summary>
        /// Projects xy onto a fixed UV window: u = .29 + .07x, and v runs from .57 at y .94 to .74
        /// at y 2.28, clamped outside that range. For x 0, y 1.61 the result is (.29, .655).
        /// </summary>
        static Vector2 WoodUV(Vector3 p) => new Vector2(.29f + p.x * .07f, .57f + Mathf.Clamp01((p.y - .94f) / 1.34f) * .17f);
        /// <summary>
        /// Robe surface depth: .52 at x 0, y 1, dropping .10 per unit of height and curving back
        /// with x²; at x .5, y 1.5 it is .52 - .05 - .10 = .37.
        /// </summary>
        static float RobeDepth(Vector3 p) => .52f - .10f * (p.y - 1f) - .40f * p.x * p.x;
        /// <summary>
        /// Pulls the chest region onto RobeDepth. Both the copied triangles and the seam loop pass
        /// through it, so the rim and its neighbours move identically.
        /// </summary>
        static Vector3 Chest(Vector3 p)
        {
            if (p.y < .95f || p.y > 1.82f || p.z < .24f) return p;
            // The product of four ramps is 0 at the box edges and reaches 1 within .16 in y and x
            // and within .07 in z, so the pull fades out without a step. At x 0, y 1.4, z .40
            // every ramp is 1, and z becomes .48.
            float blend = Mathf.Clamp01((p.y - .95f) / .16f) * Mathf.Clamp01((1.82f - p.y) / .16f) *
                Mathf.Clamp01((.52f - Mathf.Abs(p.x)) / .16f) * Mathf.Clamp01((p.z - .24f) / .07f);
            p.z = Mathf.Lerp(p.z, RobeDepth(p), blend);
            return p;
        }
        /// <summary>
        /// Mask for the recessed cuts, in (0, 1]. lipA peaks at |x| .098, y 2.125, and lipB peaks
        /// along a shallow curve through x 0, y 1.968; taking the max keeps overlaps from adding
        /// up.
        /// </summary>
        static float Cut(Vector3 p)
        {
            float lipA = Mathf.Exp(-Mathf.Pow((Mathf.Abs(p.x) - .098f) / .043f, 4) -
                Mathf.Pow((p.y - 2.125f) / .014f, 2));
            float lipB = Mathf.Exp(-Mathf.Pow(p.x / .069f, 6) -
                Mathf.Pow((p.y - (1.968f + .010f * Mathf.Pow(p.x / .070f, 2))) / .009f, 2));
            return Mathf.Max(lipA, lipB);
        }
        /// <summary>
        /// Relief mask in [0, 1] around x 0, y 1.48. It is the max of a ring, two square eyes, a
        /// tapered chevron and a square star, each with an edge about .008 soft. VisageDepth raises
        /// it by .008, and Build sends values above .25 to the gold submesh.
        /// </summary>
        static float Brooch(Vector3 p)
        {
            float dx = p.x, dy = p.y - 1.48f;
            float brooch = Mathf.Sqrt(dx * dx + dy * dy);
            // Band of half-width .027 around radius .132: at radius .132 the value is 1, and at
            // .165 it is clamped to 0.
            float ring = Mathf.Clamp01((.027f - Mathf.Abs(brooch - .132f)) / .008f);
            if (dy < -.065f && Mathf.Abs(dx) < .073f) ring = 0;
            float eyes = 0;
            for (int side = -1; side <= 1; side += 2)
            {
                // Chebyshev distance, so each eye is a square of half-size .034 centred .098 to
                // the side and .093 below the centre.
                float d = Mathf.Max(Mathf.Abs(dx - side * .098f), Mathf.Abs(dy + .093f));
                eyes = Mathf.Max(eyes, Mathf.Clamp01((.034f - d) / .008f));
            }
            Vector2 a = new Vector2(-.190f, -.150f), b = new Vector2(.105f, .108f);
            Vector2 ab = b - a, ap = new Vector2(dx, dy) - a;
            // Projection of the point onto segment a→b; points beyond either end leave the chevron
            // at 0.
            float t = Vector2.Dot(ap, ab) / ab.sqrMagnitude;
            float chevron = 0;
            if (t >= 0 && t <= 1)
            {
                float distance = (ap - ab * t).magnitude;
                // The width tapers from .001 at a to .019 at b, forming a wedge that ends on the
                // star at b.
                float width = Mathf.Lerp(.001f, .019f, t);
                chevron = Mathf.Clamp01((width - distance) / .006f);
            }
            float star = Mathf.Clamp01((.030f - Mathf.Max(Mathf.Abs(dx - .105f), Mathf.Abs(dy - .108f))) / .008f);
            return Mathf.Max(ring, Mathf.Max(eyes, Mathf.Max(chevron, star)));
        }
        /// <summary>
        /// Height field giving z from x and y. Below y 1.70 it is the robe plus brooch relief, from
        /// 1.86 up it is the sculpted head, and between the two SmoothStep blends them so the
        /// surface stays continuous.
        /// </summary>
        static float VisageDepth(Vector3 p)
        {
            if (p.y < 1.70f) return RobeDepth(p) + .008f * Brooch(p);
            // 1 at x 0 and 0 for |x| ≥ .235. There the loft term vanishes and the depth falls back
            // to .29 plus the small bumps.
            float side = Mathf.Clamp01(1f - Mathf.Pow(p.x / .235f, 2));
            // Piecewise-linear profile in y. Lerp clamps its parameter, so below 1.78 the value
            // stays .340. At y 1.97 it is .402 + .021 × .5 = .4125.
            float loft = p.y < 1.86f
                ? Mathf.Lerp(.340f, .402f, (p.y - 1.78f) / .08f)
                : p.y < 2.08f
                    ? Mathf.Lerp(.402f, .423f, (p.y - 1.86f) / .22f)
                    : Mathf.Lerp(.423f, .350f, (p.y - 2.08f) / .19f);
            float mouthFill = .071f * Mathf.Exp(-Mathf.Pow(p.x / .032f, 2) - Mathf.Pow((p.y - 2.065f) / .065f, 2));
            float bottomLip = .008f * Mathf.Exp(-Mathf.Pow((Mathf.Abs(p.x) - .095f) / .055f, 2) - Mathf.Pow((p.y - 2.168f) / .018f, 2));
            // Lifts the .29 base by the loft, scaled by the square root of side, adds two bumps,
            // and sinks the Cut regions by up to .017.
            float strongDepth = .29f + (loft - .29f) * Mathf.Sqrt(side) + mouthFill + bottomLip - .017f * Cut(p);
            // At y 1.78 the SmoothStep weight is .5, giving the average of the robe and head
            // depths.
            return p.y < 1.86f ? Mathf.Lerp(RobeDepth(p), strongDepth, Mathf.SmoothStep(0, 1, (p.y - 1.70f) / .16f)) : strongDepth;
        }
        /// <summary>
        /// Groove mask in [0, 1] for hood points. It is 0 unless z ≥ .245 and y is in [1.47, 2.25];
        /// t runs from 0 at the top to 1 at the bottom.
        /// </summary>
        static float HairCut(Vector3 p)
        {
            if (p.z < .245f || p.y < 1.47f || p.y > 2.25f) return 0;
            float t = (2.25f - p.y) / .78f;
            float centre = .300f + .075f * Mathf.Sin(t * Mathf.PI * .8f);
            float edge = .038f * Mathf.Sin(t * Mathf.PI * 7f);
            // Two wavy lines at |x| = centre ± edge, mirrored in x. The groove is 1 on the nearer
            // line and 0 beyond .015 from it.
            float d = Mathf.Min(Mathf.Abs(Mathf.Abs(p.x) - (centre + edge)),
                Mathf.Abs(Mathf.Abs(p.x) - (centre - edge)));
            float groove = Mathf.Clamp01(1 - d / .015f);
            // Fades the groove out within 1/12 of t at both ends.
            return groove * Mathf.Clamp01(t * 12f) * Mathf.Clamp01((1 - t) * 12f);
        }
        /// <summary>
        /// Signed z of (b - a) × (c - a) in xy, positive when a, b, c turn counterclockwise.
        /// </summary>
        static float Cross(Vector3 a, Vector3 b, Vector3 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        /// <summary>
        /// Twice the xy area over the sum of squared edge lengths. It is 0 when degenerate and
        /// highest for an equilateral triangle: (√3/2)s² / 3s² ≈ .289. The value does not depend on
        /// scale.
        /// </summary>
        static double Quality(Vector3 a, Vector3 b, Vector3 c)
        {
            double ax = b.x - a.x, ay = b.y - a.y, bx = c.x - a.x, by = c.y - a.y;
            double cx = c.x - b.x, cy = c.y - b.y;
            double area = System.Math.Abs(ax * by - ay * bx);
            double edges = ax * ax + ay * ay + bx * bx + by * by + cx * cx + cy * cy;
            return area / edges;
        }
        /// <summary>
        /// Triangulates a counterclockwise simple polygon in xy into index triples. Ear clipping
        /// always cuts the valid ear of best Quality. Edge flips then raise the worse triangle on
        /// each edge. A 56-point loop yields 54 triangles, since each pass removes one vertex.
        /// </summary>
        static List<int> Triangulate(List<Vector3> polygon)
        {
            var remaining = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(0, polygon.Count));
            var result = new List<int[]>();
            int guard = 0;
            while (remaining.Count > 2 && guard++ < 1000)
            {
                int bestAt = -1; double bestQuality = -1; int[] bestTriangle = null;
                for (int at = 0; at < remaining.Count; at++)
                {
                    int a = remaining[(at + remaining.Count - 1) % remaining.Count];
                    int b = remaining[at];
                    int c = remaining[(at + 1) % remaining.Count];
                    // Skips reflex and near-collinear corners, which relies on the
                    // counterclockwise order Build sets.
                    if (Cross(polygon[a], polygon[b], polygon[c]) <= 1e-7f) continue;
                    bool empty = true;
                    foreach (int other in remaining)
                    {
                        if (other == a || other == b || other == c) continue;
                        Vector3 o = polygon[other];
                        // Points on the candidate's edges count as inside, so an ear touching
                        // another loop vertex is rejected.
                        if (Cross(polygon[a], polygon[b], o) >= 0 && Cross(polygon[b], polygon[c], o) >= 0 &&
                            Cross(polygon[c], polygon[a], o) >= 0) { empty = false; break; }
                    }
                    if (!empty) continue;
                    double quality = Quality(polygon[a], polygon[b], polygon[c]);
                    if (quality > bestQuality) { bestQuality = quality; bestAt = at; bestTriangle = new[] { a, b, c }; }
                }
                // Build catches this, logs it and keeps the native mesh.
                if (bestAt < 0) throw new System.InvalidOperationException("IXREVIO facial boundary could not be triangulated safely");
                result.Add(bestTriangle);
                remaining.RemoveAt(bestAt);
            }
            int flips = 0;
            // Each loop rebuilds the edge-to-triangle map and makes at most one flip, for at most
            // 1000 loops.
            for (int loop = 0; loop < 1000; loop++)
            {
                var edgeTriangles = new Dictionary<ulong, List<int>>();
                for (int t = 0; t < result.Count; t++)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        uint x = (uint)result[t][i], y = (uint)result[t][(i + 1) % 3];
                        ulong key = ((ulong)System.Math.Min(x, y) << 32) | System.Math.Max(x, y);
                        if (!edgeTriangles.TryGetValue(key, out var owners)) edgeTriangles[key] = owners = new List<int>();
                        owners.Add(t);
                    }
                }
                bool flipped = false;
                foreach (var edge in edgeTriangles)
                {
                    // Only edges shared by exactly two triangles can flip.
                    if (edge.Value.Count != 2) continue;
                    int a = (int)(edge.Key >> 32), b = (int)(edge.Key & 0xffffffffUL);
                    int t0 = edge.Value[0], t1 = edge.Value[1];
                    int c = System.Linq.Enumerable.First(result[t0], x => x != a && x != b);
                    int d = System.Linq.Enumerable.First(result[t1], x => x != a && x != b);
                    // Flips only when a and b lie strictly on opposite sides of c–d, which means
                    // quad a c b d is convex.
                    if (Cross(polygon[c], polygon[d], polygon[a]) * Cross(polygon[c], polygon[d], polygon[b]) >= 0) continue;
                    double before = System.Math.Min(Quality(polygon[a], polygon[b], polygon[c]), Quality(polygon[a], polygon[b], polygon[d]));
                    double after = System.Math.Min(Quality(polygon[c], polygon[d], polygon[a]), Quality(polygon[c], polygon[d], polygon[b]));
                    // Needs a strict gain in minimum quality, which also prevents flipping back
                    // and forth.
                    if (after <= before + 1e-7) continue;
                    // The sign test keeps both new triangles counterclockwise.
                    result[t0] = Cross(polygon[c], polygon[d], polygon[a]) > 0 ? new[] { c, d, a } : new[] { c, a, d };
                    result[t1] = Cross(polygon[d], polygon[c], polygon[b]) > 0 ? new[] { d, c, b } : new[] { d, b, c };
                    // Triangle contents changed, so the edge map is stale and must be rebuilt.
                    flips++; flipped = true; break;
                }
                if (!flipped) break;
            }
            UnityEngine.Debug.Log("[IXREVIO Green house] Carving triangulation quality min=" +
                System.Linq.Enumerable.Min(result, t => Quality(polygon[t[0]], polygon[t[1]], polygon[t[2]])) +
                ", improving flips=" + flips);
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.SelectMany(result, t => t));
        }
        /// <summary>
        /// Copies source, registers the copy through resources.Own, tints _Color and switches
        /// emission off, checking each property before setting it.
        /// </summary>
        static Material Wood(Material source, Color tint, string name, IxrevioSceneResources resources)
        {
            var mat = resources.Own(new Material(source));
            mat.name = name;
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
            if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", null);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            mat.DisableKeyword("_EMISSION"); return mat;
        }

        /// <summary>
        /// Swaps area.m_model's mesh for the carved version. It returns silently when the renderer
        /// or mesh is missing, when fewer than two materials are present, or when the vertex, UV
        /// and normal counts differ.
        /// </summary>
        internal static void Build(GameObject go, PrivateArea area, IxrevioSceneResources resources)
        {
            MeshRenderer model = area.m_model;
            if (!model) return;
            MeshFilter filter = model.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh || model.sharedMaterials.Length < 2) return;
            Mesh native = filter.sharedMesh;
            Vector3[] v = native.vertices; Vector2[] uv = native.uv; Vector3[] normals = native.normals;
            if (v.Length != uv.Length || normals.Length != v.Length) return;

            // Maps keyed by quantized positions: edgeCounts records which sides use an edge,
            // edgePairs holds its endpoints, and original holds the native position behind each
            // key.
            var edgeCounts = new Dictionary<string, int>(); var edgePairs = new Dictionary<string, Vector3Int[]>();
            var original = new Dictionary<Vector3Int, Vector3>(); int faceTriangles = 0;
            for (int sub = 0; sub < native.subMeshCount; sub++)
            {
                int[] t = native.GetTriangles(sub);
                for (int i = 0; i < t.Length; i += 3)
                {
                    bool face = ReplaceTriangle(v, uv, t[i], t[i + 1], t[i + 2], sub);
                    if (face) faceTriangles++;
                    for (int e = 0; e < 3; e++)
                    {
                        Vector3Int a = Key(v[t[i + e]]), b = Key(v[t[i + (e + 1) % 3]]);
                        original[a] = v[t[i + e]]; original[b] = v[t[i + (e + 1) % 3]];
                        string edge = Edge(a, b);
                        // Bit 1 marks use by a face triangle and bit 2 by a kept one, so an edge
                        // ending at 3 lies on the seam between them.
                        edgeCounts.TryGetValue(edge, out int bits); edgeCounts[edge] = bits | (face ? 1 : 2);
                        edgePairs[edge] = new[] { a, b };
                    }
                }
            }
            // Any replaced-triangle count other than 312 leaves the artwork unchanged.
            if (faceTriangles != 312)
            {
                UnityEngine.Debug.LogWarning("[IXREVIO Green house] Native full-face layout changed; preserving vanilla artwork."); return;
            }
            var boundaryAdjacency = new Dictionary<Vector3Int, List<Vector3Int>>();
            foreach (var pair in edgeCounts) if (pair.Value == 3)
            {
                Vector3Int[] p = edgePairs[pair.Key];
                foreach (Vector3Int q in p) if (!boundaryAdjacency.ContainsKey(q)) boundaryAdjacency[q] = new List<Vector3Int>();
                boundaryAdjacency[p[0]].Add(p[1]); boundaryAdjacency[p[1]].Add(p[0]);
            }
            // The seam must have 56 vertices, each with exactly two neighbours.
            if (boundaryAdjacency.Count != 56 || System.Linq.Enumerable.Any(boundaryAdjacency, p => p.Value.Count != 2))
            { UnityEngine.Debug.LogWarning("[IXREVIO Green house] Facial boundary invalid; preserving vanilla artwork."); return; }
            var ordered = new List<Vector3>();
            // Walks the loop without stepping back to previous, which starts as a sentinel so the
            // first step may take either neighbour. Chest keeps each point level with the copied
            // neighbours.
            Vector3Int start = System.Linq.Enumerable.First(boundaryAdjacency.Keys), current = start;
            Vector3Int previous = new Vector3Int(int.MinValue, 0, 0);
            do
            {
                ordered.Add(Chest(original[current]));
                Vector3Int next = System.Linq.Enumerable.First(boundaryAdjacency[current], p => p != previous);
                previous = current; current = next;
                // Gives up if the walk passes 56 points without closing.
                if (ordered.Count > 56) return;
            } while (current != start);
            // Shoelace sum in xy. Reversing a clockwise loop gives Triangulate the
            // counterclockwise order its corner and inside tests assume.
            float signedArea = 0;
            for (int i = 0; i < ordered.Count; i++)
            {
                Vector3 a = ordered[i], b = ordered[(i + 1) % ordered.Count];
                signedArea += a.x * b.y - b.x * a.y;
            }
            if (signedArea < 0) ordered.Reverse();

            List<int> boundaryTriangles;
            try { boundaryTriangles = Triangulate(ordered); }
            catch (System.Exception ex) { UnityEngine.Debug.LogWarning("[IXREVIO Green house] " + ex.Message); return; }
            // Keeps every native submesh index and appends gold, face, dark-cut and robe, in that
            // order.
            var output = new Surface(native.subMeshCount + 4);
            int goldIndex = native.subMeshCount, faceIndex = goldIndex + 1, darkIndex = goldIndex + 2, robeIndex = goldIndex + 3;
            // Copy non-face mesh wholesale, including native hood/robe welded seams.
            for (int sub = 0; sub < native.subMeshCount; sub++)
            {
                int[] t = native.GetTriangles(sub);
                for (int i = 0; i < t.Length; i += 3)
                {
                    int ia = t[i], ib = t[i + 1], ic = t[i + 2];
                    if (ReplaceTriangle(v, uv, ia, ib, ic, sub)) continue;
                    bool hood = Hood(uv[ia]) && Hood(uv[ib]) && Hood(uv[ic]);
                    bool seam = BeardSeam(uv[ia]) && BeardSeam(uv[ib]) && BeardSeam(uv[ic]);
                    // Hood triangles split into 64 pieces so the groove can be carved; divisions 1
                    // reproduces the triangle itself.
                    int divisions = hood ? 8 : 1;
                    System.Func<Vector3, Vector3> position = w =>
                    {
                        Vector3 q = Chest(v[ia]) * w.x + Chest(v[ib]) * w.y + Chest(v[ic]) * w.z;
                        if (hood)
                        {
                            Vector3 n = (normals[ia] * w.x + normals[ib] * w.y + normals[ic] * w.z).normalized;
                            // Pushes the point inward along the normal by up to .014. The factor
                            // on the smallest barycentric weight is 0 on the triangle's own edges,
                            // so shared and welded edges stay put. Every interior point of the
                            // 8-grid has a weight of at least 1/8, so its factor is 3, clamped to
                            // 1.
                            q -= n * (HairCut(q) * .014f * Mathf.Clamp01(Mathf.Min(w.x, Mathf.Min(w.y, w.z)) * 24f));
                        }
                        return q;
                    };
                    Grid(divisions, (wa, wb, wc) =>
                    {
                        System.Func<Vector3, Vector3> normal = w => (normals[ia] * w.x + normals[ib] * w.y + normals[ic] * w.z).normalized;
                        System.Func<Vector3, Vector2> imageUv = w => uv[ia] * w.x + uv[ib] * w.y + uv[ic] * w.z;
                        Vector3 A = position(wa), B = position(wb), C = position(wc);
                        // Seam pieces go to robe. Grooved hood pieces outside submesh 0 whose
                        // centroid mask exceeds .4 go to gold. The rest keep their native submesh.
                        int submesh = seam ? robeIndex : hood && sub != 0 && HairCut((A + B + C) / 3f) > .4f ? goldIndex : sub;
                        // Hood and seam pieces get flat normals from Surface.Add, and the others
                        // keep their native normals.
                        output.Add(A, B, C, normal(wa), normal(wb), normal(wc), seam ? WoodUV(A) : imageUv(wa), seam ? WoodUV(B) : imageUv(wb), seam ? WoodUV(C) : imageUv(wc), submesh, hood || seam);
                    });
                }
            }
            // Blends a point's z onto VisageDepth, using its xy distance to the nearest loop
            // segment as the weight.
            System.Func<Vector3, Vector3> sculpt = p => {
                // Determine lateral depth from the ordered boundary, not an area
                // coordinate spanning every boundary point.
                float boundaryDistance = float.MaxValue;
                for (int i = 0; i < ordered.Count; i++)
                {
                    Vector3 a = ordered[i], b = ordered[(i + 1) % ordered.Count];
                    Vector2 ab = new Vector2(b.x - a.x, b.y - a.y), ap = new Vector2(p.x - a.x, p.y - a.y);
                    float t = Mathf.Clamp01(Vector2.Dot(ap, ab) / ab.sqrMagnitude);
                    boundaryDistance = Mathf.Min(boundaryDistance, (ap - ab * t).magnitude);
                }
                // The weight is 0 on the rim, which keeps the z shared with the copied mesh, and
                // reaches 1 at .045 inside.
                p.z = Mathf.Lerp(p.z, VisageDepth(p), Mathf.SmoothStep(0, 1, Mathf.Clamp01(boundaryDistance / .045f)));
                return p;
            };
            // Vertices from here on form the rebuilt face; the weld, normal and manifold steps
            // touch only these.
            int boundarySurfaceStart = output.v.Count;
            // Snaps a point on loop edge ia–ib to one of 24 even steps. Ordering the endpoints by
            // index makes two triangles sharing an edge compute identical points whichever way
            // they traverse it.
            System.Func<int, int, float, Vector3> edgePoint = (ia, ib, t) =>
            {
                int i = Mathf.RoundToInt(t * 24);
                // Mirrors the step; t .25 from 30 to 12 becomes step 18 from 12 to 30.
                if (ia > ib) { int swap = ia; ia = ib; ib = swap; i = 24 - i; }
                return i == 0 ? ordered[ia] : i == 24 ? ordered[ib] : ordered[ia] + (ordered[ib] - ordered[ia]) * (i / 24f);
            };
            // Continuous full-face geometry: replace every triangle of the native
            // portrait mask and weld each face to the ordered boundary rim.
            for (int i = 0; i < boundaryTriangles.Count; i += 3)
            {
                int ia = boundaryTriangles[i], ib = boundaryTriangles[i + 1], ic = boundaryTriangles[i + 2];
                Vector3 a = ordered[ia], b = ordered[ib], c = ordered[ic];
                int divisions = 24;
                // A weight that is exactly 0 marks a grid point on an edge, and edgePoint is
                // called with the later vertex's weight as t. Grid yields exact zeros because 1 -
                // d/d is 0 in float.
                System.Func<Vector3, Vector3> sample = w => sculpt(w.x == 0 ? edgePoint(ib, ic, w.z) : w.y == 0 ? edgePoint(ia, ic, w.z) : w.z == 0 ? edgePoint(ia, ib, w.y) : a * w.x + b * w.y + c * w.z);
                Grid(divisions, (wa, wb, wc) => {
                    Vector3 A = sample(wa), B = sample(wb), C = sample(wc), centre = (A + B + C) / 3f;
                    // Priority order: brooch relief, then cuts, then robe below y 1.82, then face.
                    int submesh = Brooch(centre) > .25f ? goldIndex :
                        Cut(centre) > .48f ? darkIndex : centre.y < 1.82f ? robeIndex : faceIndex;
                    // The forward normals are ignored because recalc is true.
                    output.Add(A, B, C, Vector3.forward, Vector3.forward, Vector3.forward, WoodUV(A), WoodUV(B), WoodUV(C), submesh, true);
                });
            }
            // Averages the flat normals of rebuilt vertices sharing a quantized position, which
            // smooths shading across the grids.
            var boundarySum = new Dictionary<Vector3Int, Vector3>();
            for (int i = boundarySurfaceStart; i < output.v.Count; i++)
            {
                Vector3Int key = Key(output.v[i]); boundarySum.TryGetValue(key, out Vector3 sum);
                boundarySum[key] = sum + output.n[i];
            }
            for (int i = boundarySurfaceStart; i < output.v.Count; i++) output.n[i] = boundarySum[Key(output.v[i])].normalized;
            // Merges rebuilt vertices with equal xy to 1e-5, keeping the first one's normal and
            // UV. Earlier vertices are copied one-to-one, so their indices map to themselves.
            var weldedOutput = new Surface(output.triangles.Length); var remap = new int[output.v.Count];
            var existing = new Dictionary<Vector2Int, int>();
            for (int i = 0; i < output.v.Count; i++)
            {
                Vector3 point = output.v[i];
                Vector2Int pointKey = new Vector2Int(Mathf.RoundToInt(point.x * 100000), Mathf.RoundToInt(point.y * 100000));
                if (i >= boundarySurfaceStart && existing.TryGetValue(pointKey, out int at)) remap[i] = at;
                else
                {
                    at = weldedOutput.v.Count; remap[i] = at;
                    weldedOutput.v.Add(point); weldedOutput.n.Add(output.n[i]); weldedOutput.uv.Add(output.uv[i]);
                    if (i >= boundarySurfaceStart) existing[pointKey] = at;
                }
            }
            for (int sub = 0; sub < output.triangles.Length; sub++) foreach (int i in output.triangles[sub]) weldedOutput.triangles[sub].Add(remap[i]);
            output = weldedOutput;
            // For vertices at least .045 from the rim, the normal is blended toward the analytic
            // VisageDepth normal, fully by .065.
            for (int i = boundarySurfaceStart; i < output.v.Count; i++)
            {
                Vector3 point = output.v[i]; float boundaryDistance = float.MaxValue;
                for (int j = 0; j < ordered.Count; j++)
                {
                    Vector3 a = ordered[j], b = ordered[(j + 1) % ordered.Count];
                    Vector2 ab = new Vector2(b.x - a.x, b.y - a.y), ap = new Vector2(point.x - a.x, point.y - a.y);
                    float t = Mathf.Clamp01(Vector2.Dot(ap, ab) / ab.sqrMagnitude);
                    boundaryDistance = Mathf.Min(boundaryDistance, (ap - ab * t).magnitude);
                }
                if (boundaryDistance < .045f) continue;
                const float h = .0005f;
                // Central differences with step .0005. (-dz/dx, -dz/dy, 1) is the normal of z =
                // VisageDepth(x, y), facing +z.
                float dx = (VisageDepth(point + Vector3.right * h) - VisageDepth(point - Vector3.right * h)) / (2 * h);
                float dy = (VisageDepth(point + Vector3.up * h) - VisageDepth(point - Vector3.up * h)) / (2 * h);
                Vector3 cavityNormal = new Vector3(-dx, -dy, 1).normalized;
                output.n[i] = Vector3.Lerp(output.n[i], cavityNormal, Mathf.SmoothStep(0, 1, Mathf.Clamp01((boundaryDistance - .045f) / .020f))).normalized;
            }

            // The complete portrait+rim carving surface must be manifold.
            var carvingEdges = new Dictionary<ulong, int>();
            // Counts uses of each undirected edge among triangles made only of rebuilt vertices.
            for (int sub = 0; sub < output.triangles.Length; sub++)
            {
                var ti = output.triangles[sub];
                for (int i = 0; i < ti.Count; i += 3)
                {
                    if (ti[i] < boundarySurfaceStart || ti[i + 1] < boundarySurfaceStart || ti[i + 2] < boundarySurfaceStart) continue;
                    for (int e = 0; e < 3; e++)
                    {
                        uint a = (uint)ti[i + e], b = (uint)ti[i + (e + 1) % 3];
                        ulong key = ((ulong)System.Math.Min(a, b) << 32) | System.Math.Max(a, b);
                        carvingEdges.TryGetValue(key, out int count); carvingEdges[key] = count + 1;
                    }
                }
            }
            // Edges used once are open, and edges used more than twice are non-manifold. Each loop
            // segment becomes 24 rim edges, so a closed 56-point loop must give 1344 open edges.
            int carvingOuterEdges = System.Linq.Enumerable.Count(carvingEdges, e => e.Value == 1);
            int carvingExtraEdges = System.Linq.Enumerable.Count(carvingEdges, e => e.Value > 2);
            // The completed carving surface has one 24-segment native boundary.  Any
            // additional open edge means the replacement mesh itself is holed.
            if (carvingOuterEdges != ordered.Count * 24 || carvingExtraEdges != 0)
            {
                // Nothing is assigned here, so the native mesh and materials remain.
                UnityEngine.Debug.LogWarning("[IXREVIO Green house] Reconstructed face topology validation failed: open=" + carvingOuterEdges + ", expected outer=" + ordered.Count * 24 + ", nonmanifold=" + carvingExtraEdges + ". Keeping native artwork.");
            }
            else
            {
                UnityEngine.Debug.Log("[IXREVIO Green house] Reconstructed face welded topology PASS: " + carvingOuterEdges + " outer edges, zero extra/internal open edges, zero nonmanifold edges.");
                var mesh = resources.Own(new Mesh()); mesh.name = "IXREVIO integrated native carving";
                if (output.v.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(output.v); mesh.SetNormals(output.n); mesh.SetUVs(0, output.uv);
                mesh.subMeshCount = output.triangles.Length;
                for (int i = 0; i < output.triangles.Length; i++) mesh.SetTriangles(output.triangles[i], i, false);
                // Triangles were set without bounds, so the native bounds are reused.
                mesh.bounds = native.bounds; mesh.RecalculateTangents();

                // The last native material is the template for all four new ones.
                Material[] mats = model.sharedMaterials; Material source = mats[mats.Length - 1];
                Material golden = Wood(source, new Color(1.15f, .96f, .55f), "IXREVIO carved golden grain", resources);
                // One unnormal-mapped, emission-free composite wood material drives
                // the entire face+coif+robe carving.
                Material homogeneousFace = Wood(source, new Color(1.12f, 1.06f, .96f), "IXREVIO continuous face and robe wood", resources);
                Material solidDark = Wood(source, new Color(.48f, .39f, .28f), "IXREVIO recessed facial cuts", resources);
                if (homogeneousFace.HasProperty("_BumpMap")) homogeneousFace.SetTexture("_BumpMap", null);
                homogeneousFace.DisableKeyword("_NORMALMAP");
                Material robeGrain = Wood(source, Color.white, "IXREVIO matching robe grain", resources);
                // Appended in the same order as goldIndex through robeIndex.
                model.sharedMaterials = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(mats, new[] { golden, homogeneousFace, solidDark, robeGrain }));
                filter.sharedMesh = mesh; model.enabled = true;
                UnityEngine.Debug.Log("[IXREVIO Green house] Continuous full-face replacement: " + faceTriangles + " native face triangles replaced, " + ordered.Count + " shared boundary points, " + output.v.Count + " vertices; original body emission and snow materials retained.");
            }
        }
        /// <summary>
        /// Splits a triangle into divisions² pieces in barycentric weights and passes each piece's
        /// corner weights to emit, keeping the parent's winding. Row r holds divisions - r upward
        /// pieces and divisions - r - 1 downward pieces, so 24 gives 576.
        /// </summary>
        static void Grid(int divisions, System.Action<Vector3, Vector3, Vector3> emit)
        {
            // Weights are (1 - (row + col)/d, col/d, row/d): col moves toward the second corner
            // and row toward the third.
            System.Func<int,int,Vector3> at=(row,col)=>new Vector3(1-(row+col)/(float)divisions,col/(float)divisions,row/(float)divisions);
            for(int row=0;row<divisions;row++) for(int col=0;col<divisions-row;col++) {
                emit.Invoke(at.Invoke(row,col),at.Invoke(row,col+1),at.Invoke(row+1,col));
                if (col<divisions-row-1) emit.Invoke(at.Invoke(row,col+1),at.Invoke(row+1,col+1),at.Invoke(row+1,col));
            }
        }
        /// <summary>
        /// Unindexed triangle soup: each Add appends three fresh vertices, and triangles holds one
        /// index list per submesh.
        /// </summary>
        sealed class Surface
        {
            internal List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            internal List<Vector2> uv = new List<Vector2>(); internal List<int>[] triangles;
            internal Surface(int count) { triangles = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, count), i => new List<int>())); }
            // Carved geometry gets flat recalculated normals; unchanged triangles
            // keep their native normals.
            internal void Add(Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Vector2 ua, Vector2 ub, Vector2 uc, int sub, bool recalc)
            {
                int i = v.Count; v.Add(a); v.Add(b); v.Add(c); uv.Add(ua); uv.Add(ub); uv.Add(uc);
                if (recalc) { Vector3 n = Vector3.Cross(b - a, c - a).normalized; this.n.Add(n); this.n.Add(n); this.n.Add(n); }
                else { this.n.Add(na); this.n.Add(nb); this.n.Add(nc); }
                triangles[sub].Add(i); triangles[sub].Add(i + 1); triangles[sub].Add(i + 2);
            }
        }
    }
}
