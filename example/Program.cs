// The start: does the loader's part (the plug-in on a manager object), then the game's part.
using System;
using System.Linq;
using HarmonyLib;
using Lannoza.FriendlyTrollstav;
using UnityEngine;
using Object = UnityEngine.Object;

static class Program
{
    /// <summary>
    /// Every object gets a Collider because projectiles and areas reach a character only through
    /// one: OnHit looks the Character up from the collider it is given.
    /// </summary>
    static T Make<T>(string name) where T : Character, new()
    {
        GameObject obj = new GameObject(name);
        obj.AddComponent<Collider>();
        return obj.AddComponent<T>();
    }

    /// <summary>
    /// A new Harmony with the plug-in's id reports only the methods patched under that id, so this
    /// counts what the loaded plug-in patched and gives 0 after unloading.
    /// </summary>
    static int Patched() { return new Harmony("lannoza.valheim.friendlytrollstav").GetPatchedMethods().Count(); }

    static void Main()
    {
        GameObject manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Plugin>();
        Console.WriteLine($"Patched methods: {Patched()}");

        Player player = Make<Player>("Player");
        Character troll = Make<Character>("Troll_Summoned(Clone)"), wild = Make<Character>("Troll");
        MonsterAI ai = troll.gameObject.AddComponent<MonsterAI>(), wildAi = wild.gameObject.AddComponent<MonsterAI>();
        ai.SetTarget(player);
        // The tests expect the summoned troll to drop its preset target, hence the "none"
        // fallback; the wild troll has no target, so UpdateTarget takes the first enemy in
        // s_characters, the player.
        ai.UpdateTarget();
        wildAi.UpdateTarget();
        Console.WriteLine($"Targets: summoned troll {ai.m_targetCreature?.gameObject.name ?? "none"}, Troll {wildAi.m_targetCreature?.gameObject.name}");

        player.Damage(new HitData { m_damage = 10, m_attacker = troll });
        player.RPC_Damage(0, new HitData { m_damage = 10, m_attacker = troll });
        // Both the Damage path and a direct RPC_Damage call leave the player at 100, which spared
        // keeps; the wild troll's hit then takes it to 90.
        float spared = player.m_health;
        player.Damage(new HitData { m_damage = 10, m_attacker = wild });
        Console.WriteLine($"Player's health after two summoned troll hits: {spared}, after Troll's hit: {player.m_health}");

        GameObject prefab = new GameObject("staff_projectile");
        prefab.AddComponent<ZNetView>();
        Projectile template = prefab.AddComponent<Projectile>();
        template.m_damage = 10;
        template.m_hitOwner = true;
        template.m_spawnOnHit = Make<Character>("Troll_Summoned").gameObject;
        Projectile shot = Object.Instantiate(prefab, default, default).GetComponent<Projectile>();
        // The drop prefab named StaffRedTroll is what marks the shot as friendly; the tests show a
        // Club item leaves a shot unmarked.
        shot.Setup(player, default, 0, null, new ItemDrop.ItemData { m_dropPrefab = new GameObject("StaffRedTroll") }, null);
        shot.OnHit(player.GetComponent<Collider>());
        // Instantiating the spawn-on-hit character runs its Awake, which appends it to
        // s_characters, so Last is that new copy.
        Character spawned = Character.s_characters.Last();
        Console.WriteLine($"Staff projectile friendly: {shot.GetComponent<FriendlyEffect>() != null}; player's health after its hit: {player.m_health}; it spawned {spawned.gameObject.name}, friendly: {spawned.GetComponent<FriendlyEffect>() != null}");

        Aoe area = new GameObject("troll_area").AddComponent<Aoe>();
        area.m_damage = 10;
        area.Setup(troll, default, 0, null, null, null);
        area.CustomFixedUpdate();
        Console.WriteLine($"After a summoned troll's area: player {player.m_health}, Troll {wild.m_health}");

        Object.Destroy(manager);
        // With the manager destroyed the patches are gone, so this hit by the summoned troll
        // lands.
        player.Damage(new HitData { m_damage = 10, m_attacker = troll });
        Console.WriteLine($"Unloaded. Patched methods: {Patched()}; summoned troll is the player's enemy: {BaseAI.IsEnemy(troll, player)}; player's health after its hit: {player.m_health}");
    }
}
