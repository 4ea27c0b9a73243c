/*
 * Exercises the plug-in against the stubbed game: each test builds a player, a summoned troll and
 * a wild troll, loads the plug-in onto a manager object, and Dispose destroys that object again,
 * which removes the patches. The tests call the patched game methods directly and assert on
 * health, targets, IsEnemy and the FriendlyEffect component, which marks shots, areas and spawned
 * objects as friendly. Console output is captured in a StringWriter so the load message can be
 * checked.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Lannoza.FriendlyTrollstav;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Each test loads the plug-in as the start does. The patches are process-wide: the tests of one
// class run one after another.
public sealed class PluginTests : IDisposable
{
    private readonly StringWriter log = new StringWriter();
    private readonly GameObject manager = new GameObject("BepInEx_Manager");
    private readonly Player player;
    private readonly Character troll, other;

    public PluginTests()
    {
        // s_characters is static, so without clearing it, characters from earlier tests would stay
        // in UpdateTarget's search and in the friendly count below.
        Character.s_characters.Clear();
        // Output is redirected before the Plugin is added so that its load message lands in log.
        Console.SetOut(log);
        manager.AddComponent<Plugin>();
        player = Make<Player>("Player");
        troll = Make<Character>("Troll_Summoned(Clone)");
        other = Make<Character>("Troll");
    }

    public void Dispose() { Object.Destroy(manager); }

    /// <summary>
    /// The Collider lets OnHit and Aoe.CustomFixedUpdate find the character; unlike Program's
    /// helper, any Component type can be made, such as Projectile, Aoe or ZNetView.
    /// </summary>
    private static T Make<T>(string name) where T : Component, new()
    {
        GameObject obj = new GameObject(name);
        obj.AddComponent<Collider>();
        return obj.AddComponent<T>();
    }

    private static HitData Hit(Character attacker) { return new HitData { m_damage = 10, m_attacker = attacker }; }

    private static int Patched() { return new Harmony("lannoza.valheim.friendlytrollstav").GetPatchedMethods().Count(); }

    [Fact]
    public void LoadLogsAndPatchesEveryTarget()
    {
        Assert.Contains("[Info   :Friendly Trollstav] Friendly Trollstav loaded: ", log.ToString());
        // 14 is the number of methods patched under the plug-in's Harmony id once it is loaded.
        Assert.Equal(14, Patched());
    }

    [Fact]
    public void UnloadRestoresTheGame()
    {
        Object.Destroy(manager);
        Assert.Equal(0, Patched());
        // After unloading, IsEnemy follows the stub's rule again: a non-player against a player
        // gives true.
        Assert.True(BaseAI.IsEnemy(troll, player));
    }

    [Fact]
    public void SummonedTrollNeverTargetsPlayer()
    {
        Assert.False(BaseAI.IsEnemy(troll, player));
        MonsterAI ai = troll.gameObject.AddComponent<MonsterAI>(), wild = other.gameObject.AddComponent<MonsterAI>();
        ai.SetTarget(player);
        ai.UpdateTarget();
        Assert.Null(ai.m_targetCreature);
        wild.UpdateTarget();
        // s_characters holds player, troll and other in that order, so the wild troll's search
        // meets the player first.
        Assert.Same(player, wild.m_targetCreature);
    }

    [Fact]
    public void SummonedTrollHitsSparePlayerOnly()
    {
        player.Damage(Hit(troll));
        player.RPC_Damage(0, Hit(troll));
        Assert.Equal(100, player.m_health);
        player.Damage(Hit(other));
        other.Damage(Hit(troll));
        // Trace: two troll hits leave 100, the wild hit takes the player to 90, and the troll's
        // hit on the wild troll is not spared, 100 to 90.
        Assert.Equal(90, player.m_health);
        Assert.Equal(90, other.m_health);
    }

    [Theory]
    [InlineData("Troll_Summoned", true), InlineData("Troll_Summoned(Clone)", true), InlineData("Troll_Summoned (1)", true)]
    [InlineData("Troll_SummonedX", false), InlineData("Troll", false)]
    public void TrollNameRule(string name, bool troll)
    {
        Assert.Equal(troll, Rules.IsTroll(Make<Character>(name)));
    }

    [Fact]
    public void FriendlyProjectilesAndAreasSparePlayers()
    {
        ItemDrop.ItemData staff = new ItemDrop.ItemData { m_dropPrefab = new GameObject("StaffRedTroll") };
        Projectile shot = Make<Projectile>("shot"), plain = Make<Projectile>("plain");
        shot.m_hitOwner = true;
        shot.m_damage = plain.m_damage = 10;
        shot.Setup(troll, default, 0, null, null, null);
        plain.Setup(other, default, 0, null, new ItemDrop.ItemData { m_dropPrefab = new GameObject("Club") }, null);
        shot.OnHit(troll.GetComponent<Collider>());
        Assert.NotNull(shot.GetComponent<FriendlyEffect>());
        // With m_hitOwner set, the stub would damage the troll that owns the shot, yet its health
        // stays 100 because the troll's shot is friendly.
        Assert.Equal(100, troll.m_health);
        Assert.Null(plain.GetComponent<FriendlyEffect>());
        plain.OnHit(player.GetComponent<Collider>());
        Assert.Equal(90, player.m_health);

        Aoe area = Make<Aoe>("area"), ammo = Make<Aoe>("ammo");
        area.m_damage = 10;
        area.Setup(other, default, 0, null, staff, null);
        // The staff counts whether it is passed as the item or as the ammo.
        ammo.Setup(other, default, 0, null, null, staff);
        Assert.NotNull(ammo.GetComponent<FriendlyEffect>());
        Assert.False(area.OnHit(player.GetComponent<Collider>()));
        area.CustomFixedUpdate();
        Assert.Equal(90, player.m_health);
        // The player is spared and keeps the 90 left by the plain shot; the troll loses 10, and
        // the owner other is skipped because m_hitOwner is false.
        Assert.Equal(90, troll.m_health);
    }

    [Fact]
    public void WhatFriendlyEffectsCreateIsFriendlyWhileTheCallLasts()
    {
        GameObject spark = Make<Character>("spark").gameObject;
        Projectile shot = Make<Projectile>("shot");
        shot.m_hitEffects.m_prefabs = troll.m_deathEffects.m_prefabs = new[] { spark };
        shot.m_spawnOnHit = spark;
        shot.Setup(troll, default, 0, null, null, null);
        shot.OnHit(player.GetComponent<Collider>());
        troll.Damage(new HitData { m_damage = 100 });
        // spark is a Character so each copy counts itself: the hit effect, the spawn on hit and
        // the troll's death effect, since 100 damage brings it to 0.
        Assert.Equal(3, Character.s_characters.Count(c => c.GetComponent<FriendlyEffect>() != null));

        // Setting the flag by hand shows that an Aoe whose Awake runs while it is set gets marked.
        Rules.InTrollEffect = true;
        Aoe early = new GameObject("early").AddComponent<Aoe>();
        Rules.InTrollEffect = false;
        Assert.NotNull(early.GetComponent<FriendlyEffect>());

        shot.m_hitEffects.m_prefabs = new GameObject[] { null };
        // Instantiating a null prefab throws inside Create; shot.m_damage is 0, so the shot's hits
        // change no health.
        Assert.Throws<NullReferenceException>(() => shot.OnHit(player.GetComponent<Collider>()));
        player.Damage(Hit(other));
        // The wild hit still lands after the throw, 100 to 90, so nothing left over from the
        // failed call spares the player.
        Assert.Equal(90, player.m_health);
    }

    [Fact]
    public void OtherPeersCopyIsFriendlyThroughTheSharedFlag()
    {
        Projectile shot = Make<ZNetView>("shot").gameObject.AddComponent<Projectile>();
        shot.Setup(troll, default, 0, null, null, null);
        ZNetView copy = Make<ZNetView>("shot(Clone)"), nonOwner = Make<ZNetView>("other");
        copy.m_zdo = shot.GetComponent<ZNetView>().GetZDO();
        copy.m_owner = nonOwner.m_owner = false;
        nonOwner.gameObject.AddComponent<FriendlyEffect>();
        // nonOwner is not the ZDO's owner, so the FriendlyEffect added to it writes no flag.
        Assert.False(nonOwner.GetZDO().GetBool("lannoza_friendly_trollstav", false));
        Projectile peerShot = copy.gameObject.AddComponent<Projectile>();
        peerShot.m_damage = 10;
        peerShot.OnHit(player.GetComponent<Collider>());
        // copy shares the first shot's ZDO, so the flag written through the owner's view makes
        // peerShot friendly and its 10 damage is dropped.
        Assert.Equal(100, player.m_health);
    }
}
