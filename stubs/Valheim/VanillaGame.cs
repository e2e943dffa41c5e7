// Stand-in for the game's start-up (host-only): VanillaGame sets up what the game has loaded when
// mods register (network, item database, networked prefabs, message HUD and the vanilla prefabs the
// mod asks for), spawns players and tears it all down. The prefabs sit under an inactive holder.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using ItemType = ItemDrop.ItemData.ItemType;

public static class VanillaGame
{
    private static GameObject s_main;
    private static GameObject s_prefabs;

    /// <summary>Starts a world with this process as peer 1.</summary>
    public static void Start(long worldUid)
    {
        Stop();
        // Only a host exists here: this process is always peer 1 with no connection, whereas the
        // game's ZNet can also run as a client joined to another peer's server.
        ZNet.LocalPeer = ZDOMan.s_sessionID = 1L;
        new ZDOMan();
        s_prefabs = new GameObject("_VanillaPrefabs");
        s_prefabs.SetActive(false);
        s_main = new GameObject("_GameMain");
        s_main.SetActive(false);
        s_main.AddComponent<ZNet>().m_worldUID = worldUid;
        s_main.AddComponent<MessageHud>();
        ObjectDB db = s_main.AddComponent<ObjectDB>();
        ZNetScene scene = s_main.AddComponent<ZNetScene>();
        Shader pieceShader = Shader.Find("Custom/Piece");
        pieceShader.propertyNames = new List<string> { "_MainTex", "_Color", "_Cull" };
        Material wood = new(pieceShader) { name = "woodfloor" };
        Material snow = new(pieceShader) { name = "snow" };
        Material hide = new(pieceShader) { name = "deerhide_rug" };
        Material skin = new(Shader.Find("Custom/Player")) { name = "PlayerSkin" };

        var items = new List<GameObject>();
        foreach (string name in new[] { "Wood", "RoundLog", "BronzeNails", "DeerHide", "LeatherScraps", "LinenThread", "Dandelion" })
        {
            items.Add(Item(name, ItemType.Material));
        }
        items.Add(Item("Blueberries", ItemType.Consumable));
        items.Add(Item("Raspberry", ItemType.Consumable));
        items.Add(Armour("ArmorRagsChest", ItemType.Chest, skin));
        items.Add(Armour("ArmorRagsLegs", ItemType.Legs, skin));
        items.Add(Armour("HelmetLeather", ItemType.Helmet, hide));

        GameObject floor = PiecePrefab("wood_floor", Piece.PieceCategory.Building, typeof(WearNTear));
        floor.AddComponent<BoxCollider>().size = new Vector3(2f, 0.1f, 2f);
        var wear = floor.GetComponent<WearNTear>();
        wear.m_new = Look(floor, "new", wood).gameObject;
        wear.m_worn = Look(floor, "worn", wood).gameObject;
        wear.m_broken = Look(floor, "broken", wood).gameObject;
        wear.m_snow = Look(wear.m_new, "snow", snow);
        wear.m_snowWorn = Look(wear.m_worn, "snow", snow);
        wear.m_snowBroken = Look(wear.m_broken, "snow", snow);
        wear.m_wet = Child(floor, "wet");
        wear.m_fragmentRoots = new[] { wear.m_new };
        GameObject rug = PiecePrefab("rug_deer", Piece.PieceCategory.Furniture);
        Look(rug, "rug", hide);
        GameObject bench = PiecePrefab("piece_workbench", Piece.PieceCategory.Crafting, typeof(CraftingStation));
        bench.GetComponent<CraftingStation>().m_name = "$piece_workbench";
        PieceTable table = Prefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        table.m_pieces.AddRange(new[] { floor, rug, bench });
        GameObject hammer = Item("Hammer", ItemType.Tool);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        items.Add(hammer);

        // These registries hold only the dozen items here plus the player and three piece prefabs,
        // far fewer than the hundreds of prefabs the game registers.
        db.m_items.AddRange(items);
        scene.m_prefabs.AddRange(items);
        scene.m_prefabs.AddRange(new[] { PlayerPrefab(skin), floor, rug, bench });
        s_main.SetActive(true);
    }

    /// <summary>The acting peer owns the new player's ZDO.</summary>
    public static Player SpawnPlayer(Vector3 position, bool female, bool local = true)
    {
        Player player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
        player.GetComponent<VisEquipment>().SetModel(female ? 1 : 0);
        if (local) Player.m_localPlayer = player;
        return player;
    }

    public static void Stop()
    {
        foreach (ZNetView view in ZNetView.s_views.ToArray())
        {
            if (view) Object.DestroyImmediate(view.gameObject);
        }
        if (s_main) Object.DestroyImmediate(s_main);
        if (s_prefabs) Object.DestroyImmediate(s_prefabs);
        s_main = s_prefabs = null;
        Player.m_localPlayer = null;
        ZDOMan.instance = null;
        ZDOMan.s_sessionID = ZNet.LocalPeer;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static GameObject Prefab(string name, params Type[] components)
    {
        GameObject go = Child(s_prefabs, name);
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    private static GameObject PiecePrefab(string name, Piece.PieceCategory category, params Type[] components)
    {
        GameObject go = Prefab(name, typeof(Piece), typeof(ZNetView));
        Piece piece = go.GetComponent<Piece>();
        piece.m_name = "$piece_" + name;
        piece.m_category = category;
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    private static GameObject Item(string name, ItemType type)
    {
        GameObject go = Prefab(name, typeof(ItemDrop), typeof(ZNetView));
        ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData;
        item.m_dropPrefab = go;
        item.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        item.m_shared.m_itemType = type;
        item.m_shared.m_maxStackSize = type == ItemType.Material || type == ItemType.Consumable ? 50 : 1;
        item.m_shared.m_icons = new[] { Icon(name) };
        return go;
    }

    private static GameObject Armour(string name, ItemType type, Material material)
    {
        GameObject go = Item(name, type);
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_armor = 2f;
        go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.2f, 0.4f);
        Child(go, "attach_skin").AddComponent<SkinnedMeshRenderer>().sharedMaterial = material;
        return go;
    }

    /// <summary>
    /// Every icon is a blank 32x32 texture, where the game's items carry drawn icons.
    /// </summary>
    private static Sprite Icon(string name)
    {
        var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name + "_icon" };
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
        sprite.name = name;
        return sprite;
    }

    private static MeshRenderer Look(GameObject parent, string name, Material material)
    {
        MeshRenderer renderer = Child(parent, name).AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    // The body's bones: parent and position in bind space (z up, scaled units as in Body).
    private static readonly string[] s_boneNames = { "Hips", "Spine", "Head", "LeftUpLeg", "LeftLeg", "RightUpLeg", "RightLeg", "LeftArm", "RightArm" };
    private static readonly int[] s_boneParents = { -1, 0, 1, 0, 3, 0, 5, 1, 1 };
    private static readonly Vector3[] s_bonePositions =
    {
        new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, 1.35f), new Vector3(0f, 0f, 1.75f),
        new Vector3(0.11f, 0f, 0.95f), new Vector3(0.11f, 0f, 0.5f), new Vector3(-0.11f, 0f, 0.95f),
        new Vector3(-0.11f, 0f, 0.5f), new Vector3(0.2f, 0f, 1.56f), new Vector3(-0.2f, 0f, 1.56f)
    };

    /// <summary>The visual root turns the z-up bind space upright and scales it to about 2 m.</summary>
    private static GameObject PlayerPrefab(Material skin)
    {
        // This player has a nine-bone rig and a body built from tubes by Body, unlike the game's
        // modelled character with a far larger skeleton.
        GameObject go = Prefab("Player", typeof(Player), typeof(Skills), typeof(VisEquipment), typeof(ZNetView), typeof(ZSyncAnimation), typeof(ZSyncTransform));
        go.GetComponent<Skills>().m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Run, m_icon = Icon("RunSkill") });
        GameObject visual = Child(go, "Visual");
        visual.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        visual.transform.localScale = Vector3.one * 100f;
        Transform armature = Child(visual, "Armature").transform;
        var bones = new Transform[s_boneNames.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            Transform parent = s_boneParents[i] < 0 ? armature : bones[s_boneParents[i]];
            Vector3 origin = s_boneParents[i] < 0 ? Vector3.zero : s_bonePositions[s_boneParents[i]];
            bones[i] = Child(parent.gameObject, s_boneNames[i]).transform;
            bones[i].localPosition = (s_bonePositions[i] - origin) * 0.01f;
        }
        var body = Child(visual, "body").AddComponent<SkinnedMeshRenderer>();
        body.bones = bones;
        body.rootBone = bones[0];
        var equipment = go.GetComponent<VisEquipment>();
        equipment.m_bodyModel = body;
        equipment.m_models = new[]
        {
            new VisEquipment.PlayerModel { m_mesh = Body(false), m_baseMaterial = skin },
            new VisEquipment.PlayerModel { m_mesh = Body(true), m_baseMaterial = skin }
        };
        body.sharedMesh = equipment.m_models[0].m_mesh;
        body.sharedMaterial = skin;
        return go;
    }

    /// <summary>
    /// Capped tubes in bind space: z up, 1.98 scaled units (0.0198 in the mesh) tall, arms reaching
    /// |x| 0.56, legs within |x| 0.23. The female body has wider hips, narrower waist, fuller chest.
    /// </summary>
    private static Mesh Body(bool female)
    {
        var body = new BodyMesh();
        float hips = female ? 0.25f : 0.22f, waist = female ? 0.16f : 0.18f, chest = female ? 0.17f : 0.14f, legX = female ? 0.12f : 0.11f, thigh = female ? 0.1f : 0.09f;
        body.Tube(new Vector3(0f, 0f, 0.9f), new Vector3(0f, 0f, 1.98f), 27,
            new[] { 0f, hips, 0.13f, 0.185f, waist, 0.12f, 0.444f, 0.21f, chest, 0.602f, 0.22f, 0.12f, 0.704f, 0.07f, 0.07f, 0.778f, 0.065f, 0.065f, 0.852f, 0.095f, 0.11f, 0.944f, 0.095f, 0.11f, 1f, 0.04f, 0.05f },
            new[] { 0f, 0f, 0.42f, 1f, 0.78f, 2f }, 0f, 0.5f, 0.5f, 1f);
        for (int side = 0; side < 2; side++)
        {
            float sign = side == 0 ? 1f : -1f;
            body.Tube(new Vector3(sign * legX, 0f, 0f), new Vector3(sign * legX, 0f, 1f), 20,
                new[] { 0f, 0.05f, 0.07f, 0.1f, 0.05f, 0.05f, 0.35f, 0.065f, 0.065f, 0.5f, 0.055f, 0.055f, 0.85f, thigh - 0.005f, 0.085f, 1f, thigh, 0.09f },
                new[] { 0f, 4f + 2 * side, 0.55f, 4f + 2 * side, 1f, 3f + 2 * side }, 0.25f * side, 0f, 0.25f * side + 0.25f, 0.5f);
            body.Tube(new Vector3(sign * 0.19f, 0f, 1.57f), new Vector3(sign * 0.52f, 0f, 1.12f), 10,
                new[] { 0f, 0.055f, 0.055f, 1f, 0.035f, 0.035f },
                new[] { 0f, 7f + side }, 0.5f + 0.25f * side, 0f, 0.75f + 0.25f * side, 0.5f);
        }
        Mesh mesh = body.Finish(female ? "body_female" : "body_male");
        var bindposes = new Matrix4x4[s_bonePositions.Length];
        for (int i = 0; i < bindposes.Length; i++)
        {
            bindposes[i] = Matrix4x4.TRS(s_bonePositions[i] * -0.01f, Quaternion.identity, Vector3.one);
        }
        mesh.bindposes = bindposes;
        return mesh;
    }

    private sealed class BodyMesh
    {
        private const int Sides = 12;
        private readonly List<Vector3> m_vertices = new();
        private readonly List<Vector3> m_normals = new();
        private readonly List<Vector2> m_uv = new();
        private readonly List<BoneWeight> m_weights = new();
        private readonly List<int> m_triangles = new();

        /// <summary>radii holds (s, rx, ry) keys, bones (s, bone) keys, s running 0 to 1.</summary>
        internal void Tube(Vector3 from, Vector3 to, int rings, float[] radii, float[] bones, float u0, float v0, float u1, float v1)
        {
            Vector3 axis = (to - from).normalized;
            Vector3 side = new Vector3(axis.z, 0f, -axis.x).normalized;
            int first = m_vertices.Count;
            for (int r = 0; r <= rings; r++)
            {
                float s = (float)r / rings, rx = Key(radii, 1, s), ry = Key(radii, 2, s);
                Vector3 centre = Vector3.Lerp(from, to, s);
                for (int i = 0; i <= Sides; i++)
                {
                    float angle = 2f * Mathf.PI * i / Sides, cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                    Add(centre + side * (rx * cos) + Vector3.up * (ry * sin), side * (cos / rx) + Vector3.up * (sin / ry),
                        new Vector2(Mathf.Lerp(u0, u1, (float)i / Sides), Mathf.Lerp(v0, v1, s)), Weight(bones, s));
                    if (r > 0 && i > 0)
                    {
                        int a = first + (r - 1) * (Sides + 1) + i - 1, b = a + Sides + 1;
                        m_triangles.AddRange(new[] { a, b, b + 1, a, b + 1, a + 1 });
                    }
                }
            }
            Cap(from, -axis, first, new Vector2((u0 + u1) / 2f, v0), Weight(bones, 0f), true);
            Cap(to, axis, first + rings * (Sides + 1), new Vector2((u0 + u1) / 2f, v1), Weight(bones, 1f), false);
        }

        private void Cap(Vector3 centre, Vector3 normal, int ring, Vector2 uv, BoneWeight weight, bool flip)
        {
            int pole = m_vertices.Count;
            Add(centre, normal, uv, weight);
            for (int i = 0; i < Sides; i++)
            {
                m_triangles.AddRange(flip ? new[] { pole, ring + i + 1, ring + i } : new[] { pole, ring + i, ring + i + 1 });
            }
        }

        private void Add(Vector3 position, Vector3 normal, Vector2 uv, BoneWeight weight)
        {
            m_vertices.Add(position * 0.01f);
            m_normals.Add(normal.normalized);
            m_uv.Add(uv);
            m_weights.Add(weight);
        }

        private static float Key(float[] keys, int column, float s)
        {
            int k = 0;
            while (k + 6 < keys.Length && keys[k + 3] < s) k += 3;
            float t = Mathf.InverseLerp(keys[k], keys[k + 3], s);
            return Mathf.Lerp(keys[k + column], keys[k + 3 + column], t);
        }

        private static BoneWeight Weight(float[] keys, float s)
        {
            int k = 0;
            while (k + 2 < keys.Length && keys[k + 2] < s) k += 2;
            int next = Math.Min(k + 2, keys.Length - 2);
            float t = next == k || s <= keys[k] ? 0f : Mathf.InverseLerp(keys[k], keys[next], s);
            if ((int)keys[k + 1] == (int)keys[next + 1] || t <= 0f)
            {
                return new BoneWeight { boneIndex0 = (int)keys[k + 1], weight0 = 1f };
            }
            return new BoneWeight { boneIndex0 = (int)keys[k + 1], weight0 = 1f - t, boneIndex1 = (int)keys[next + 1], weight1 = t };
        }

        internal Mesh Finish(string name)
        {
            var mesh = new Mesh { name = name };
            mesh.vertices = m_vertices.ToArray();
            mesh.normals = m_normals.ToArray();
            mesh.uv = m_uv.ToArray();
            mesh.boneWeights = m_weights.ToArray();
            mesh.triangles = m_triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
