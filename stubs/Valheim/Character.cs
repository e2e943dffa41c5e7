// Stand-in for Valheim's characters: Character (health, damage, death, moving and running), Humanoid
// (worn chest, legs and helmet, their visuals and set effects) and Player (stamina, the Run skill,
// attaching, input, custom data, save/load), with HitData, Skills, SEMan and status effects. No
// physics or animation: each fixed step moves a character along its move direction.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public class HitData
{
    public float m_damage;
    public Character m_attacker;

    public float GetTotalDamage() => m_damage;
}

public class Character : MonoBehaviour
{
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 7f;
    public float m_health = 100f;
    [NonSerialized] public Action<float, Character> m_onDamaged;
    [NonSerialized] public Action m_onDeath;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected SEMan m_seman = new();
    protected Vector3 m_moveDir;
    protected bool m_run;
    protected bool m_running;
    private float m_currentHealth;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_currentHealth = m_health;
    }

    /// <summary>Only the owner of the character's ZDO moves it.</summary>
    private void FixedUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || m_nview.IsOwner()) CustomFixedUpdate(Time.fixedDeltaTime);
    }

    [MethodImpl(NoInlining)]
    protected void CustomFixedUpdate(float dt)
    {
        if (IsDead() || IsAttached()) return;
        if (m_moveDir.sqrMagnitude < 0.0001f)
        {
            m_running = false;
            return;
        }
        bool running = CheckRun(m_moveDir, dt);
        transform.position += m_moveDir.normalized * ((running ? m_runSpeed : m_walkSpeed) * dt);
    }

    protected virtual bool CheckRun(Vector3 moveDir, float dt)
    {
        m_running = m_run && moveDir.sqrMagnitude >= 0.0001f;
        return m_running;
    }

    public virtual bool IsAttached() => false;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public bool IsRunning() => m_running;
    public bool IsDead() => m_currentHealth <= 0f;

    /// <summary>
    /// Damage is applied directly and at once, with no damage types, resistances or network message
    /// as in the game.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        m_currentHealth = Mathf.Max(0f, m_currentHealth - damage);
        m_onDamaged?.Invoke(damage, hit.m_attacker);
        if (IsDead()) m_onDeath?.Invoke();
    }

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public ZSyncAnimation GetZAnim() => m_zanim;
}

public class Humanoid : Character
{
    private ItemDrop.ItemData m_chestItem, m_legItem, m_helmetItem;
    protected VisEquipment m_visEquipment;
    private readonly HashSet<int> m_equipmentStatusEffects = new();

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        // Only chest, legs and helmet are handled. Weapons, shields and utility items return false
        // here, though the game equips them.
        switch (item.m_shared.m_itemType)
        {
            case ItemType.Chest:
                UnequipItem(m_chestItem);
                m_chestItem = item;
                break;
            case ItemType.Legs:
                UnequipItem(m_legItem);
                m_legItem = item;
                break;
            case ItemType.Helmet:
                UnequipItem(m_helmetItem);
                m_helmetItem = item;
                break;
            default:
                return false;
        }
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (item == m_chestItem) m_chestItem = null;
        else if (item == m_legItem) m_legItem = null;
        else if (item == m_helmetItem) m_helmetItem = null;
        else return;
        SetupEquipment();
    }

    private void SetupEquipment()
    {
        if (m_visEquipment) SetupVisEquipment(m_visEquipment, false);
        UpdateEquipmentStatusEffects();
    }

    [MethodImpl(NoInlining)]
    private void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetItem(VisSlot.Chest, ItemHash(m_chestItem), m_chestItem?.m_variant ?? 0);
        visEq.SetItem(VisSlot.Legs, ItemHash(m_legItem), m_legItem?.m_variant ?? 0);
        visEq.SetItem(VisSlot.Helmet, ItemHash(m_helmetItem), m_helmetItem?.m_variant ?? 0);
    }

    private static int ItemHash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    private void UpdateEquipmentStatusEffects()
    {
        var counts = new Dictionary<string, int>();
        var wanted = new Dictionary<int, StatusEffect>();
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem })
        {
            ItemDrop.ItemData.SharedData shared = item?.m_shared;
            if (shared == null || string.IsNullOrEmpty(shared.m_setName)) continue;
            counts[shared.m_setName] = counts.TryGetValue(shared.m_setName, out int count) ? count + 1 : 1;
            if (counts[shared.m_setName] >= shared.m_setSize && shared.m_setStatusEffect)
            {
                wanted[shared.m_setStatusEffect.NameHash()] = shared.m_setStatusEffect;
            }
        }
        foreach (int hash in m_equipmentStatusEffects)
        {
            if (!wanted.ContainsKey(hash)) m_seman.RemoveStatusEffect(hash);
        }
        m_equipmentStatusEffects.Clear();
        foreach (KeyValuePair<int, StatusEffect> effect in wanted)
        {
            m_seman.AddStatusEffect(effect.Value);
            m_equipmentStatusEffects.Add(effect.Key);
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    [NonSerialized] public Dictionary<string, string> m_customData = new();
    public bool m_autoRun;
    public float m_stamina = 100f;
    public float m_runStaminaDrain = 10f;
    /// <summary>Host-only.</summary>
    public bool m_teleporting;
    private Skills m_skills;
    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
        s_players.Add(this);
    }

    [MethodImpl(NoInlining)]
    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public Skills GetSkills() => m_skills;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;

    /// <summary>
    /// Running needs run input, a move direction and stamina. It spends m_runStaminaDrain per second,
    /// changed by the active effects' modifiers, and trains Run by one point per second.
    /// </summary>
    [MethodImpl(NoInlining)]
    protected override bool CheckRun(Vector3 moveDir, float dt)
    {
        m_running = m_run && moveDir.sqrMagnitude >= 0.0001f && HaveStamina();
        if (m_running)
        {
            float drain = m_runStaminaDrain * dt, total = drain;
            m_seman.ModifyRunStaminaDrain(drain, ref total);
            UseStamina(Mathf.Max(0f, total));
            RaiseSkill(Skills.SkillType.Run, dt);
        }
        return m_running;
    }

    [MethodImpl(NoInlining)]
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);

    [MethodImpl(NoInlining)]
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills) m_skills.RaiseSkill(skill, value);
    }

    [MethodImpl(NoInlining)]
    private float GetRunSpeedFactor() => 1f + 0.25f * (m_skills ? m_skills.GetSkillFactor(Skills.SkillType.Run) : 0f);

    // This stand-in has no inventory weight, crouching, dodging, attacks, water, flight, build mode
    // or cutscenes.
    public bool IsEncumbered() => false;
    public bool IsCrouching() => false;
    public bool InDodge() => false;
    public bool InAttack() => false;
    public bool InPlaceMode() => false;
    public bool IsSwimming() => false;
    public bool IsFlying() => false;
    public bool IsDebugFlying() => false;
    public bool InCutscene() => false;
    public bool IsTeleporting() => m_teleporting;
    public bool CanMove() => !IsDead();

    [MethodImpl(NoInlining)]
    private bool TakeInput() => !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible()
        && !TextInput.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen() && !GameCamera.InFreeFly()
        && !PlayerCustomizaton.IsBarberGuiVisible() && (!Chat.instance || !Chat.instance.HasFocus())
        && (!TextViewer.instance || !TextViewer.instance.IsVisible());

    /// <summary>No emote can start in this stand-in, so there is none to stop.</summary>
    [MethodImpl(NoInlining)]
    private void StopEmote()
    {
    }

    public override bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attached ? m_attachPoint : null;

    /// <summary>
    /// colliderRoot, hideWeapons, isBed, onShip, attachAnimation and cameraPos are ignored. Only
    /// the point and offset are stored and the player snaps there, while the game also uses these
    /// arguments for the animation, weapon hiding and camera.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos)
    {
        if (m_attached || IsDead() || !attachPoint) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_moveDir = Vector3.zero;
        UpdateAttach();
    }

    [MethodImpl(NoInlining)]
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
    }

    [MethodImpl(NoInlining)]
    private void UpdateAttach()
    {
        if (!m_attached) return;
        if (!m_attachPoint)
        {
            AttachStop();
            return;
        }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
    }

    /// <summary>Host-only input. While attached, a move or a jump detaches.</summary>
    public void SetControls(Vector3 moveDir, bool run, bool jump)
    {
        if (m_attached)
        {
            if (jump || moveDir.sqrMagnitude >= 0.0001f) AttachStop();
            return;
        }
        SetMoveDir(moveDir);
        SetRun(run);
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        m_skills.Save(pkg);
    }

    [MethodImpl(NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
        m_skills.Load(pkg);
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Run
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        /// <summary>Level n + 1 takes 500 (n + 1) points.</summary>
        public float GetNextLevelRequirement() => 500f * (Mathf.Floor(m_level) + 1f);
    }

    public List<SkillDef> m_skills = new();
    private readonly Dictionary<SkillType, Skill> m_skillData = new();
    private Player m_player;

    private void Awake() => m_player = GetComponent<Player>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            SkillDef info = m_skills.Find(def => def.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
            m_skillData[skillType] = skill = new Skill { m_info = info };
        }
        return skill;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        float level = GetSkill(skillType).m_level;
        if (m_player) m_player.GetSEMan().ModifySkillLevel(skillType, ref level);
        return level;
    }

    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);
        skill.m_accumulator += factor * skill.m_info.m_increseStep;
        while (skill.m_level < 100f && skill.m_accumulator >= skill.GetNextLevelRequirement())
        {
            skill.m_accumulator -= skill.GetNextLevelRequirement();
            skill.m_level += 1f;
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> pair in m_skillData)
        {
            pkg.Write((int)pair.Key);
            pkg.Write(pair.Value.m_level);
            pkg.Write(pair.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            Skill skill = GetSkill((SkillType)pkg.ReadInt());
            skill.m_level = pkg.ReadSingle();
            skill.m_accumulator = pkg.ReadSingle();
        }
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new();

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect effect = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return effect ? AddStatusEffect(effect, resetTime, itemLevel, skillLevel) : GetStatusEffect(nameHash);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect active = GetStatusEffect(statusEffect.NameHash());
        // resetTime, itemLevel and skillLevel are ignored, and the given asset itself is stored.
        // The game adds a clone of the effect and can reset the time of one already active.
        if (active) return active;
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    /// <summary>
    /// quiet is ignored, and the removed effect gets no stop call as it does in the game.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(effect => effect.NameHash() == nameHash) > 0;
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(effect => effect && effect.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect) effect.ModifyRunStaminaDrain(baseDrain, ref drain);
        }
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect) effect.ModifySkillLevel(skill, ref level);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public string m_tooltip = "";

    public int NameHash() => name.GetStableHashCode();

    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
    }

    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
    }
}

public class SE_Stats : StatusEffect
{
    public float m_runStaminaDrainModifier;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;

    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain) => drain += baseDrain * m_runStaminaDrainModifier;

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (skill == m_skillLevel) level += m_skillLevelModifier;
    }
}
