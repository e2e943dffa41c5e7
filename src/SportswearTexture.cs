/*
 * Rasterises one sportswear piece into a 256×256 indexed texture laid over a readable body mesh's
 * UV layout, then expands that texture into one RGBA map per palette. The constructor copies the
 * mesh's positions, normals, UVs and triangles and scales them once. Create walks every UV
 * triangle and uses barycentric weights to recover the body point and normal under each texel
 * centre. It keeps texels that fall inside or just outside the piece's distance envelope and asks
 * Paint for a palette index (pigment×5+shade). PadIslands then spreads colour into nearby
 * unpainted texels before the palette lookup.
 */
using System;
using UnityEngine;
namespace Fitness
{
    /// Texture for a painted kit, rasterised over the native body's UV layout. Each painted pixel takes its garment
    /// position from one native triangle.
    internal sealed class SportswearTexture
    {
        /// <summary>
        /// Edge length in texels. UVs are multiplied by it, so UV 0..1 spans the whole texture, and
        /// every pixel array is indexed as y*Size+x.
        /// </summary>
        private const int Size = 256;
        /// <summary>
        /// Positions are scaled by this so that all the height and width thresholds in the painters
        /// and GarmentDistance apply; for example, a bind z of 0.0115 becomes 1.15.
        /// </summary>
        private const float BindToMetres = 100f;
        // Each pigment owns five consecutive palette shades.
        private enum Pigment { Teal, Pink, Purple, Cream, Ink }
        // One palette per style, five shades per pigment from darkest to lightest.
        private static readonly UnityEngine.Color32[][] palettes =
        {
            new UnityEngine.Color32[] { Rgb(24, 81, 84), Rgb(28, 128, 123), Rgb(40, 169, 153), Rgb(73, 189, 164), Rgb(116, 205, 179), Rgb(115, 43, 84), Rgb(167, 57, 108), Rgb(218, 79, 139), Rgb(232, 108, 157), Rgb(240, 140, 174), Rgb(55, 40, 79), Rgb(85, 57, 114), Rgb(119, 77, 154), Rgb(143, 102, 173), Rgb(165, 132, 187), Rgb(141, 122, 93), Rgb(177, 155, 118), Rgb(210, 192, 151), Rgb(229, 213, 173), Rgb(240, 227, 194), Rgb(29, 29, 38), Rgb(41, 39, 49), Rgb(53, 48, 60), Rgb(69, 62, 73), Rgb(89, 79, 88) },
            new UnityEngine.Color32[] { Rgb(117, 51, 28), Rgb(163, 73, 32), Rgb(213, 105, 43), Rgb(233, 140, 69), Rgb(245, 174, 104), Rgb(118, 39, 75), Rgb(167, 53, 100), Rgb(216, 76, 132), Rgb(234, 108, 154), Rgb(244, 141, 179), Rgb(32, 25, 53), Rgb(49, 34, 75), Rgb(70, 46, 101), Rgb(94, 69, 126), Rgb(122, 98, 151), Rgb(141, 122, 93), Rgb(177, 155, 118), Rgb(210, 192, 151), Rgb(229, 213, 173), Rgb(240, 227, 194), Rgb(29, 25, 36), Rgb(41, 34, 47), Rgb(55, 44, 60), Rgb(72, 58, 75), Rgb(91, 75, 91) },
            new UnityEngine.Color32[] { Rgb(19, 31, 49), Rgb(27, 43, 66), Rgb(39, 61, 91), Rgb(58, 81, 111), Rgb(82, 105, 134), Rgb(98, 28, 35), Rgb(145, 40, 45), Rgb(190, 56, 59), Rgb(211, 82, 80), Rgb(229, 112, 105), Rgb(43, 62, 77), Rgb(61, 86, 103), Rgb(83, 112, 130), Rgb(109, 137, 152), Rgb(137, 162, 173), Rgb(141, 122, 93), Rgb(177, 155, 118), Rgb(210, 192, 151), Rgb(229, 213, 173), Rgb(240, 227, 194), Rgb(23, 27, 33), Rgb(33, 38, 46), Rgb(45, 51, 60), Rgb(60, 67, 76), Rgb(79, 86, 94) }
        };
        /// <summary>
        /// These hold the scaled copies that Create reads; each triangle triple indexes all three
        /// per-vertex arrays.
        /// </summary>
        private readonly UnityEngine.Vector3[] vertices;
        private readonly UnityEngine.Vector3[] normals;
        private readonly UnityEngine.Vector2[] uv;
        private readonly int[] triangles;
        internal SportswearTexture(UnityEngine.Mesh body)
        {
            // Unity's bool conversion rejects null or destroyed meshes, and isReadable is needed
            // because the vertex data is read on the CPU.
            if (!body || !body.isReadable) throw new ArgumentException("A readable native body is required.", nameof(body));
            // Unity's Mesh array properties return new arrays, so the in-place scaling below
            // leaves the mesh itself untouched.
            vertices = body.vertices; normals = body.normals; uv = body.uv; triangles = body.triangles;
            // Create indexes positions, UVs and normals with the same triangle index, so all three
            // arrays must have the same length.
            if (uv.Length != vertices.Length || normals.Length != vertices.Length) throw new ArgumentException("The native body must have original UVs and normals.", nameof(body));
            // The painting coordinates use this body's metres and the 256-texel UV extent.
            for (int i = 0; i < vertices.Length; i++) { vertices[i] *= BindToMetres; uv[i] *= Size; }
        }
        // One texture per style palette.
        internal UnityEngine.Texture2D[] Create(SportswearPiece piece, bool female)
        {
            // One byte per texel holding a palette index from 0 to 24 (see Colour).
            byte[] pixels = new byte[Size * Size];
            // Holds 0 for unpainted texels, or 1 or 2 for painted ones.
            byte[] coverage = new byte[Size * Size];
            // Texels that no triangle paints and PadIslands does not reach keep the base pigment
            // at the middle shade.
            byte fill = Colour(BasePigment(piece, female), 2);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = fill;
            for (int tri = 0; tri < triangles.Length; tri += 3)
            {
                int a = triangles[tri], b = triangles[tri + 1], c = triangles[tri + 2];
                UnityEngine.Vector2 p = uv[a], q = uv[b], r = uv[c];
                // denom is twice the signed UV area. Near-zero triangles are skipped so the
                // weights don't blow up. Dividing by the signed value makes the weights positive
                // inside the triangle for either winding.
                float denom = Cross(q - p, r - p); if (Mathf.Abs(denom) < 0.00001f) continue; float inverseDenom = 1f / denom;
                // The box covers the texel centres x+0.5 inside the UV bounds. With min u 3.2,
                // ceil(2.7) gives 3 (centre 3.5); with max u 7.4, floor(6.9) gives 6 (centre 6.5,
                // since 7.5 lies outside). The box is clamped to the texture.
                int minX = Mathf.Max(0, Mathf.CeilToInt(Mathf.Min(p.x, Mathf.Min(q.x, r.x)) - 0.5f));
                int maxX = Mathf.Min(Size - 1, Mathf.FloorToInt(Mathf.Max(p.x, Mathf.Max(q.x, r.x)) - 0.5f));
                int minY = Mathf.Max(0, Mathf.CeilToInt(Mathf.Min(p.y, Mathf.Min(q.y, r.y)) - 0.5f));
                int maxY = Mathf.Min(Size - 1, Mathf.FloorToInt(Mathf.Max(p.y, Mathf.Max(q.y, r.y)) - 0.5f));
                UnityEngine.Vector3 v0 = vertices[a], v1 = vertices[b], v2 = vertices[c];
                for (int y = minY; y <= maxY; y++) for (int x = minX; x <= maxX; x++)
                {
                    UnityEngine.Vector2 point = new UnityEngine.Vector2(x + 0.5f, y + 0.5f);
                    // Each weight is the signed area opposite a vertex over the whole area; w2
                    // follows because the weights sum to 1.
                    float w0 = Cross(q - point, r - point) * inverseDenom, w1 = Cross(r - point, p - point) * inverseDenom, w2 = 1f - w0 - w1;
                    // The small negative tolerance lets texel centres on a shared edge count for
                    // both triangles, so edges leave no gaps.
                    if (w0 < -0.00001f || w1 < -0.00001f || w2 < -0.00001f) continue;
                    UnityEngine.Vector3 bodyPoint = v0 * w0 + v1 * w1 + v2 * w2;
                    // Texels with envelope of -0.015 or more get full coverage 2. Those down to
                    // -0.04 get coverage 1, a thin band painted just outside the garment edge.
                    // Texels beyond that keep the fill.
                    float envelope = GarmentDistance(bodyPoint, piece, female);
                    if (envelope < -0.04f) continue;
                    byte paintedCoverage = (byte)(envelope >= -0.015f ? 2 : 1);
                    int destination = y * Size + x;
                    // A texel is repainted only by a strictly higher coverage. Where UVs overlap,
                    // the first triangle in index order keeps a texel at equal coverage.
                    if (coverage[destination] >= paintedCoverage) continue;
                    // The normal is blended with the same weights and passed to Paint as is.
                    UnityEngine.Vector3 normal = normals[a] * w0 + normals[b] * w1 + normals[c] * w2;
                    pixels[destination] = Paint(bodyPoint, normal, piece, female); coverage[destination] = paintedCoverage;
                }
            }
            // Runs only after all triangles so it sees final coverage.
            PadIslands(pixels, coverage);
            // Three maps, one for each palette row in palettes.
            UnityEngine.Texture2D[] maps = new UnityEngine.Texture2D[palettes.Length];
            // The buffer is reused for every map; each pass overwrites all of its entries before
            // SetPixels32.
            UnityEngine.Color32[] expanded = new UnityEngine.Color32[pixels.Length];
            // If creating or filling any map throws, the catch destroys the maps already made
            // (empty slots test false) and rethrows, so callers get all maps or none.
            try
            {
                for (int m = 0; m < maps.Length; m++)
                {
                    UnityEngine.Color32[] palette = palettes[m];
                    // Each palette row has 25 entries, five shades for each pigment in enum order,
                    // matching Colour's 0..24 range.
                    for (int i = 0; i < pixels.Length; i++) expanded[i] = palette[pixels[i]];
                    // Point filtering with no mipmaps keeps each texel a single palette colour.
                    UnityEngine.Texture2D texture = maps[m] = new UnityEngine.Texture2D(Size, Size, UnityEngine.TextureFormat.RGBA32, false)
                    { name = $"Fitness_Painted_{piece}_{(female ? "Female_" : "Male_")}{SportswearStyles.Name(m)}", filterMode = UnityEngine.FilterMode.Point, wrapMode = UnityEngine.TextureWrapMode.Clamp, anisoLevel = 0 };
                    // The second argument releases the CPU copy, so the texture cannot be read
                    // back afterwards.
                    texture.SetPixels32(expanded); texture.Apply(false, true);
                }
                return maps;
            }
            catch { foreach (UnityEngine.Texture2D texture in maps) if (texture) UnityEngine.Object.Destroy(texture); throw; }
        }
        // Procedural folds and garment details. Shade values run from 0 (darkest) to 4 (lightest).
        private static byte Paint(UnityEngine.Vector3 p, UnityEngine.Vector3 n, SportswearPiece piece, bool female)
        {
            // Fold shading comes first; each piece painter then overrides pigment and shade, and
            // the later rules inside a painter take precedence.
            Pigment pigment = BasePigment(piece, female); int shade = PaintedFolds(p, n, piece, female);
            switch (piece)
            {
                case SportswearPiece.AerobicsTop:
                    PaintTop(p, female, ref pigment, ref shade); break;
                case SportswearPiece.AerobicsLegs:
                    // Trainers are painted after the leg pattern, so they replace it at or below z
                    // 0.14.
                    PaintAerobicsLegs(p, female, ref pigment, ref shade); if (p.z <= 0.14f) PaintTrainers(p, n, ref pigment, ref shade); break;
                case SportswearPiece.TrackJacket:
                    PaintJacket(p, ref pigment, ref shade); break;
                case SportswearPiece.TrackPants:
                    PaintTrackPants(p, ref pigment, ref shade); if (p.z <= 0.14f) PaintTrainers(p, n, ref pigment, ref shade); break;
                case SportswearPiece.Sweatband:
                    PaintSweatband(p, ref pigment, ref shade); break;
            }
            // Painters adjust shade with ++ and --, which can leave 0..4 (for example, fold shade
            // 0 then shade-- gives -1); Colour clamps it.
            return Colour(pigment, shade);
        }
        private static void PaintTop(UnityEngine.Vector3 p, bool female, ref Pigment pigment, ref int shade)
        {
            // Using |x| makes every pattern mirror left and right.
            float side = Mathf.Abs(p.x);
            // Purple side panels and a chest stripe above the hem.
            float hem = p.z - TopHem(p, female); float topBand = side - (0.128f + 0.13f * Mathf.Abs(p.z - 1.285f));
            // The side panel starts where |x| exceeds 0.128+0.13·|z−1.285|: beyond 0.128 at z
            // 1.285 and beyond 0.154 at z 1.485. Its inner 0.013 edge is darker.
            if (topBand > 0f) { pigment = Pigment.Purple; if (topBand < 0.013f) shade = 1; }
            // The chest band follows z = 1.255 − 0.22·|x|, which is 1.255 at the centre and 1.233
            // at |x| 0.1, and spans −0.035 to +0.021 around that line.
            float graphic = p.z - (1.255f - 0.22f * side);
            if (graphic > -0.035f && graphic < 0.021f) { pigment = female ? Pigment.Teal : Pigment.Pink; if (graphic < -0.023f) shade--; }
            // The hem comes after the panel and band, so it overrides them.
            if (hem < 0.032f) { pigment = Pigment.Purple; shade = hem < 0.012f ? 1 : 2; } // hemline
            // Purple trim along the neckline and shoulder straps.
            float wrap = Mathf.Min(TankWidth(p), Neckline(p));
            // wrap is the distance inside the nearer of the strap edge and the neckline, the same
            // terms GarmentDistance uses. The outer-margin texels (wrap negative) therefore also
            // get the darkest trim, and this runs last.
            if (wrap < 0.026f) { pigment = Pigment.Purple; shade = wrap < 0.009f ? 1 : 2; if (wrap > 0.019f) shade = 3; }
        }
        private static void PaintAerobicsLegs(UnityEngine.Vector3 p, bool female, ref Pigment pigment, ref int shade)
        {
            float side = Mathf.Abs(p.x);
            // The female branch always returns before the male rules below.
            if (female)
            {
                // Side stripe.
                if (side > 0.12f && p.y > -0.025f && p.y < 0.06f) { pigment = p.y < -0.006f ? Pigment.Teal : Pigment.Pink; if (p.y > 0.047f) shade--; }
                // High waistband.
                if (p.z > 1.112f) { pigment = Pigment.Purple; shade = 1; if (p.z > 1.138f) { pigment = Pigment.Teal; shade = 2; } }
                // The warmer overrides the stripe below z 0.55, and the return ends the female
                // path unconditionally.
                if (p.z <= 0.55f) PaintWarmer(p, ref pigment, ref shade); return;
            }
            // Male legs are two separate bands in GarmentDistance (z up to 0.425, and 0.815 to
            // 1.135), so z 0.7 only chooses between them.
            if (p.z > 0.700f)
            {
                float stripe = side - 0.139f;
                // Side stripe on the upper legs.
                if (stripe > 0f) { pigment = Pigment.Teal; if (p.y < -0.005f && p.y > -0.040f) pigment = Pigment.Pink; if (p.y > 0.055f) shade--; }
                // Cream hem, then a teal and purple waistband.
                float elastic = p.z - 0.815f;
                // elastic is measured from 0.815, the lower edge of the upper band, so the cream
                // hem also covers the margin texels below it.
                if (elastic < 0.026f) { pigment = Pigment.Cream; shade = elastic < 0.010f ? 1 : 2; }
                if (p.z > 1.094f) { pigment = Pigment.Teal; shade = p.z < 1.108f ? 1 : 2; if (p.z > 1.125f) { pigment = Pigment.Purple; shade = 1; } }
                return;
            }
            // Cream lower legs with teal and pink bands near the top.
            pigment = Pigment.Cream; shade = p.y > 0.055f ? 1 : 2;
            if (p.z > 0.366f && p.z < 0.391f) pigment = Pigment.Teal;
            if (p.z >= 0.391f && p.z < 0.413f) pigment = Pigment.Pink;
            // This lightens shade by one above 0.413, on top of whichever pigment the lines above
            // set.
            if (p.z >= 0.413f) shade--;
            // Repeated darker ribs lower down.
            if (p.z < 0.355f && Repeat(side + 0.35f * p.y, 0.046f) < 0.010f) { shade--; }
        }
        /// <summary>
        /// The ribbing phase repeats every 0.078 along a slanted direction. The first 0.018 of each
        /// period is darker and the next 0.011 is lighter.
        /// </summary>
        private static void PaintWarmer(UnityEngine.Vector3 p, ref Pigment pigment, ref int shade)
        {
            // Ribbed teal warmer with a pink band, a cream line and purple cuffs.
            pigment = Pigment.Teal; shade = p.y > 0.065f ? 1 : 2;
            if (p.z > 0.180f && p.z < 0.435f) { float weave = Repeat(p.z + 0.13f * Mathf.Abs(p.x) + 0.10f * p.y, 0.078f); if (weave < 0.018f) shade--; else if (weave < 0.029f) shade++; }
            if (p.z > 0.472f && p.z < 0.513f) { pigment = Pigment.Pink; shade = p.z < 0.484f ? 1 : 2; }
            if (p.z >= 0.513f && p.z < 0.526f) { pigment = Pigment.Cream; shade = 2; }
            // The cuffs at both ends come last, so they override the pink band and cream line.
            if (p.z >= 0.526f || p.z < 0.166f) { pigment = Pigment.Purple; shade = p.z > 0.540f || p.z < 0.145f ? 1 : 2; }
        }
        private static void PaintJacket(UnityEngine.Vector3 p, ref Pigment pigment, ref int shade)
        {
            float side = Mathf.Abs(p.x);
            // The yoke line rises with |x| until 0.25 and then stays flat: 1.495 at the centre and
            // 1.555 from |x| 0.25 outward.
            float yoke = p.z - (1.495f + 0.24f * Mathf.Min(side, 0.25f));
            if (yoke >= 0f) pigment = Pigment.Purple; // purple yoke across the chest
            else if (yoke > -0.052f) { pigment = Pigment.Pink; if (yoke < -0.040f) shade--; }
            // Teal side blocks, and a purple lower band and sleeves.
            if (side > 0.166f && side < 0.255f && p.z < 1.405f) { pigment = Pigment.Teal; shade = 1; }
            // On the sleeves (|x|>0.515) the ribs run along z+0.4y; on the lower band they run
            // along x. Below z 1.12 or beyond |x| 0.553, shade is forced to 1, which cancels the
            // rib.
            if (p.z < 1.150f || side > 0.515f) { pigment = Pigment.Purple; shade = 2; if (Repeat(side > 0.515f ? p.z + 0.4f * p.y : p.x, 0.038f) < 0.010f) shade -= 1; if (p.z < 1.12f || side > 0.553f) shade = 1; }
            // Purple collar, and purple pocket edges on the front.
            float neck = JacketNeck(p);
            // Collar trim shades run 0, then 3, then 2 moving inward from the neck edge.
            if (neck < 0.045f) { pigment = Pigment.Purple; shade = neck < 0.014f ? 0 : neck < 0.028f ? 3 : 2; }
            if (p.y < -0.018f)
            {
                // The pocket edge follows z = 1.207 + 0.34·|x| and only appears on the negative-y
                // side.
                float outline = p.z - (1.207f + 0.34f * side);
                if (side > 0.078f && side < 0.190f && outline > -0.010f && outline < 0.025f) { pigment = Pigment.Purple; shade = outline < 0.003f ? 0 : 2; if (outline > 0.017f) shade = 3; }
                if (side < 0.019f)
                {
                    // Zip with a cream puller.
                    pigment = Pigment.Purple; shade = 1; if (side < 0.006f) { pigment = Pigment.Cream; shade = 2; }
                    // The puller overrides the zip, with an Ink core inside it.
                    if (p.z > 1.604f && p.z < 1.646f && side < 0.014f) { pigment = Pigment.Cream; shade = 3; if (p.z > 1.617f && p.z < 1.634f && side < 0.006f) { pigment = Pigment.Ink; shade = 1; } }
                }
            }
        }
        private static void PaintTrackPants(UnityEngine.Vector3 p, ref Pigment pigment, ref int shade)
        {
            float side = Mathf.Abs(p.x);
            // Side stripe, purple pocket seam, cream and purple waistband, and teal cuffs.
            if (side > 0.123f && p.y > -0.043f && p.y < 0.073f) { pigment = p.y < -0.010f ? Pigment.Pink : Pigment.Teal; if (p.y > 0.058f || p.y < -0.033f) shade--; }
            // The seam follows z = 1.042 − 0.44·(|x| − 0.095), as a band 0.022 wide.
            if (p.y < -0.035f && side > 0.095f && side < 0.185f) { float gather = p.z - (1.042f - 0.44f * (side - 0.095f)); if (gather > -0.011f && gather < 0.011f) { pigment = Pigment.Purple; shade = 1; } }
            if (p.z > 1.095f) { pigment = Pigment.Cream; shade = p.z < 1.110f ? 1 : 2; if (p.z > 1.129f) { pigment = Pigment.Purple; shade = 1; } }
            if (p.z < 0.187f) { pigment = Pigment.Teal; shade = p.z < 0.146f ? 1 : 2; if (Repeat(side + 0.30f * p.y, 0.040f) < 0.010f) shade--; }
        }
        private static void PaintTrainers(UnityEngine.Vector3 p, UnityEngine.Vector3 n, ref Pigment pigment, ref int shade)
        {
            // Cream trainers with a dark sole, teal upper, pink stripe and purple laces.
            float subSide = Mathf.Abs(Mathf.Abs(p.x) - 0.105f);
            // Upward-facing surfaces (n.z > 0.3) get the lighter shade.
            pigment = Pigment.Cream; shade = n.z > 0.3f ? 3 : 2;
            // The sole returns early, so no upper rule applies below z 0.045. Ink below 0.023 has
            // tread marks every 0.045 in y.
            if (p.z < 0.045f) { pigment = p.z < 0.023f ? Pigment.Ink : Pigment.Cream; shade = p.z < 0.023f ? 1 : 2; if (p.z > 0.035f) shade = 1; if (p.z < 0.023f && Repeat(p.y, 0.045f) < 0.013f) shade = 2; return; }
            if (p.y > -0.105f) { pigment = Pigment.Teal; shade = n.z > 0.3f ? 3 : 2; }
            // The stripe is centred on y = −0.068 + 0.35·(z − 0.075).
            float diagonalStripe = p.y + 0.068f - 0.35f * (p.z - 0.075f);
            if (Mathf.Abs(diagonalStripe) < 0.025f && subSide > 0.025f) { pigment = Pigment.Pink; shade = diagonalStripe < -0.014f ? 1 : 2; }
            if (p.y < -0.105f && p.y > -0.127f) { pigment = Pigment.Cream; shade = 1; }
            if (p.y > 0.008f && p.z > 0.106f) { pigment = Pigment.Purple; shade = 1; }
            // Laces only appear on upward-facing texels near each centre line, with cream bars
            // every 0.029 along y.
            if (n.z > 0.25f && subSide < 0.045f && p.z > 0.076f && p.y > -0.096f && p.y < -0.008f) { pigment = Pigment.Purple; shade = 1; if (Repeat(p.y + 0.089f, 0.029f) < 0.011f && subSide < 0.036f) { pigment = Pigment.Cream; shade = 3; } }
        }
        private static void PaintSweatband(UnityEngine.Vector3 p, ref Pigment pigment, ref int shade)
        {
            // PaintedFolds already returns 2 for the sweatband; this resets shade to that value.
            shade = 2;
            // The garment spans z 1.925–1.971, and the pink edges lie outside 1.935–1.962.
            if (p.z < 1.935f || p.z > 1.962f) { pigment = Pigment.Pink; shade = p.z < 1.931f || p.z > 1.967f ? 1 : 3; }
            // The teal patch is on positive x only; the purple mark is checked only where the
            // patch does not apply.
            if (p.y < -0.055f && p.x > 0.034f && p.x < 0.100f && p.z > 1.938f && p.z < 1.959f) { pigment = Pigment.Teal; shade = p.z < 1.944f ? 1 : 2; }
            else if (p.y > 0.045f && Mathf.Abs(p.x) < 0.017f) { pigment = Pigment.Purple; shade = 1; }
        }
        /// <summary>
        /// Floor-based modulo: for a positive period the result is in [0, period) even for negative
        /// values. For example, Repeat(-0.01, 0.046) = 0.036, whereas % would keep the sign.
        /// </summary>
        private static float Repeat(float value, float period) => value - Mathf.Floor(value / period) * period;
        /// <summary>
        /// AerobicsLegs and TrackPants fall to the purple default.
        /// </summary>
        private static Pigment BasePigment(SportswearPiece piece, bool female) => piece switch
        {
            SportswearPiece.AerobicsTop => female ? Pigment.Pink : Pigment.Teal,
            SportswearPiece.TrackJacket => Pigment.Teal,
            SportswearPiece.Sweatband => Pigment.Pink,
            _ => Pigment.Purple
        };
        private static int PaintedFolds(UnityEngine.Vector3 p, UnityEngine.Vector3 n, SportswearPiece piece, bool female)
        {
            // Texels whose normal faces strongly along ±x or +y start one shade darker. The
            // sweatband returns before any crease.
            int shade = Mathf.Abs(n.x) > 0.72f || n.y > 0.65f ? 1 : 2; float side = Mathf.Abs(p.x);
            if (piece == SportswearPiece.Sweatband) return 2;
            if (piece == SportswearPiece.AerobicsTop) { shade += Crease(side, p.z, 0.082f, female ? 1.158f : 1.166f, 0.100f, 0.28f, 0.015f); shade += Crease(p.z, side, 1.310f, 0.123f, 0.180f, 0.12f, 0.012f); }
            else if (piece == SportswearPiece.TrackJacket)
            {
                shade += Crease(p.z, side, 1.180f, 0.105f, 0.240f, 0.16f, 0.021f);
                shade += Crease(side, p.z, 0.275f, 1.440f, 0.105f, -0.34f, 0.020f);
                shade += Crease(side, p.z, 0.415f, 1.365f, 0.085f, -0.28f, 0.018f);
            }
            else if (piece == SportswearPiece.AerobicsLegs && !female) shade += Crease(p.z, side, 0.850f, 0.099f, 0.220f, 0.08f, 0.022f);
            else { shade += Crease(p.z, side, 0.710f, 0.089f, 0.320f, 0.045f, 0.019f); shade += Crease(side, p.z, 0.055f, 0.598f, 0.100f, 0.18f, 0.014f); if (piece == SportswearPiece.TrackPants) shade += Crease(p.z, side, 0.205f, 0.110f, 0.270f, -0.025f, 0.022f); }
            return Mathf.Clamp(shade, 0, 4);
        }
        // Tapered crease: a shadow on one side and a narrower highlight on the other.
        private static int Crease(float x, float z, float start, float height, float length, float slope, float width)
        {
            float s = x - start;
            if (s <= 0f || s >= length) return 0;
            float taper = Mathf.Min(s / length, 1f - s / length) * 2f;
            float d = z - height - s * slope;
            if (d > -width * taper && d < 0f) return -1;
            if (d >= 0f && d < width * 0.60f * taper) return 1;
            return 0;
        }
        // Signed distance inside the garment; negative outside it.
        private static float GarmentDistance(UnityEngine.Vector3 p, SportswearPiece piece, bool female) => piece switch
        {
            SportswearPiece.AerobicsTop => Mathf.Min(Mathf.Min(p.z - TopHem(p, female), 1.715f - p.z), Mathf.Min(TankWidth(p), Neckline(p))),
            SportswearPiece.AerobicsLegs => female ? Mathf.Min(p.z + 0.020f, 1.155f - p.z) : Mathf.Max(Mathf.Min(p.z + 0.020f, 0.425f - p.z), Mathf.Min(p.z - 0.815f, 1.135f - p.z)),
            SportswearPiece.TrackJacket => Mathf.Min(Mathf.Min(p.z - 1.105f, 1.748f - p.z), Mathf.Min(0.565f - Mathf.Abs(p.x), JacketNeck(p))),
            SportswearPiece.TrackPants => Mathf.Min(p.z + 0.020f, 1.140f - p.z),
            SportswearPiece.Sweatband => Mathf.Min(p.z - 1.925f, 1.971f - p.z),
            _ => throw new ArgumentOutOfRangeException(nameof(piece))
        };
        /// <summary>
        /// The female hem rises with |x|: 0.958 at the centre and 1.028 at |x| 0.1.
        /// </summary>
        private static float TopHem(UnityEngine.Vector3 p, bool female) => female ? 0.958f + 0.7f * Mathf.Abs(p.x) : 1.105f;
        private static float TankWidth(UnityEngine.Vector3 p)
        {
            // Strap width, blended from the back to the front.
            float back = 0.235f - 0.28f * Mathf.Max(0f, p.z - 1.48f), front = 0.235f - 0.12f * Mathf.Sin(Mathf.Clamp01((p.z - 1.42f) / 0.30f) * Mathf.PI);
            return Mathf.Lerp(back, front, Mathf.Clamp01((p.y + 0.015f) / 0.10f)) - Mathf.Abs(p.x);
        }
        /// <summary>
        /// The neck height goes from 1.555 (y ≤ −0.04) to 1.675 (y ≥ 0.08) and rises 0.95 per unit
        /// |x|; the value is positive below that curve.
        /// </summary>
        private static float Neckline(UnityEngine.Vector3 p) => Mathf.Lerp(1.555f, 1.675f, Mathf.Clamp01((p.y + 0.040f) / 0.120f)) + 0.95f * Mathf.Abs(p.x) - p.z;
        private static float JacketNeck(UnityEngine.Vector3 p) => Mathf.Lerp(1.652f, 1.714f, Mathf.Clamp01((p.y + 0.040f) / 0.120f)) + 0.58f * Mathf.Abs(p.x) - p.z;
        // Uncovered texels take the colour of the nearest covered texel within two texels.
        private static void PadIslands(byte[] pixels, byte[] coverage)
        {
            // Padded texels never gain coverage, so colour spreads at most two texels from painted
            // ones and never cascades; coverage 1 counts as painted.
            for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++)
            {
                int destination = y * Size + x; if (coverage[destination] != 0) continue;
                int source = -1; int best = 9999;
                for (int distanceY = -2; distanceY <= 2; distanceY++)
                {
                    // The uint cast rejects negatives and values ≥ Size in one test.
                    int sampleY = y + distanceY; if ((uint)sampleY >= Size) continue;
                    for (int distanceX = -2; distanceX <= 2; distanceX++)
                    {
                        int sampleX = x + distanceX; if ((uint)sampleX >= Size) continue;
                        int square = distanceX * distanceX + distanceY * distanceY;
                        // The test is strict, so on equal distance the first texel found in
                        // row-then-column scan order wins. The largest square reached is 8, well
                        // below the starting 9999.
                        if (square >= best) continue;
                        int candidate = sampleY * Size + sampleX; if (coverage[candidate] == 0) continue;
                        source = candidate; best = square;
                    }
                }
                // Texels with no painted neighbour keep the base fill.
                if (source >= 0) pixels[destination] = pixels[source];
            }
        }
        /// <summary>
        /// The z component of the 2D cross product, which is twice the signed triangle area.
        /// </summary>
        private static float Cross(UnityEngine.Vector2 a, UnityEngine.Vector2 b) => a.x * b.y - a.y * b.x;
        private static UnityEngine.Color32 Rgb(byte r, byte g, byte b) => new UnityEngine.Color32(r, g, b, 255);
        /// <summary>
        /// Packs pigment and clamped shade: Pink (1) at shade 3 gives 8.
        /// </summary>
        private static byte Colour(Pigment pigment, int shade) => (byte)((int)pigment * 5 + Mathf.Clamp(shade, 0, 4));
    }
}
