/*
 * Keeps a summoned troll and the effects tied to it from harming players. Harmony patches stop the
 * troll's AI from choosing or keeping a player as its target, and skip damage to a player whose
 * attacker is a summoned troll. Projectiles and area effects fired by the troll, or set up with
 * the StaffRedTroll item, get a FriendlyEffect component and a networked flag. While such an
 * effect runs, a per-thread flag is raised. Objects it spawns in that window are marked too, and
 * players it hits take no damage.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Lannoza.FriendlyTrollstav
{
    [BepInPlugin("lannoza.valheim.friendlytrollstav", "Friendly Trollstav", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private Harmony harmony;

        /// <summary>
        /// PatchAll applies every [HarmonyPatch] class in this assembly. OnDestroy removes only the
        /// patches owned by this Harmony id.
        /// </summary>
        private void Awake()
        {
            harmony = new Harmony("lannoza.valheim.friendlytrollstav");
            harmony.PatchAll();
            Logger.LogInfo("Friendly Trollstav loaded: summoned trolls and Trollstav effects cannot target or damage players.");
        }

        private void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchSelf();
        }
    }

    /// <summary>
    /// Marks an object as friendly. Rules.Protected looks for this component on the object or any
    /// of its parents.
    /// </summary>
    public sealed class FriendlyEffect : MonoBehaviour
    {
        private void Start()
        {
            ZNetView view = GetComponent<ZNetView>();
            // Only the owning client writes the ZDO flag. The flag travels with the object, so
            // peers without this component still see it as protected through Rules.Protected.
            if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set("lannoza_friendly_trollstav", true);
        }
    }

    internal static class Rules
    {
        /// <summary>
        /// Raised while a protected effect method runs, and restored by CaptureAttackContext's
        /// finalizer. ThreadStatic keeps a value set on one thread from leaking into another.
        /// </summary>
        [ThreadStatic] internal static bool InTrollEffect;

        internal static bool IsTroll(Character character)
        {
            if (character == null) return false;
            string name = character.gameObject.name;
            // Matches the bare prefab name, or that name followed by a bracket or a space, e.g.
            // Troll_Summoned(Clone). A plain Troll does not match.
            return name == "Troll_Summoned" || name.StartsWith("Troll_Summoned(", StringComparison.Ordinal) || name.StartsWith("Troll_Summoned ", StringComparison.Ordinal);
        }

        internal static bool IsStaff(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "StaffRedTroll";
        }

        /// <summary>
        /// Checks in order: a FriendlyEffect up the hierarchy, the object being a summoned troll
        /// itself, the networked flag, and finally a reflected m_owner field holding a summoned
        /// troll. A null component yields false.
        /// </summary>
        internal static bool Protected(Component component)
        {
            if (component == null) return false;
            if (component.GetComponentInParent<FriendlyEffect>() != null) return true;
            if (IsTroll(component as Character)) return true;
            ZNetView view = component.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.GetZDO().GetBool("lannoza_friendly_trollstav", false)) return true;
            // AccessTools.Field returns null when the runtime type has no m_owner field, so such
            // types fall through to false.
            FieldInfo field = AccessTools.Field(component.GetType(), "m_owner");
            return field != null && IsTroll(field.GetValue(component) as Character);
        }

        /// <summary>
        /// Does nothing if the component is already present, so marking from several patches adds
        /// only one.
        /// </summary>
        internal static void Mark(GameObject obj)
        {
            if (obj != null && obj.GetComponent<FriendlyEffect>() == null) obj.AddComponent<FriendlyEffect>();
        }

        /// <summary>
        /// Stands in for the Instantiate call that the transpiler rewrites. Its parameters and
        /// return type match that call, so the evaluation stack stays balanced. Objects created
        /// outside a protected effect come back unmarked.
        /// </summary>
        public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            GameObject created = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (InTrollEffect) Mark(created);
            return created;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    internal static class NoPlayerTarget
    {
        // Setting __result and returning false skips the original method, so a summoned troll
        // never treats a player as an enemy. Any other pair runs unchanged.
        private static bool Prefix(Character __0, Character __1, ref bool __result)
        {
            if (Rules.IsTroll(__0) && __1 != null && __1.IsPlayer()) { __result = false; return false; }
            return true;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class ClearExistingTarget
    {
        private static void Postfix(MonsterAI __instance)
        {
            if (!Rules.IsTroll(__instance.GetComponent<Character>())) return;
            Character target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature").GetValue(__instance) as Character;
            // This runs after the game picks a target, so a player chosen anyway is dropped by
            // calling SetTarget with null.
            if (target != null && target.IsPlayer()) AccessTools.Method(typeof(MonsterAI), "SetTarget").Invoke(__instance, new object[] { null });
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class NoPlayerDamage
    {
        private static bool Prefix(Character __instance, HitData __0)
        {
            // Non-players always take the damage. A player is spared when the hit lands during a
            // protected effect or its attacker is a summoned troll. A null hit outside an effect
            // goes through.
            return !__instance.IsPlayer() || (!Rules.InTrollEffect && (__0 == null || !Rules.IsTroll(__0.GetAttacker())));
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class NoPlayerRPCDamage
    {
        private static bool Prefix(Character __instance, HitData __1)
        {
            // Applies the same rule as NoPlayerDamage to the RPC path, where the hit is the second
            // argument.
            return !__instance.IsPlayer() || (!Rules.InTrollEffect && (__1 == null || !Rules.IsTroll(__1.GetAttacker())));
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class MarkProjectile
    {
        private static void Postfix(Projectile __instance, Character __0, ItemDrop.ItemData __4, ItemDrop.ItemData __5)
        {
            // Turning off m_hitOwner keeps the effect from hitting the character that set it up.
            // Marking the object lets later OnHit calls find it protected.
            if (Rules.InTrollEffect || Rules.IsTroll(__0) || Rules.IsStaff(__4) || Rules.IsStaff(__5)) { Rules.Mark(__instance.gameObject); __instance.m_hitOwner = false; }
        }
    }

    [HarmonyPatch(typeof(Aoe), "Setup")]
    internal static class MarkArea
    {
        private static void Postfix(Aoe __instance, Character __0, ItemDrop.ItemData __4, ItemDrop.ItemData __5)
        {
            if (Rules.InTrollEffect || Rules.IsTroll(__0) || Rules.IsStaff(__4) || Rules.IsStaff(__5)) { Rules.Mark(__instance.gameObject); __instance.m_hitOwner = false; }
        }
    }

    [HarmonyPatch(typeof(Aoe), "OnHit")]
    internal static class NoAreaPlayerHit
    {
        private static bool Prefix(Aoe __instance, Collider __0, ref bool __result)
        {
            // Null colliders, and unprotected areas outside an effect, run the original unchanged.
            if (__0 == null || (!Rules.InTrollEffect && !Rules.Protected(__instance))) return true;
            Character hit = __0.GetComponentInParent<Character>();
            // A collider anywhere under a player counts as a hit on that player and is ignored.
            if (hit != null && hit.IsPlayer()) { __result = false; return false; }
            return true;
        }
    }

    [HarmonyPatch]
    internal static class CaptureAttackContext
    {
        /// <summary>
        /// Priority.First runs ahead of default-priority prefixes, so the flag is already set when
        /// NoAreaPlayerHit's prefix on Aoe.OnHit reads it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(object __instance, out bool __state)
        {
            // The previous flag value is carried in __state, so a nested call does not clear an
            // outer effect's flag.
            __state = Rules.InTrollEffect;
            if (Rules.Protected(__instance as Component)) Rules.InTrollEffect = true;
        }

        /// <summary>
        /// A finalizer runs even if the patched method throws, so the flag cannot stay raised after
        /// an error.
        /// </summary>
        private static void Finalizer(bool __state) { Rules.InTrollEffect = __state; }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Projectile), "OnHit");
            yield return AccessTools.Method(typeof(Projectile), "SpawnOnHit");
            yield return AccessTools.Method(typeof(Aoe), "OnHit");
            yield return AccessTools.Method(typeof(Aoe), "CustomFixedUpdate");
            // EffectList is not a Component, so this entry never raises the flag itself. Its
            // Instantiate calls are still routed through Spawn, which marks effects created inside
            // an already protected call.
            yield return AccessTools.Method(typeof(EffectList), "Create");
            // When a summoned troll dies, the flag is raised, so objects spawned by its death are
            // marked.
            yield return AccessTools.Method(typeof(Character), "OnDeath");
        }

        /// <summary>
        /// Rewrites only calls to the generic Instantiate that returns a GameObject and takes a
        /// prefab, a Vector3 and a Quaternion. Every other instruction passes through as is.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                MethodInfo method = instruction.operand as MethodInfo;
                if (method != null && method.DeclaringType == typeof(UnityEngine.Object) && method.Name == "Instantiate" && method.IsGenericMethod && method.ReturnType == typeof(GameObject))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 3 && parameters[1].ParameterType == typeof(Vector3) && parameters[2].ParameterType == typeof(Quaternion))
                    {
                        // Call is set because Spawn is static, whatever opcode the replaced call
                        // used.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(Rules), "Spawn");
                    }
                }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch]
    internal static class MarkEarlyEffects
    {
        /// <summary>
        /// Awake runs inside Instantiate, so an Aoe or Projectile created during a protected effect
        /// is marked even when it comes from an Instantiate call the transpiler left alone.
        /// </summary>
        private static void Postfix(Component __instance)
        {
            if (Rules.InTrollEffect) Rules.Mark(__instance.gameObject);
        }
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Aoe), "Awake");
            yield return AccessTools.Method(typeof(Projectile), "Awake");
        }
    }
}
