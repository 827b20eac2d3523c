/*
 * Replaces the Wisplight's floating ball with a private clone that carries WisplightRange, and
 * keeps that clone's force-field range at the upgraded value. Apply builds the clone once and
 * points the Wisplight status effect and other ball-using SE_Demister effects at it. Register
 * makes ZNetScene resolve the clone's name hash to it, so networked balls spawn from it. The local
 * owner recalculates the range every half second from the equipped level and shares it through the
 * ZDO. Each enabled instance reapplies the target range in LateUpdate and before the mist updates.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WisplightUpgrades;

internal static class WisplightBall
{
    internal const string PrefabName = "demister_ball_wisplight";
    /// <summary>
    /// Inactive parent that is kept across scene loads: the template clone stays inactive in the
    /// hierarchy, and later Apply calls reuse it.
    /// </summary>
    private static GameObject container;
    private static GameObject ball;

    private static readonly FieldInfo NamedPrefabs =
        AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

    internal static void Apply()
    {
        try
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return;
            }

            GameObject prefab = db.GetItemPrefab(WisplightUpgrade.PrefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            SE_Demister effect = drop != null
                ? drop.m_itemData.m_shared.m_equipStatusEffect as SE_Demister
                : null;
            if (effect == null)
            {
                return;
            }

            // The clone is made once and reused by every later Apply from either Awake patch.
            if (ball == null)
            {
                GameObject vanilla = effect.m_ballPrefab;
                if (vanilla == null)
                {
                    return;
                }

                if (container == null)
                {
                    container = new GameObject("WisplightUpgrades_Prefabs");
                    container.SetActive(false);
                    Object.DontDestroyOnLoad(container);
                }

                ball = Object.Instantiate(vanilla, container.transform);
                // The name must equal PrefabName, whose stable hash Register maps to this clone.
                ball.name = PrefabName;
                if (ball.GetComponent<WisplightRange>() == null)
                {
                    ball.AddComponent<WisplightRange>();
                }
            }

            effect.m_ballPrefab = ball;
            // Variants that already use the clone are skipped by name.
            foreach (StatusEffect variant in db.m_StatusEffects)
            {
                if (variant is SE_Demister wisplight
                    && wisplight.m_ballPrefab != null
                    && wisplight.m_ballPrefab.name != PrefabName)
                {
                    wisplight.m_ballPrefab = ball;
                }
            }

            Register();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Adds the clone to the scene prefab list (no duplicate on repeat calls) and to the hash
    /// lookup, overwriting any entry with the same hash.
    /// </summary>
    internal static void Register()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null || ball == null)
        {
            return;
        }

        int hash = PrefabName.GetStableHashCode();
        if (!scene.m_prefabs.Contains(ball))
        {
            scene.m_prefabs.Add(ball);
        }

        // If m_namedPrefabs is not a Dictionary<int, GameObject>, the hash lookup is left
        // unchanged.
        if (NamedPrefabs.GetValue(scene) is Dictionary<int, GameObject> byHash)
        {
            byHash[hash] = ball;
        }
    }
}

internal class WisplightRange : MonoBehaviour
{
    /// <summary>
    /// Minimum seconds the force field stays enabled after each range change.
    /// </summary>
    private const float WakeSeconds = 20f;
    /// <summary>
    /// Seconds between the owner's range recalculations.
    /// </summary>
    private const float RecalcInterval = 0.5f;
    /// <summary>
    /// ZDO key under which the owner shares the range; 0 means it has not been set.
    /// </summary>
    internal static readonly int RangeKey =
        "WisplightUpgrades_Range".GetStableHashCode();

    private ZNetView nview;
    private Demister demister;
    private ParticleSystemForceField forceField;
    private float defaultRange;
    private float localRange;
    private float nextRecalc;
    /// <summary>
    /// -1 means no range applied yet, so the first positive target logs and wakes the field.
    /// </summary>
    private float lastApplied = -1f;
    private bool overrideReported;

    /// <summary>
    /// Enabled instances that EnforceAll walks; OnEnable and OnDisable keep the list current.
    /// </summary>
    private static readonly List<WisplightRange> active = new();

    private void Awake()
    {
        nview = GetComponentInChildren<ZNetView>(true);
        demister = GetComponentInChildren<Demister>(true);
        if (demister != null)
        {
            forceField = demister.GetComponent<ParticleSystemForceField>();
        }

        if (forceField == null)
        {
            forceField = GetComponentInChildren<ParticleSystemForceField>(true);
        }

        if (forceField != null)
        {
            // The prefab's own end range, the base passed to RangeFor.
            defaultRange = forceField.endRange;
        }
    }

    private void OnEnable()
    {
        if (!active.Contains(this))
        {
            active.Add(this);
        }
    }

    private void OnDisable()
    {
        active.Remove(this);
    }

    internal static void EnforceAll()
    {
        // Walks backwards so RemoveAt skips nothing; Unity's null comparison drops destroyed
        // instances.
        for (int i = active.Count - 1; i >= 0; i--)
        {
            WisplightRange entry = active[i];
            if (entry == null)
            {
                active.RemoveAt(i);
            }
            else
            {
                entry.Enforce();
            }
        }
    }

    /// <summary>
    /// Only the local player's ball calls this, throttled by nextRecalc. For example, a base of 6 m
    /// with RangePerLevel 25 at level 2 gives 6 * 1.5 = 9 m.
    /// </summary>
    internal void Recalculate(Player owner)
    {
        if (forceField == null || owner == null || Time.time < nextRecalc)
        {
            return;
        }

        nextRecalc = Time.time + RecalcInterval;
        localRange = WisplightUpgrade.RangeFor(owner, defaultRange);
        // Only the ZDO owner writes, and only on change; other clients read the value in
        // TargetRange.
        if (nview != null && nview.IsValid() && nview.IsOwner())
        {
            ZDO zdo = nview.GetZDO();
            if (!Mathf.Approximately(zdo.GetFloat(RangeKey, 0f), localRange))
            {
                zdo.Set(RangeKey, localRange);
            }
        }

        Enforce();
    }

    /// <summary>
    /// A positive synced value wins over the local one, so non-owners match the owner.
    /// </summary>
    private float TargetRange()
    {
        if (nview != null && nview.IsValid())
        {
            float synced = nview.GetZDO().GetFloat(RangeKey, 0f);
            if (synced > 0f)
            {
                return synced;
            }
        }

        return localRange;
    }

    private void LateUpdate()
    {
        Enforce();
    }

    internal void Enforce()
    {
        if (forceField == null)
        {
            return;
        }

        float target = TargetRange();
        if (target <= 0f)
        {
            return;
        }

        // If the field differs from a target already applied, something else changed it. This is
        // logged once per instance and then overwritten.
        if (!Mathf.Approximately(forceField.endRange, target))
        {
            if (lastApplied > 0f && Mathf.Approximately(lastApplied, target) && !overrideReported)
            {
                overrideReported = true;
                Debug.LogWarning(
                    "[WisplightUpgrades] Another mod changed the Wisplight clearing range to "
                    + forceField.endRange.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                    + "; restoring the upgraded range of "
                    + target.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ".");
            }

            forceField.endRange = target;
        }

        // The logging and wake-up below run only when the target itself changes.
        if (Mathf.Approximately(lastApplied, target))
        {
            return;
        }

        lastApplied = target;
        Debug.Log("[WisplightUpgrades] Wisplight clearing range set to "
            + target.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            + " (default "
            + defaultRange.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + ")");
        // Re-enables the force field and reschedules the demister's pending DisableForcefield for
        // at least WakeSeconds.
        if (demister != null && demister.m_disableForcefieldDelay > 0f)
        {
            forceField.enabled = true;
            demister.CancelInvoke("DisableForcefield");
            demister.Invoke(
                "DisableForcefield",
                Mathf.Max(demister.m_disableForcefieldDelay, WakeSeconds));
        }
    }
}

[HarmonyPatch(typeof(ParticleMist), "Update")]
internal static class MistRangePatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Prefix()
    {
        try
        {
            WisplightRange.EnforceAll();
        }
        catch
        {
        }
    }
}

[HarmonyPatch(typeof(SE_Demister), "UpdateStatusEffect")]
internal static class WisplightBallRangePatch
{
    private static readonly FieldInfo BallField =
        AccessTools.Field(typeof(SE_Demister), "m_ballInstance");
    private static readonly FieldInfo CharacterField =
        AccessTools.Field(typeof(StatusEffect), "m_character");

    /// <summary>
    /// Only the effect on the local player triggers a recalculation; other players' balls take
    /// their range from the ZDO. If a reflected field is missing, nothing is done.
    /// </summary>
    private static void Postfix(SE_Demister __instance)
    {
        try
        {
            Player player = Player.m_localPlayer;
            if (player == null || BallField == null || CharacterField == null)
            {
                return;
            }

            if (CharacterField.GetValue(__instance) != player)
            {
                return;
            }

            if (BallField.GetValue(__instance) is GameObject ball
                && ball.GetComponent<WisplightRange>() is WisplightRange range)
            {
                range.Recalculate(player);
            }
        }
        catch
        {
        }
    }
}
