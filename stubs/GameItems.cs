// Stand-in for the game's items, teleporters and enemies (global namespace): written from the
// shapes that src/'s transpilers count, not from the game. Batteries drain, the jetpack builds
// force, teleporters wait and move a player, and melee swings damage enemies through IHittable.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public sealed class Item : ScriptableObject
{
    public string itemName;
    public bool requiresBattery;
    /// <summary>Seconds a full battery lasts in use, or the charge one use takes.</summary>
    public float batteryUsage = 1f;
}

public sealed class Battery
{
    public float charge = 1f;
    public bool empty;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery = new Battery();
    public bool isBeingUsed;
    public PlayerControllerB playerHeldBy;

    /// <summary>While in use, the battery drains over itemProperties.batteryUsage seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (!isBeingUsed || !itemProperties.requiresBattery || insertedBattery.empty) return;
        insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / itemProperties.batteryUsage);
        if (insertedBattery.charge > 0f) return;
        insertedBattery.empty = true;
        isBeingUsed = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItemBatteries()
    {
        insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - itemProperties.batteryUsage);
        insertedBattery.empty = insertedBattery.charge <= 0f;
    }

    /// <summary>What a swing from the holder's position reaches: enemy colliders and players.</summary>
    protected List<IHittable> HittablesInReach(float reach)
    {
        List<IHittable> found = new List<IHittable>();
        // Any IHittable within range counts, in any direction, because no physics cast is made
        // from the player's camera as the game does, so targets behind the holder are hit too.
        foreach (MonoBehaviour candidate in FindObjectsOfType<MonoBehaviour>())
            if (candidate is IHittable hittable && !ReferenceEquals(candidate, playerHeldBy) &&
                Vector3.Distance(candidate.transform.position, playerHeldBy.transform.position) <= reach)
                found.Add(hittable);
        return found;
    }
}

public sealed class JetpackItem : GrabbableObject
{
    public float jetpackAcceleration = 60f;
    public float jetpackPower;
    public Vector3 forces;

    /// <summary>While activated, power builds by the acceleration up to 500 and the force is capped at 400.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (!isBeingUsed) { jetpackPower = 0f; forces = Vector3.zero; return; }
        jetpackPower = Mathf.Clamp(jetpackPower + Time.deltaTime * jetpackAcceleration, 0f, 500f);
        forces = Vector3.ClampMagnitude(forces + Vector3.up * (jetpackPower * Time.deltaTime), 400f);
    }
}

public sealed class ShipTeleporter : NetworkBehaviour
{
    public bool isInverseTeleporter;
    public float cooldownTime;
    public PlayerControllerB targetedPlayer;
    public Vector3 teleportTarget;
    public string teleportEffect;

    void Update() { cooldownTime = Mathf.Max(0f, cooldownTime - Time.deltaTime); }

    public void PressTeleportButtonOnLocalClient()
    {
        // Runs the beam on this machine alone, with none of the server or client RPCs that the
        // game's button press sends.
        if (cooldownTime > 0f || targetedPlayer == null) return;
        cooldownTime = isInverseTeleporter ? 210f : 10f;
        StartCoroutine(isInverseTeleporter ? beamOutPlayer() : beamUpPlayer());
    }

    IEnumerator beamUpPlayer()
    {
        PlayerControllerB player = targetedPlayer;
        teleportEffect = "Teleport A";
        yield return new WaitForSeconds(3f);
        player.transform.position = teleportTarget;
    }

    IEnumerator beamOutPlayer()
    {
        PlayerControllerB player = targetedPlayer;
        for (int pass = 0; pass < 5; pass++)
            yield return new WaitForSeconds(1f);
        player.transform.position = teleportTarget;
    }
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class EnemyAI : NetworkBehaviour
{
    public int enemyHP = 3;
    public bool isEnemyDead;

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        isEnemyDead = enemyHP <= 0;
    }
}

public sealed class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;
    public bool onlyCollideWhenGrounded, alwaysAllowHitting;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (onlyCollideWhenGrounded && !alwaysAllowHitting) return false;
        mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }
}

public sealed class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitShovel(bool cancel = false)
    {
        if (cancel || playerHeldBy == null) return;
        foreach (IHittable target in HittablesInReach(1.5f))
            target.Hit(shovelHitForce, Vector3.forward, playerHeldBy, true, 1);
    }
}

public sealed class KnifeItem : GrabbableObject
{
    public int knifeHitForce = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitKnife(bool cancel = false)
    {
        if (cancel || playerHeldBy == null) return;
        foreach (IHittable target in HittablesInReach(0.75f))
            target.Hit(knifeHitForce, Vector3.forward, playerHeldBy, true, 5);
    }
}
