// Stand-in for the game's characters (Character, Humanoid, Player), their attacks and projectiles (Attack, Projectile,
// HitData, Aoe), effects and sounds (EffectList, ZSFX, CamShaker) and input (ZInput). Plain behaviour written from
// the mod's callers: a player walks, looks, uses and attacks from the keys; projectiles fly and hit ground or water.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// Gives the game's characters, attacks, projectiles, effects, sounds and input a reduced behaviour
/// driven by host-set key state: the local player moves, looks, attacks and uses through ZInput, a
/// projectile attack spawns a shot that flies under gravity and drag against terrain height and
/// water level, and launches and hits raise static events that the host prints. Unlike the game,
/// projectiles test no colliders, and characters take no damage.
/// </summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class ZSyncAnimation : MonoBehaviour { }
public class CharacterAnimEvent : MonoBehaviour { }
public class VisEquipment : MonoBehaviour { }
public class StatusEffect : Object { public int NameHash() => name.GetStableHashCode(); }
public class Skills { public enum SkillType { Bows = 8 } }

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new();
    public Transform m_eye;
    LODGroup m_lodGroup;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_lodGroup = GetComponent<LODGroup>();
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsDead() => false;
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Vector3 GetLookDir() => m_eye ? m_eye.forward : transform.forward;
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    ItemDrop.ItemData m_rightItem;

    protected override void Awake() { base.Awake(); m_inventory = new Inventory(); }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem != null && m_inventory.ContainsItem(m_rightItem) ? m_rightItem : null;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Only one right-hand slot exists here, and any item is accepted and the call always
        // returns true. In the game, equipping depends on the item's type and slot.
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public bool StartAttack(bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        var attack = secondaryAttack ? weapon?.m_shared.m_secondaryAttack : weapon?.m_shared.m_attack;
        if (attack == null) return false;
        return attack.Clone().Start(this, null, null, null, null, weapon, null, 1f, 1f);
    }

    // Uses an item on the hovered object, as the game does for an item used from the inventory or hotbar.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        var hover = (this as Player)?.GetHoverObject();
        var target = hover ? hover.GetComponentInParent<Interactable>() : null;
        if (target == null || !target.UseItem(this, item))
            (this as Player)?.Message(MessageHud.MessageType.Center, "$msg_cantuseon " + item.m_shared.m_name);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new();
    public float m_maxInteractDistance = 5f, m_walkSpeed = 4f;
    public long m_playerID;
    Quaternion m_lookYaw = Quaternion.identity;
    float m_lookPitch;
    GameObject m_hovering;
    bool m_attached;
    Transform m_attachPoint;
    Vector3 m_detachOffset;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_playerID == 0) m_playerID = 1000 + GetInstanceID();
    }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); }
    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public bool IsTeleporting() => false;
    public GameObject GetHoverObject() => m_hovering;
    public Quaternion GetLookYaw() => m_lookYaw;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // Yaw from the direction's heading, pitch from its slope (positive looks down).
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        dir.Normalize();
        m_lookYaw = Quaternion.Euler(0f, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 0f);
        m_lookPitch = -Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
        UpdateEyeRotation();
    }
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw *= Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        UpdateEyeRotation();
    }
    public void SetMouseLookForward(bool affectPitch = true)
    {
        m_lookYaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        if (affectPitch) m_lookPitch = 0f;
    }
    void UpdateEyeRotation() { if (m_eye) m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f); }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        UpdateAttach();
    }
    public bool IsAttached() => m_attached;
    public void AttachStop()
    {
        if (!m_attached) return;
        var p = m_attachPoint ? m_attachPoint.TransformPoint(m_detachOffset) : transform.position;
        if (ZoneSystem.instance) p.y = Mathf.Max(p.y, ZoneSystem.instance.GetGroundHeight(p));
        transform.position = p;
        transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        m_attached = false;
        m_attachPoint = null;
    }
    void UpdateAttach()
    {
        if (!m_attached) return;
        if (!m_attachPoint) { AttachStop(); return; }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }

    // The frame's input, as the game's player controller and Player.Update handle it.
    void Update()
    {
        if (this != m_localPlayer) return;
        UpdateAttach();
        UpdateEyeRotation();
        float x = (ZInput.GetButton("Right") ? 1 : 0) - (ZInput.GetButton("Left") ? 1 : 0);
        float z = (ZInput.GetButton("Forward") ? 1 : 0) - (ZInput.GetButton("Backward") ? 1 : 0);
        SetControls(m_lookYaw * new Vector3(x, 0f, z), ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"), false, false,
            ZInput.GetButtonDown("Jump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false);
        if (ZInput.GetButtonDown("Use") && m_hovering)
            m_hovering.GetComponentInParent<Interactable>()?.Interact(this, false, ZInput.GetButton("AltPlace"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (!m_attached && movedir.sqrMagnitude > 0f)
        {
            var p = transform.position + Vector3.ClampMagnitude(movedir, 1f) * (m_walkSpeed * (run ? 2f : 1f) * Time.deltaTime);
            if (ZoneSystem.instance) p.y = ZoneSystem.instance.GetGroundHeight(p);
            transform.position = p;
        }
        if (attack) StartAttack(false);
        else if (secondaryAttack) StartAttack(true);
    }

    // Host-facing: the nearest piece within reach becomes the hover object and the player turns to it.
    public GameObject HoverNearest()
    {
        Piece best = null;
        foreach (var piece in Piece.s_allPieces)
            if (piece && Dist(piece) <= m_maxInteractDistance && (!best || Dist(piece) < Dist(best))) best = piece;
        m_hovering = best ? best.gameObject : null;
        if (best) SetLookDir(Vector3.ProjectOnPlane(best.transform.position - transform.position, Vector3.up));
        return m_hovering;
    }
    float Dist(Piece piece) => Vector3.Distance(piece.transform.position, transform.position);

    // Host-facing: places a piece of the Hammer's table on the ground, paying its cost; null (and a message) without it.
    public GameObject PlacePiece(string name, Vector3 position, Quaternion rotation)
    {
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        var prefab = hammer.m_pieces.Find(p => p && p.name == name);
        var piece = prefab ? prefab.GetComponent<Piece>() : null;
        if (!piece) { Message(MessageHud.MessageType.Center, "No piece " + name); return null; }
        foreach (var r in piece.m_resources)
            if (m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
            {
                Message(MessageHud.MessageType.Center, "$msg_missingrequirement: " + r.m_resItem.m_itemData.m_shared.m_name);
                return null;
            }
        foreach (var r in piece.m_resources) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        if (ZoneSystem.instance) position.y = ZoneSystem.instance.GetGroundHeight(position);
        var go = Object.Instantiate(prefab, position, rotation);
        go.GetComponent<Piece>().m_placeEffect.Create(position, rotation);
        return go;
    }

    // Host-facing: dismantles a piece with the hammer, refused where Piece.CanBeRemoved says no.
    public bool RemovePiece(Piece piece)
    {
        if (!piece.CanBeRemoved()) { Message(MessageHud.MessageType.Center, "$msg_cantremovenow"); return false; }
        piece.GetComponent<WearNTear>().Remove();
        return true;
    }
}

[Serializable]
public class HitData
{
    [Serializable]
    public struct DamageTypes { }
    public DamageTypes m_damage;
    public float m_pushForce, m_backstabBonus = 1f;
    public bool m_blockable, m_dodgeable, m_ranged;
    public Skills.SkillType m_skill;
    public short m_toolTier, m_variant;
    public int m_statusEffectHash;
    public Character m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
}

[Serializable]
public class Attack
{
    public enum AttackType { Projectile = 2 }
    public AttackType m_attackType;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public Attack Clone() => (Attack)MemberwiseClone();

    // A projectile attack spawns its projectile (the ammo's, where the weapon takes ammo) at the eye along the look.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        if (m_attackType != AttackType.Projectile) return true;
        GameObject prefab = m_attackProjectile;
        ItemDrop.ItemData ammo = null;
        string ammoType = weapon?.m_shared.m_ammoType;
        if (!string.IsNullOrEmpty(ammoType) && weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo)
        {
            ammo = character.GetInventory().GetAllItems().Find(i => i.m_shared.m_ammoType == ammoType && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo);
            if (ammo == null) { (character as Player)?.Message(MessageHud.MessageType.Center, "$msg_outof " + ammoType); return false; }
            if (ammo.m_shared.m_attack?.m_attackProjectile) prefab = ammo.m_shared.m_attack.m_attackProjectile;
            character.GetInventory().RemoveItem(ammo, 1);
        }
        if (!prefab) return false;
        Vector3 dir = character.GetLookDir(), start = character.GetEyePoint() + dir * 0.5f;
        var shot = Object.Instantiate(prefab, start, Quaternion.LookRotation(dir));
        shot.GetComponent<Projectile>().Setup(character, dir * m_projectileVel, -1f, new HitData { m_ranged = true }, weapon, ammo);
        return true;
    }
}

public class Projectile : MonoBehaviour
{
    // Host-facing: (projectile, from, velocity) at launch; (projectile, point, water, spawned object) at the hit.
    public static event Action<Projectile, Vector3, Vector3> Launched;
    public static event Action<Projectile, Vector3, bool, GameObject> Hit;
    public float m_gravity, m_drag, m_ttl = 4f;
    public bool m_doOwnerRaytest, m_canHitWater = true, m_bounceOnWater, m_groundHitOnly, m_staticHitOnly;
    public GameObject m_spawnOnHit;
    public Vector3 m_spawnOffset;
    public Action<Collider, Vector3, bool> m_onHit;
    Vector3 m_vel;
    bool m_didHit;
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // Only the velocity is kept here. Owner, hit data, item and ammo are ignored, whereas the
        // game's projectile keeps them for the damage it deals on hit.
        m_vel = velocity;
        Launched?.Invoke(this, transform.position, velocity);
    }
    public Vector3 GetVelocity() => m_vel;

    // Moves under gravity; where the step ends below the ground, or below the water surface above lower ground, it hits.
    void FixedUpdate()
    {
        if (m_didHit || m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel -= m_vel * Mathf.Clamp01(m_drag * dt);
        Vector3 to = from + m_vel * dt;
        if (m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel);
        var zones = ZoneSystem.instance;
        float ground = zones ? zones.GetGroundHeight(to) : float.MinValue, sea = zones ? zones.m_waterLevel : float.MinValue;
        if (m_canHitWater && sea > ground && to.y < sea) { OnHit(null, to, true, Vector3.up); return; }
        if (to.y <= ground)
        {
            Vector3 point = Vector3.Lerp(from, to, Mathf.Clamp01((from.y - ground) / Mathf.Max(1e-4f, from.y - to.y)));
            point.y = zones.GetGroundHeight(point);
            // The collider passed on is always null here, because only terrain height and water
            // level are tested. The game's projectile reports the collider it struck.
            OnHit(null, point, false, Vector3.up);
            return;
        }
        transform.position = to;
        if ((m_ttl -= dt) <= 0f) Remove();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        transform.position = hitPoint;
        GameObject spawned = m_spawnOnHit ? Object.Instantiate(m_spawnOnHit, hitPoint + transform.TransformDirection(m_spawnOffset), Quaternion.identity) : null;
        m_onHit?.Invoke(collider, hitPoint, water);
        Hit?.Invoke(this, hitPoint, water, spawned);
        Remove();
    }

    void Remove() { if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject); else Object.Destroy(gameObject); }
}

// An area of effect: acts after its activation delay and is gone after its life time.
public class Aoe : MonoBehaviour
{
    public float m_activationDelay, m_ttl = 0.5f, m_ttlMax;
    float m_age;
    /// <summary>
    /// No damage is dealt here, unlike the game's area of effect. The object is only destroyed once
    /// the largest of m_ttl, m_ttlMax and m_activationDelay has passed.
    /// </summary>
    void Update() { if ((m_age += Time.deltaTime) >= Mathf.Max(m_ttl, m_ttlMax, m_activationDelay)) Object.Destroy(gameObject); }
}

public class CamShaker : MonoBehaviour { public float m_strength = 1f; }

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public void Create(Vector3 basePos, Quaternion baseRot)
    {
        foreach (var e in m_effectPrefabs) if (e != null && e.m_enabled && e.m_prefab) Object.Instantiate(e.m_prefab, basePos, baseRot);
    }
}

// A sound: picks one of its clips, pitch and volume, and plays it through its AudioSource. Sounds that play on
// spawn start with the object's first frame.
public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true, m_useVibration;
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f, m_fadeInDuration;
    public int m_maxConcurrentSources, m_hash;
    AudioSource m_audioSource;
    float m_vol = 1f, m_volumeModifier = 1f;

    void Awake() => m_audioSource = GetComponent<AudioSource>();
    void Start() { if (m_playOnAwake) Play(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        if (!m_audioSource) return;
        if (m_audioClips.Length > 0) m_audioSource.clip = m_audioClips[Random.Range(0, m_audioClips.Length)];
        m_audioSource.pitch = Random.Range(m_minPitch, m_maxPitch);
        m_vol = Random.Range(m_minVol, m_maxVol);
        m_audioSource.volume = m_vol * m_volumeModifier;
        m_audioSource.Play();
    }
    public void Stop() { if (m_audioSource) m_audioSource.Stop(); }
    public void SetVolumeModifier(float v)
    {
        m_volumeModifier = v;
        if (m_audioSource) m_audioSource.volume = m_vol * v;
    }
}

// The game's input with its default bindings; reads UnityEngine.Input, which the host drives. No joystick here.
public static class ZInput
{
    static readonly Dictionary<string, KeyCode> s_buttons = new()
    {
        ["Use"] = KeyCode.E, ["Jump"] = KeyCode.Space, ["Attack"] = KeyCode.Mouse0, ["SecondaryAttack"] = KeyCode.Mouse1,
        ["Forward"] = KeyCode.W, ["Backward"] = KeyCode.S, ["Left"] = KeyCode.A, ["Right"] = KeyCode.D,
        ["Run"] = KeyCode.LeftShift, ["AltPlace"] = KeyCode.LeftShift, ["Crouch"] = KeyCode.LeftControl,
    };
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out var k) && Input.GetKey(k);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var k) && Input.GetKeyDown(k);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    internal static string KeyName(string button) => s_buttons.TryGetValue(button, out var k) ? k.ToString() : null;
    public static float GetJoyLeftStickX(bool smooth = true) => 0f;
    public static float GetJoyLeftStickY(bool smooth = true) => 0f;
}
