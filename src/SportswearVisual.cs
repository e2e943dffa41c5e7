/*
 * Builds sportswear garments at runtime by clipping and offsetting the two native player skin
 * meshes, then keeps the renderers on equipped and dropped items bound to the right garment mesh
 * and style material. Initialize fills static tables of meshes, textures and materials and sets
 * the shared ready flag. Configure rebuilds an item prefab's children and collider from those
 * tables, so it must run after Initialize. Every live component registers in a static set, so
 * Initialize can bind components that already exist and Shutdown can strip and destroy everything.
 * Garment geometry goes through Pattern, Cloth clipping, subdivision, Drape offsets and Finish.
 */
using BepInEx;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine; using UnityEngine.Rendering;

namespace Fitness
{
    /// <summary>
    /// Each component drives one renderer. target names that renderer, dropped chooses the
    /// loose-item path over the equipped one, and piece selects the garment.
    /// </summary>
    internal sealed class SportswearVisual : MonoBehaviour
    {
        /// <summary>
        /// Pattern divides native positions by this and Emit multiplies them back. Every threshold
        /// in the shape functions (0.34, 0.055, the band heights) is therefore in units 100 times
        /// the mesh's own.
        /// </summary>
        private const float BindUnits = 0.01f;
        /// <summary>
        /// Indexed [body model, garment piece]. Model 1 is the one built with female set to true.
        /// </summary>
        private static readonly Mesh[,] meshes = new Mesh[2, 5];
        private static Transform[] templateBones;
        private static Transform templateRoot;
        private static bool ready;
        private static readonly HashSet<SportswearVisual> instances = new();
        /// <summary>
        /// Flat tables indexed by (model * 5 + piece) * SportswearStyles.Count + style. If Count
        /// were 4, model 1, piece 2, style 3 would land at (5 + 2) * 4 + 3 = 31. Both arrays share
        /// length and indexing, which lets Shutdown clear them in one loop.
        /// </summary>
        private static readonly Material[][] materialSets = new Material[2 * 5 * SportswearStyles.Count][];
        private static readonly Texture2D[] clothTextures = new Texture2D[2 * 5 * SportswearStyles.Count];
        /// <summary>
        /// Serialized so the values set in Configure survive when the prefab is instantiated, and
        /// Awake on a clone sees the right piece and path.
        /// </summary>
        [SerializeField] private SportswearPiece piece;
        [SerializeField] private bool dropped;
        [SerializeField] private Renderer target;
        /// <summary>
        /// owner and styles serve the equipped path, and dropItem and dropView serve the dropped
        /// path. CacheOwner fills one pair depending on dropped.
        /// </summary>
        private VisEquipment owner;
        private SportswearStyles.EquipmentState styles;
        private ItemDrop dropItem;
        private ZNetView dropView;
        /// <summary>
        /// Requested style. It is compared with boundVariant to decide whether the materials must
        /// be rebound.
        /// </summary>
        private int variant;
        /// <summary>
        /// Vertex in pattern units carried through clipping. CutEdges has bit e set when the vertex
        /// lies on the boundary of clip function e.
        /// </summary>
        private readonly struct Vertex
        {
            internal readonly Vector3 Position, Normal;
            internal readonly Vector2 UV;
            internal readonly BoneWeight Weight;
            internal readonly uint CutEdges;
            internal Vertex(Vector3 position, Vector3 normal, Vector2 uv, BoneWeight weight, uint cutEdges = 0)
            { Position = position; Normal = normal; UV = uv; Weight = weight; CutEdges = cutEdges; }

            /// <summary>
            /// Interpolates every attribute at t and keeps only the cut bits both endpoints share,
            /// plus the bit of the edge that produced the point. A point between two vertices on
            /// the same boundary therefore stays on that boundary.
            /// </summary>
            internal static Vertex Between(Vertex a, Vertex b, float t, uint cutEdge = 0)
            { return new Vertex(Vector3.LerpUnclamped(a.Position, b.Position, t), Vector3.LerpUnclamped(a.Normal, b.Normal, t).normalized, Vector2.LerpUnclamped(a.UV, b.UV, t), BlendWeights(a.Weight, b.Weight, t), a.CutEdges & b.CutEdges | cutEdge); }
            internal Vertex OnEdge(uint edge) { return new Vertex(Position, Normal, UV, Weight, CutEdges | edge); }
        }
        private sealed class Pattern
        {
            internal readonly Vertex[] Vertices;
            internal readonly int[] Triangles;
            internal readonly Matrix4x4[] Bindposes;
            /// <summary>
            /// Converts the skinned body into Vertex records in pattern units. Triangles and
            /// bindposes are kept unchanged, so garments share the body's skeleton binding.
            /// </summary>
            internal Pattern(Mesh body)
            {
                Vector3[] vertices = body.vertices, normals = body.normals;
                Vector2[] uv = body.uv;
                BoneWeight[] weights = body.boneWeights;
                // Unity returns empty arrays for missing mesh channels, so a body without UVs,
                // normals or bone weights fails this length check rather than indexing out of
                // range later.
                if (vertices.Length != normals.Length || vertices.Length != weights.Length ||
                    vertices.Length != uv.Length)
                    throw new InvalidOperationException("Fitness requires native skin UVs, normals and four-influence weights.");
                Vertices = new Vertex[vertices.Length];
                for (int i = 0; i < vertices.Length; ++i) Vertices[i] = new Vertex(vertices[i] / BindUnits, normals[i], uv[i], weights[i]);
                Triangles = body.triangles;
                Bindposes = body.bindposes;
            }
        }
        /// <summary>
        /// Returns at once when ready is already set. It needs a VisEquipment with at least two
        /// models, a rug_deer prefab carrying the deerhide_rug material, and readable skin meshes.
        /// Any failure tears down partial results and rethrows.
        /// </summary>
        internal static void Initialize(VisEquipment playerTemplate)
        {
            if (ready) return;
            if (playerTemplate == null || playerTemplate.m_models.Length < 2)
                throw new InvalidOperationException("Fitness sportswear requires both native player body models.");
            // Only the shader of the rug material is used. MakeMaterial builds fresh materials on
            // it.
            GameObject deerRug = PrefabManager.Instance.GetPrefab("rug_deer");
            Material deerHide = null; if (deerRug != null)
                foreach (MeshRenderer renderer in deerRug.GetComponentsInChildren<MeshRenderer>(true))
                    if (renderer.sharedMaterial && renderer.sharedMaterial.name == "deerhide_rug")
                    { deerHide = renderer.sharedMaterial; break; }
            if (deerHide == null)
                throw new InvalidOperationException("Fitness sportswear requires the native deer-hide rug shader.");
            try
            {
                // Every equipped garment reuses the template body's bone array and root, so bone
                // indices copied from the body weights address the right bones.
                templateBones = playerTemplate.m_bodyModel.bones;
                templateRoot = playerTemplate.m_bodyModel.rootBone;
                for (int model = 0; model < 2; ++model)
                {
                    Mesh source = playerTemplate.m_models[model].m_mesh;
                    if (source == null || !source.isReadable)
                        throw new InvalidOperationException("Fitness sportswear requires readable native player skin meshes.");
                    Pattern pattern = new(source);
                    SportswearTexture texture = new(source);
                    // The loop casts 0 to 4 directly to SportswearPiece, matching the second
                    // dimension of meshes.
                    for (int piece = 0; piece < 5; ++piece)
                    {
                        meshes[model, piece] = MakeGarment(pattern, (SportswearPiece)piece, model == 1);
                        // Create returns one texture per style, and the loop reads variants[style]
                        // for each style below Count.
                        Texture2D[] variants = texture.Create((SportswearPiece)piece, model == 1);
                        for (int style = 0; style < SportswearStyles.Count; ++style)
                            clothTextures[(model * 5 + piece) * SportswearStyles.Count + style] = variants[style];
                        for (int style = 0; style < SportswearStyles.Count; ++style)
                        {
                            int set = (model * 5 + piece) * SportswearStyles.Count + style;
                            materialSets[set] = MakeMaterial(deerHide.shader, clothTextures[set]);
                        }
                    }
                }
                // Components created before this point were hidden by BindVisual. Rebinding them
                // here shows them at once rather than on a later LateUpdate.
                ready = true;
                foreach (SportswearVisual visual in instances)
                    if (visual) visual.BindVisual();
            }
            catch
            {
                // Clears ready and destroys whatever was built before the failure, so a later
                // Initialize starts from empty tables.
                Shutdown();
                throw;
            }
        }
        /// <summary>
        /// Makes child 0 an inactive skinned renderer for wearing and child 1 a static mesh for the
        /// dropped item. The mesh is sized into a 0.36 box centred 0.2 above the origin, and both
        /// renderers start on model 0, style 0.
        /// </summary>
        internal static void Configure(GameObject itemPrefab, SportswearPiece garment)
        {
            if (!ready) throw new InvalidOperationException("Initialize Fitness sportswear before configuring items.");
            // Walks from the last index down and destroys immediately, so indices stay valid and
            // the new children really take positions 0 and 1 within this call.
            for (int i = itemPrefab.transform.childCount - 1; i >= 0;
                 --i) UnityEngine.Object.DestroyImmediate(itemPrefab.transform.GetChild(i).gameObject);
            foreach (Collider existing in itemPrefab.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(existing);
            // The first child is Valheim's required equipped attach object.
            // The second is the loot renderer.
            GameObject attach = new("attach_skin") { layer = itemPrefab.layer };
            attach.transform.SetParent(itemPrefab.transform, false);
            attach.transform.SetSiblingIndex(0);
            var attachedSkin = attach.AddComponent<SkinnedMeshRenderer>();
            // The template bones make the garment's copied bone weights skin against the player
            // skeleton.
            attachedSkin.bones = templateBones; attachedSkin.rootBone = templateRoot;
            attachedSkin.sharedMesh = meshes[0, (int)garment];
            attachedSkin.sharedMaterials = materialSets[(int)garment * SportswearStyles.Count];
            attachedSkin.updateWhenOffscreen = true;
            // The garment's bind-pose bounds, grown slightly, serve as the starting local bounds.
            attachedSkin.localBounds = ExpandedBounds(attachedSkin.sharedMesh.bounds);
            var attached = attach.AddComponent<SportswearVisual>();
            // These fields are set after AddComponent, so Awake on this object ran with defaults.
            // Objects cloned from the prefab get the serialized values before their Awake.
            attached.piece = garment; attached.target = attachedSkin;
            attach.SetActive(false);
            GameObject dropped = new("attach"); dropped.layer = itemPrefab.layer;
            dropped.transform.SetParent(itemPrefab.transform, false);
            var mesh = meshes[0, (int)garment];
            dropped.AddComponent<MeshFilter>().sharedMesh = mesh;
            var garmentRenderer = dropped.AddComponent<MeshRenderer>();
            garmentRenderer.sharedMaterials = materialSets[(int)garment * SportswearStyles.Count];
            var droppedVisual = dropped.AddComponent<SportswearVisual>(); droppedVisual.piece = garment; droppedVisual.dropped = true; droppedVisual.target = garmentRenderer;

            // Lays the garment on its side: -90 degrees about x, with a 12-degree turn about z.
            Quaternion pitch = Quaternion.Euler(-90f, 0f, -12f);
            Bounds bounds = mesh.bounds;
            float maxDimension = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            const float colliderSize = 0.36f;
            // Scales the largest bound dimension to the collider size. A garment 1.8 across its
            // largest side gets 0.36 / 1.8 = 0.2.
            float visualScale = colliderSize / maxDimension;
            const float desiredCentreY = 0.2f;
            dropped.transform.localRotation = pitch;
            dropped.transform.localScale = Vector3.one * visualScale;
            // Rotates and scales the bounds centre, then subtracts it, so the visual centre sits
            // exactly at (0, 0.2, 0) in the prefab.
            dropped.transform.localPosition = new Vector3(0f, desiredCentreY, 0f) -
                pitch * (bounds.center * visualScale);

            // These are the rotated, scaled half-axes of the mesh bounds. Summing their absolute
            // components per axis gives the half-size of the axis-aligned box around the rotated
            // box, and doubling it gives the collider size. A unit half-axis turned 45 degrees in
            // the x-y plane adds about 0.707 to both x and y.
            Vector3 rx = pitch * (Vector3.right * bounds.extents.x * visualScale);
            Vector3 ry = pitch * (Vector3.up * bounds.extents.y * visualScale);
            Vector3 rz = pitch * (Vector3.forward * bounds.extents.z * visualScale);
            BoxCollider collider = itemPrefab.AddComponent<BoxCollider>();
            collider.center = new Vector3(0, desiredCentreY, 0);
            collider.size = 2f * new Vector3(
                Mathf.Abs(rx.x) + Mathf.Abs(ry.x) + Mathf.Abs(rz.x),
                Mathf.Abs(rx.y) + Mathf.Abs(ry.y) + Mathf.Abs(rz.y),
                Mathf.Abs(rx.z) + Mathf.Abs(ry.z) + Mathf.Abs(rz.z));
        }
        /// <summary>
        /// Bounds.Expand adds the amount to the size, so each face moves out by 0.0125.
        /// </summary>
        private static Bounds ExpandedBounds(Bounds bounds) { bounds.Expand(0.025f); return bounds; }
        /// <summary>
        /// Registers before anything else, so Initialize and Shutdown reach every live component,
        /// including those created before ready.
        /// </summary>
        private void Awake() { instances.Add(this); CacheOwner(); }
        /// <summary>
        /// MaxValue means no ZDO revision has been read yet, which forces a Load on the next
        /// LateUpdate.
        /// </summary>
        private uint dropRevision = uint.MaxValue;
        /// <summary>
        /// Reparenting can change which drop or wearer applies, so the lookup and the binding are
        /// redone.
        /// </summary>
        private void OnTransformParentChanged() { CacheOwner(); BindVisual(); }
        private void CacheOwner()
        {
            if (dropped)
            {
                dropItem = GetComponentInParent<ItemDrop>();
                dropView = dropItem ? dropItem.GetComponent<ZNetView>() : null;
                dropRevision = uint.MaxValue;
            }
            else
            {
                owner = GetComponentInParent<VisEquipment>();
                // styles is captured here, and SelectModel relies on it belonging to the current
                // owner. Reparenting refreshes it.
                styles = owner ? SportswearStyles.State(owner) : null;
            }
        }
        private void OnEnable() => BindVisual();
        /// <summary>
        /// Stores the Normalize result and rebinds at once.
        /// </summary>
        internal void SetStyle(int selected) { variant = SportswearStyles.Normalize(selected); BindVisual(); }
        /// <summary>
        /// Both report -1 until a mesh and material are bound. Shutdown resets them to -1, which
        /// makes the next bind reapply everything.
        /// </summary>
        internal int SelectedVariant => boundVariant;
        internal int SelectedModel => model;
        private int boundVariant = -1;
        private int model = -1;
        /// <summary>
        /// Dropped items always use the model 0 mesh and rebind only when the style or model
        /// differs. Equipped renderers defer to SelectModel, and without an owner the renderer is
        /// left as it was.
        /// </summary>
        private void BindVisual()
        {
            if (!target) return;
            // Before Initialize or after Shutdown the tables are empty, so the renderer is hidden
            // rather than drawn with missing data.
            if (!ready) { target.enabled = false; return; }
            if (dropped)
            {
                if (boundVariant != variant || model != 0)
                {
                    var filter = target.GetComponent<MeshFilter>();
                    filter.sharedMesh = meshes[0, (int)piece];
                    target.sharedMaterials = materialSets[(int)piece * SportswearStyles.Count + variant];
                    model = 0; boundVariant = variant;
                }
                target.enabled = true; return;
            }
            if (owner) SelectModel();
        }
        /// <summary>
        /// Polled every frame: both the drop's synced data and the wearer's body model are read
        /// here rather than through events.
        /// </summary>
        private void LateUpdate()
        {
            if (!ready) return;
            if (dropped)
            {
                if (!dropItem) return;
                var zdo = dropView ? dropView.GetZDO() : null;
                // Reloads item data only when the ZDO's DataRevision moves, so a style changed
                // over the network is picked up without a load every frame.
                if (zdo != null && dropRevision != zdo.DataRevision) { dropRevision = zdo.DataRevision; dropItem.Load(); }
                int selected = SportswearStyles.Normalize(dropItem.m_itemData.m_variant);
                if (selected != boundVariant) SetStyle(selected);
                return;
            }
            if (owner) SelectModel();
        }
        /// <summary>
        /// The (uint) cast rejects negative indices and those at or above 2 in one compare, so an
        /// unknown model leaves the current binding alone. Mesh and bounds are swapped only when
        /// the model changes, while the materials follow both style and model.
        /// </summary>
        private void SelectModel()
        {
            int selected = owner.GetModelIndex(), variant = styles.Variant(piece);
            if ((uint)selected >= 2 || (selected == model && variant == boundVariant)) return;

            // Equipped components receive a SkinnedMeshRenderer as their target in Configure.
            var target = (SkinnedMeshRenderer)this.target;
            if (selected != model)
            {
                target.sharedMesh = meshes[selected, (int)piece];
                target.localBounds = ExpandedBounds(target.sharedMesh.bounds);
            }
            target.sharedMaterials = materialSets[(selected * 5 + (int)piece) * SportswearStyles.Count + variant];
            target.enabled = true; model = selected; boundVariant = variant;
        }
        private void OnDestroy() => instances.Remove(this);
        /// <summary>
        /// Unbinds every registered renderer before destroying the shared meshes, materials and
        /// textures, so nothing keeps drawing destroyed assets. Resetting model and boundVariant
        /// makes a later Initialize rebind them all. Each slot is checked before it is destroyed,
        /// so partly filled tables are handled.
        /// </summary>
        internal static void Shutdown()
        {
            ready = false;
            foreach (var visual in instances) if (visual && visual.target)
            {
                visual.model = -1; visual.boundVariant = -1; visual.target.enabled = false;
                if (visual.target is SkinnedMeshRenderer skin) skin.sharedMesh = null;
                else
                {
                    var filter = visual.target.GetComponent<MeshFilter>();
                    if (filter) filter.sharedMesh = null;
                }
                visual.target.sharedMaterials = Array.Empty<Material>();
            }
            for (int m = 0; m < 2; ++m) for (int p = 0; p < 5; ++p)
                { if (meshes[m, p]) UnityEngine.Object.Destroy(meshes[m, p]); meshes[m, p] = null; }
            for (int i = 0; i < materialSets.Length; ++i)
            { if (materialSets[i] != null) foreach (var material in materialSets[i])
                    if (material) UnityEngine.Object.Destroy(material);
                // The shared length and indexing of materialSets and clothTextures let one loop
                // clear both.
                materialSets[i] = null; if (clothTextures[i]) UnityEngine.Object.Destroy(clothTextures[i]); clothTextures[i] = null; }
            templateBones = null; templateRoot = null;
        }
        /// <summary>
        /// Builds one material on the borrowed shader with the texture and a white tint, and zeroes
        /// gloss, metallic and alpha cutoff where the shader has them. On any failure the
        /// half-built material is destroyed before rethrowing.
        /// </summary>
        private static Material[] MakeMaterial(Shader shader, Texture2D texture)
        {
            var material = new Material(shader) { name = texture.name };
            try
            {
                material.SetTexture("_MainTex", texture);
                material.SetColor("_Color", Color.white);
                if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.0f);
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.0f);
                if (material.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", 0.0f);
                // In shaders that read _Cull as a CullMode, 0 is Off, so both faces of the
                // single-sided cloth render.
                if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0.0f);
                return new[] { material };
            }
            catch { UnityEngine.Object.Destroy(material); throw; }
        }
        /// <summary>
        /// Legs and pants turn on Cloth's lowerBody filter. Each piece adds one or more clipped
        /// regions, each with its own ease and Shape, into one mesh.
        /// </summary>
        private static Mesh MakeGarment(Pattern pattern, SportswearPiece garment,
                                        bool female)
        {
            Cloth cloth = new(pattern,
                              garment == SportswearPiece.AerobicsLegs ||
                              garment == SportswearPiece.TrackPants);
            switch (garment)
            {
            case SportswearPiece.AerobicsTop:
                AddAerobicsTop(cloth, female); break;
            case SportswearPiece.AerobicsLegs:
                AddAerobicsLegs(cloth, female); break;
            case SportswearPiece.TrackJacket:
                AddTrackJacket(cloth); break;
            case SportswearPiece.TrackPants:
                AddTrackPants(cloth); break;
            case SportswearPiece.Sweatband:
                cloth.Add(0.011f, Shape.Sweatband,
                          Band(1.925f, 1.971f)); break;
            }
            return cloth.Finish("Fitness " + garment + (female ? " female" : " male"));
        }
        /// <summary>
        /// Two clip functions, each non-negative on the kept side, keep points with bottom &lt;= z
        /// &lt;= top. z rises here from the shoe band near 0 to the sweatband near 1.95.
        /// </summary>
        private static Func<Vector3, float>[] Band(float bottom, float top)
        { return new Func<Vector3, float>[] { p => p.z - bottom, p => top - p.z }; }
        /// <summary>
        /// Positive inside the strap outline. The allowed half-width blends from back at y &lt;=
        /// -0.015 to front at y &gt;= 0.085, minus |x|. back narrows by 0.28 per unit above z 1.48.
        /// front dips by a sine of depth 0.12 between z 1.42 and 1.72, so at z 1.57 it is 0.235 -
        /// 0.12 = 0.115.
        /// </summary>
        private static float TankWidth(Vector3 p)
        {
            float back = .235f - .28f * Mathf.Max(0f, p.z - 1.48f);
            float front = .235f - .12f * Mathf.Sin(Mathf.Clamp01((p.z - 1.42f) / .30f) * Mathf.PI);
            return Mathf.Lerp(back,front,Mathf.Clamp01((p.y + .015f) / .10f)) - Mathf.Abs(p.x);
        }
        /// <summary>
        /// Positive below a V line. The collar height rises from 1.555 to 1.675 as y goes from
        /// -0.04 to 0.08, and climbs 0.95 per unit of |x|. At x 0.1 and y -0.04 the cut sits at z
        /// 1.65.
        /// </summary>
        private static float Neckline(Vector3 p)
        {
            float collarTop = Mathf.Lerp(1.555f,1.675f,Mathf.Clamp01((p.y+.040f)/.120f));
            return collarTop + .95f * Mathf.Abs(p.x) - p.z;
        }
        /// <summary>
        /// Same form as Neckline, with a higher, flatter collar running from 1.652 to 1.714 and a
        /// slope of 0.58.
        /// </summary>
        private static float JacketNeck(Vector3 p)
        {
            float collarTop = Mathf.Lerp(1.652f,1.714f,Mathf.Clamp01((p.y+.040f)/.120f));
            return collarTop + .58f * Mathf.Abs(p.x) - p.z;
        }
        /// <summary>
        /// Female builds a Leotard whose lower edge rises 0.70 per unit of |x| from 0.958. Male
        /// builds a Tank with a level hem at 1.105. Both share the 1.715 top, the strap outline and
        /// the neckline.
        /// </summary>
        private static void AddAerobicsTop(Cloth cloth, bool female)
        {
            cloth.Add(female ? .012f : .017f, female ? Shape.Leotard : Shape.Tank,
                      p => female ? p.z - (.958f+.70f*Mathf.Abs(p.x)) : p.z-1.105f,
                      p => 1.715f - p.z, p => TankWidth(p), p => Neckline(p));
        }
        private static void AddAerobicsLegs(Cloth cloth, bool female)
        {
            if (female)
            {
                cloth.Add(.008f, Shape.Leggings, Band(.540f,1.155f));
                cloth.Add(.018f, Shape.Warmers, Band(.12f,.55f));
            }
            else
            {
                cloth.Add(.020f, Shape.Shorts, Band(.815f,1.135f));
                cloth.Add(.009f, Shape.Socks, Band(.115f,.425f));
            }
            AddTrainers(cloth);
        }
        /// <summary>
        /// Keeps the torso between z 1.105 and 1.748, out to |x| 0.565, below JacketNeck.
        /// </summary>
        private static void AddTrackJacket(Cloth cloth)
        {
            cloth.Add(.021f, Shape.Jacket, p => p.z-1.105f,
                      p => 1.748f - p.z, p => .565f - Mathf.Abs(p.x),
                      p => JacketNeck(p));
        }
        private static void AddTrackPants(Cloth cloth)
        {
            cloth.Add(.017f, Shape.Pants, Band(.125f,1.14f));
            AddTrainers(cloth);
        }
        /// <summary>
        /// Shoe band from z -0.02 to 0.14, added into whichever lower-body mesh calls it.
        /// </summary>
        private static void AddTrainers(Cloth cloth)
        {
            cloth.Add(.013f, Shape.Shoe, Band(-.020f,.14f));
        }

        /// <summary>
        /// Mixes two four-bone weights at t. It scales each side, merges duplicate bone indices
        /// into their first occurrence, moves the four largest to the front by selection sort, and
        /// renormalizes them. For example, a = bone 3 at 1 and b = bones 3 and 7 at 0.5 each with t
        /// 0.5 give bone 3 0.5 + 0.25 = 0.75 and bone 7 0.25.
        /// </summary>
        private static BoneWeight BlendWeights(BoneWeight a, BoneWeight b, float t)
        {
            Span<int> bones = stackalloc int[] { a.boneIndex0, a.boneIndex1, a.boneIndex2, a.boneIndex3, b.boneIndex0, b.boneIndex1, b.boneIndex2, b.boneIndex3 };
            Span<float> weights = stackalloc float[] { a.weight0 * (1 - t), a.weight1 * (1 - t), a.weight2 * (1 - t), a.weight3 * (1 - t), b.weight0 * t, b.weight1 * t, b.weight2 * t, b.weight3 * t };
            for (int i = 0; i < bones.Length; ++i)
                for (int j = i + 1; j < bones.Length; ++j)
                    if (bones[i] == bones[j]) { weights[i] += weights[j]; weights[j] = 0; }
            for (int i = 0; i < 4; ++i)
            {
                int choice = i; for (int j = i + 1; j < weights.Length; ++j) if (weights[j] > weights[choice]) choice = j;
                float weight = weights[i]; weights[i] = weights[choice]; weights[choice] = weight;
                int bone = bones[i]; bones[i] = bones[choice]; bones[choice] = bone;
            }
            // Dropping the smaller entries removes some weight, so dividing by the kept total
            // restores a sum of 1.
            float total = weights[0] + weights[1] + weights[2] + weights[3];
            return new BoneWeight {
                boneIndex0 = bones[0], boneIndex1 = bones[1], boneIndex2 = bones[2], boneIndex3 = bones[3],
                weight0 = weights[0] / total, weight1 = weights[1] / total, weight2 = weights[2] / total, weight3 = weights[3] / total
            };
        }
        /// <summary>
        /// Accumulates an unindexed triangle soup. Every emitted triangle gets three fresh
        /// vertices, so the lists grow in lockstep and the indices simply count up. polygon and
        /// clipped are scratch buffers swapped on each clip pass.
        /// </summary>
        private sealed class Cloth
        {
            private readonly Pattern pattern;
            private List<Vertex> polygon = new(16), clipped = new(16);
            private readonly bool lowerBody;
            private readonly List<Vector3> positions = new(), normals = new();
            private readonly List<Vector2> uv = new();
            private readonly List<BoneWeight> weights = new();
            private readonly List<int> triangles = new();
            internal Cloth(Pattern pattern, bool lowerBody)
            { this.pattern = pattern; this.lowerBody = lowerBody; }
            /// <summary>
            /// Clips each body triangle against every edge function in turn, keeping the side where
            /// it is &gt;= 0. It then fans the surviving convex polygon into Surface triangles and
            /// adds a TurnedEdge wall along every side whose two ends lie on the same cut.
            /// </summary>
            internal void Add(float ease, Shape shape, params Func<Vector3, float>[] edges)
            {
                for (int i = 0; i < pattern.Triangles.Length; i += 3)
                {
                    Vertex a = pattern.Vertices[pattern.Triangles[i]];
                    Vertex b = pattern.Vertices[pattern.Triangles[i + 1]];
                    Vertex c = pattern.Vertices[pattern.Triangles[i + 2]];
                    // For lowerBody garments, a triangle with any vertex beyond |x| 0.34 is
                    // skipped before clipping.
                    if (lowerBody && (Mathf.Abs(a.Position.x) > .34f ||
                                       Mathf.Abs(b.Position.x) > .34f ||
                                       Mathf.Abs(c.Position.x) > .34f)) continue;
                    polygon.Clear(); polygon.Add(a); polygon.Add(b); polygon.Add(c);
                    for (int e = 0; e < edges.Length; ++e)
                    {
                        var edge = edges[e];
                        // Bit e marks vertices made at or lying on edge e, so at most 32 edges fit
                        // in the mask.
                        uint bit = 1u << e;
                        // Once a pass removes everything, the remaining edges are skipped and the
                        // empty polygon emits nothing.
                        clipped.Clear(); if (polygon.Count == 0) break;
                        Vertex previous = polygon[polygon.Count - 1];
                        float prevDistance = edge(previous.Position);
                        foreach (Vertex current in polygon)
                        {
                            float distance = edge(current.Position);
                            // A sign change means the side crosses the boundary. With prev 0.02
                            // and current -0.06, t = 0.02 / 0.08 = 0.25, the zero crossing.
                            if ((distance >= 0f) != (prevDistance >= 0f))
                                clipped.Add(Vertex.Between(previous, current, prevDistance / (prevDistance-distance), bit));
                            // Kept vertices within 1e-5 of the boundary count as on it, so a body
                            // edge that already lies on the cut still gets a wall.
                            if (distance >= 0f) clipped.Add(distance < 1e-5f? current.OnEdge(bit) : current);
                            previous = current; prevDistance = distance;
                        }
                        (polygon, clipped) = (clipped, polygon);
                    }
                    for (int v = 1; v + 1 < polygon.Count; ++v) Surface(polygon[0], polygon[v], polygon[v+1], ease, shape, 0);
                    for (int v = 0; v < polygon.Count; ++v)
                    {
                        Vertex first = polygon[v], second = polygon[(v + 1) % polygon.Count];
                        // Sides along a cut share its bit. Sides inside the original triangle
                        // share none and get no wall.
                        if ((first.CutEdges & second.CutEdges) != 0) TurnedEdge(first, second, ease, shape, 0);
                    }
                }
            }
            /// <summary>
            /// Recurses to depth 6 at most (up to 64 pieces) until every edge is at most 0.055
            /// pattern units, so Drape's smooth offsets bend the cloth instead of stretching across
            /// large triangles.
            /// </summary>
            private void Surface(Vertex a,Vertex b,Vertex c,float ease,Shape shape,int depth)
            {
                float squaredAB = (a.Position-b.Position).sqrMagnitude;
                float squaredBC = (b.Position-c.Position).sqrMagnitude;
                float squaredCA = (c.Position-a.Position).sqrMagnitude;
                if (depth<6 && Mathf.Max(squaredAB,Mathf.Max(squaredBC,squaredCA))>.055f*.055f)
                {
                    // Split the longest 3-D edge, preserving smooth interpolated
                    // normals/UVs/bones.
                    Vertex middle;
                    if (squaredAB>=squaredBC && squaredAB>=squaredCA)
                    { middle=Vertex.Between(a,b,.5f); Surface(a,middle,c,ease,shape,depth+1); Surface(middle,b,c,ease,shape,depth+1); return; }
                    if (squaredBC>=squaredCA)
                    { middle=Vertex.Between(b,c,.5f); Surface(a,b,middle,ease,shape,depth+1); Surface(a,middle,c,ease,shape,depth+1); return; }
                    middle=Vertex.Between(c,a,.5f); Surface(a,b,middle,ease,shape,depth+1); Surface(middle,b,c,ease,shape,depth+1); return;
                }
                Vector3 pa = Drape(a.Position, a.Normal, ease, shape);
                Vector3 pb = Drape(b.Position, b.Normal, ease, shape);
                Vector3 pc = Drape(c.Position, c.Normal, ease, shape);
                // Triangles that collapse to near-zero area after draping are dropped.
                if (Vector3.Cross(pb-pa,pc-pa).sqrMagnitude<1e-12f) return;
                Emit(a,pa,SurfaceNormal(a,ease,shape));
                Emit(b,pb,SurfaceNormal(b,ease,shape));
                Emit(c,pc,SurfaceNormal(c,ease,shape));
            }
            /// <summary>
            /// Builds a strip from the draped boundary back toward the body, moved by wall along
            /// each vertex's original normal, as two triangles sharing one face normal. It is
            /// subdivided the same way as Surface, so it follows the same draped edge.
            /// </summary>
            private void TurnedEdge(Vertex a,Vertex b,float ease,Shape shape,int depth)
            {
                if (depth<6 && (a.Position-b.Position).sqrMagnitude>.055f*.055f)
                {
                    Vertex middle=Vertex.Between(a,b,.5f);
                    TurnedEdge(a,middle,ease,shape,depth+1);
                    TurnedEdge(middle,b,ease,shape,depth+1);
                    return;
                }
                Vector3 da=Drape(a.Position,a.Normal,ease,shape), db=Drape(b.Position,b.Normal,ease,shape);
                float wall=shape==Shape.Sweatband? .005f:.003f;
                Vector3 wa=da-a.Normal*wall, wb=db-b.Normal*wall;
                Vector3 normal=Vector3.Cross(wa-da,db-da); float d2=normal.sqrMagnitude; if (d2<1e-16f) return; normal/=Mathf.Sqrt(d2);
                Emit(a,da,normal);Emit(a,wa,normal);Emit(b,db,normal);
                Emit(b,db,normal);Emit(a,wa,normal);Emit(b,wb,normal);
            }
            /// <summary>
            /// Smoothstep bump: 1 at center, falling to 0 at distance width and beyond. Halfway
            /// out, t 0.5 gives 0.5 * 0.5 * 2 = 0.5.
            /// </summary>
            private static float Ridge(float value, float center, float width)
            {
                float t = Mathf.Clamp01(1 - Mathf.Abs(value - center) / width);
                return t * t * (3 - 2 * t);
            }
            /// <summary>
            /// Pushes a pattern point out along its normal by ease plus shape-specific bumps, then
            /// applies small y and z shifts. The bumps add fullness, hems and cuffs at fixed
            /// heights. A Tank point at z 1.245 gains the full 0.019.
            /// </summary>
            private static Vector3 Drape(Vector3 p, Vector3 normal, float ease,
                                         Shape shape)
            {
                // belly is 0 at y >= 0.015 and 1 at y <= -0.085. Only the Jacket's dy uses it.
                float ax = Mathf.Abs(p.x), belly = Mathf.Clamp01((-p.y + .015f) / .10f), dz = 0, dy = 0;
                if (shape == Shape.Tank)
                {
                    ease += .019f * Ridge(p.z, 1.245f, .27f);
                    ease += .004f * Ridge(ax, .105f, .055f) *
                            Ridge(p.z, 1.28f, .18f);
                    ease += .003f * Ridge(Mathf.Min(TankWidth(p),
                            Neckline(p)), 0, .018f);
                    ease += .004f * Ridge(p.z, 1.105f, .018f);
                }
                else if (shape == Shape.Leotard)
                {
                    ease += .003f * Ridge(Mathf.Min(TankWidth(p),
                            Neckline(p)), 0, .016f);
                    ease += .004f * Ridge(p.z - (.958f+.70f*ax), 0,.018f);
                }
                else if (shape == Shape.Shorts)
                {
                    ease += .021f * Ridge(p.z,.855f,.23f);
                    // Shorts lose up to 0.009 ease between z 1.075 and 1.12.
                    ease -= .009f * Mathf.SmoothStep(0,1,(p.z-1.075f)/.045f);
                    ease += .004f * Ridge(p.z,.824f,.018f);
                }
                else if (shape == Shape.Leggings) { ease += .003f * Ridge(p.z, 1.139f, .02f); }
                else if (shape == Shape.Socks) { ease += .003f * Ridge(p.z, .412f, .018f); }
                else if (shape == Shape.Warmers)
                {
                    ease += .011f*Ridge(p.z,.20f,.085f);
                    ease += .014f*Ridge(p.z,.32f,.080f);
                    ease += .010f*Ridge(p.z,.44f,.075f);
                    ease += .003f*Ridge(p.z,.535f,.02f);
                }
                else if (shape == Shape.Jacket)
                {
                    // frontBack ramps over |x| 0.20 to 0.30, sideBounds over 0.505 to 0.55, and
                    // lower over z 1.112 to 1.167. In the centre below the hem, ease is pulled
                    // toward 0.024. At the outer sides it is pulled toward 0.011.
                    float frontBack=Mathf.SmoothStep(0,1,(ax-.20f)/.10f);
                    float sideBounds=Mathf.SmoothStep(0,1,(ax-.505f)/.045f);
                    float lower=Mathf.SmoothStep(0,1,(p.z - 1.112f) / .055f);
                    float riseAmount=.020f*Ridge(p.z,1.29f,.25f);
                    float sideAmount=.013f*Ridge(ax,.395f,.17f);
                    ease+=Mathf.Lerp(riseAmount*lower,sideAmount,frontBack);
                    ease=Mathf.Lerp(ease,.024f,(1-lower)*(1-frontBack));
                    ease=Mathf.Lerp(ease,.011f,sideBounds);
                    ease+=.004f*Ridge(p.z+ax*.23f,1.245f,.04f)*(1-sideBounds);
                    // frontWeight peaks on the neck cut for |x| below 0.12 and raises z there by
                    // up to 0.033.
                    float frontWeight=Ridge(JacketNeck(p),0,.048f)*(1-Mathf.SmoothStep(0,1,(ax-.12f)/.055f));
                    dz=frontWeight*.033f; ease+=frontWeight*.006f;
                    dy=belly*.004f*Ridge(ax,0,.014f);
                }
                else if (shape == Shape.Pants)
                {
                    ease += .023f*Ridge(p.z,.87f,.25f);
                    ease += .020f*Ridge(p.z,.490f,.290f);
                    ease += .003f*Ridge(p.z,.14f,.045f);
                    ease -= .006f*Mathf.SmoothStep(0,1,(p.z-1.09f)/.040f);
                    ease += .004f*Ridge(p.z+.25f*ax,.31f,.045f);
                }
                else if (shape == Shape.Shoe)
                {
                    // forward is 1 below z 0.035. dy lowers y by up to 0.023, fully at y <=
                    // -0.175, fading out between z 0.07 and 0.13.
                    float forward = 1 - Mathf.SmoothStep(0, 1, (p.z - 0.035f) / .028f);
                    ease += .006f * forward;
                    dy = 0.023f * Mathf.Clamp01((-p.y - 0.025f) / 0.150f) * (1 - Mathf.SmoothStep(0, 1, (p.z - 0.070f) / 0.060f));
                    ease += .004f * Ridge(p.z, .13f, .020f);
                }
                else if (shape == Shape.Sweatband)
                {
                    ease += .004f*Ridge(p.z,1.934f,.012f);
                    ease += .004f*Ridge(p.z,1.962f,.012f);
                }
                Vector3 result = p + normal * ease;
                result.y -= dy;
                result.z += dz;
                // Points below about z 0.037 are blended onto a flat z between -0.009 and -0.002,
                // depending on y.
                if (shape == Shape.Shoe)
                {
                    float frontZone=1-Mathf.SmoothStep(0,1,(p.z-.005f)/.032f);
                    float bottom=Mathf.Clamp01((-p.y-.12f)/.10f);
                    result.z=Mathf.Lerp(result.z,-.009f+.007f*bottom,frontZone);
                }
                return result;
            }
            // Estimate the draped surface's tangential gradient rather than
            // trusting the reshaped triangle's face normal.
            private static Vector3 SurfaceNormal(Vertex vertex, float ease,
                                                 Shape shape)
            {
                // Central differences of Drape with step 0.001 along two tangents. t1 uses forward
                // unless |n.z| >= 0.9. Because t1 x (n x t1) = n, a plain offset yields a normal
                // pointing the same way as n.
                Vector3 n = vertex.Normal;
                Vector3 t1 = Vector3.Cross(n, Mathf.Abs(n.z)<.9f? Vector3.forward : Vector3.up).normalized;
                Vector3 t2 = Vector3.Cross(n, t1);
                Vector3 p = vertex.Position; const float h = .001f;
                Vector3 dt1 = Drape(p+t1*h,n,ease,shape)-Drape(p-t1*h,n,ease,shape);
                Vector3 dt2 = Drape(p+t2*h,n,ease,shape)-Drape(p-t2*h,n,ease,shape);
                Vector3 normal = Vector3.Cross(dt1,dt2);
                float m = normal.sqrMagnitude;
                // Falls back to the original normal when the draped tangents are parallel or
                // vanish.
                return m > 1e-12f? normal/Mathf.Sqrt(m) : n;
            }
            /// <summary>
            /// Scales the position back to mesh units. UV and bone weights come from the pattern
            /// vertex, untouched by draping.
            /// </summary>
            private void Emit(Vertex vertex, Vector3 position, Vector3 normal)
            {
                triangles.Add(positions.Count);
                positions.Add(position * BindUnits);
                normals.Add(normal);uv.Add(vertex.UV);
                weights.Add(vertex.Weight);
            }
            /// <summary>
            /// UInt32 indices are used because an unindexed soup can pass 65535 vertices. The
            /// body's bindposes let the template bones skin the garment. UploadMeshData(true) drops
            /// the CPU copy, so vertex data can no longer be read back, though bounds stay
            /// available to Configure and SelectModel.
            /// </summary>
            internal Mesh Finish(string name)
            {
                Mesh mesh = new();
                mesh.name = name;
                mesh.indexFormat = IndexFormat.UInt32;
                mesh.subMeshCount = 1;
                mesh.bindposes = pattern.Bindposes;
                mesh.SetVertices(positions);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uv);
                mesh.boneWeights = weights.ToArray();
                mesh.SetTriangles(triangles, 0, false);
                mesh.RecalculateBounds(); mesh.UploadMeshData(true);
                return mesh;
            }
        }
        /// <summary>
        /// Selects the per-region adjustments in Drape and the wall thickness in TurnedEdge.
        /// </summary>
        private enum Shape
        {
            Tank,
            Leotard,
            Shorts,
            Leggings,
            Socks,
            Warmers,
            Jacket,
            Pants,
            Shoe,
            Sweatband
        }
    }
}
