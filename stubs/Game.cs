// Stand-in for the game's own classes, with the members the plug-in patches or calls.
// Network calls go straight to the local object; areas have no geometry, all is in range; the
// empty Awake methods are there for the engine to send and the plug-in to patch.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    public float m_health = 100;
    public EffectList m_deathEffects = new EffectList();

    private void Awake() { s_characters.Add(this); }

    private void OnDestroy() { s_characters.Remove(this); }

    public virtual bool IsPlayer() { return false; }

    public void Damage(HitData hit) { RPC_Damage(0, hit); }

    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.m_damage;
        if (m_health <= 0) OnDeath();
    }

    private void OnDeath()
    {
        m_deathEffects.Create(default, default);
        Destroy(gameObject);
    }
}

public class Player : Character
{
    public override bool IsPlayer() { return true; }
}

public class HitData
{
    public float m_damage;
    public Character m_attacker;

    public Character GetAttacker() { return m_attacker; }
}

public class BaseAI : MonoBehaviour
{
    /// <summary>
    /// This stub calls two characters enemies exactly when one is a player and the other is not;
    /// the game's BaseAI.IsEnemy decides by their factions.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) { return a.IsPlayer() != b.IsPlayer(); }
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;

    public void SetTarget(Character target) { m_targetCreature = target; }

    public void UpdateTarget()
    {
        Character self = GetComponent<Character>();
        if (m_targetCreature == null) SetTarget(Character.s_characters.Find(c => IsEnemy(self, c)));
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
    }
}

public class EffectList
{
    public GameObject[] m_prefabs = { };

    public GameObject[] Create(Vector3 position, Quaternion rotation)
    {
        GameObject[] created = new GameObject[m_prefabs.Length];
        for (int i = 0; i < created.Length; i++) created[i] = Object.Instantiate(m_prefabs[i], position, rotation);
        return created;
    }
}

public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public bool m_hitOwner;
    public float m_damage;
    public EffectList m_hitEffects = new EffectList();
    public GameObject m_spawnOnHit;

    private void Awake() { }

    /// <summary>
    /// Setup keeps only the owner here and ignores the other arguments; the game's Projectile.Setup
    /// also stores the velocity, hit noise, hit data and items.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { m_owner = owner; }

    public void OnHit(Collider collider)
    {
        Character hit = collider.GetComponentInParent<Character>();
        if (hit != null && (hit != m_owner || m_hitOwner)) hit.Damage(new HitData { m_damage = m_damage, m_attacker = m_owner });
        m_hitEffects.Create(default, default);
        SpawnOnHit();
    }

    private void SpawnOnHit()
    {
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, default, default);
    }
}

public class Aoe : MonoBehaviour
{
    public Character m_owner;
    public bool m_hitOwner;
    public float m_damage;

    private void Awake() { }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { m_owner = owner; }

    public bool OnHit(Collider collider)
    {
        Character hit = collider.GetComponentInParent<Character>();
        if (hit == null || (hit == m_owner && !m_hitOwner)) return false;
        hit.Damage(new HitData { m_damage = m_damage, m_attacker = m_owner });
        return true;
    }

    public void CustomFixedUpdate()
    {
        foreach (Character c in Character.s_characters.ToArray()) OnHit(c.GetComponent<Collider>());
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool m_owner;

    // The peer that creates an object registers its ZDO and owns it.
    private void Awake() { m_zdo = new ZDO(); m_owner = true; }

    public bool IsValid() { return m_zdo != null; }

    public bool IsOwner() { return m_owner; }

    public ZDO GetZDO() { return m_zdo; }
}

public class ZDO
{
    private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

    public void Set(string name, bool value) { bools[name] = value; }

    public bool GetBool(string name, bool defaultValue) { return bools.TryGetValue(name, out bool value) ? value : defaultValue; }
}
