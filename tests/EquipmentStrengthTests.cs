/*
 * Checks the Equipment and Strength upgrades on the one shared game world. Each test resets the
 * crew with Game.Fresh, measures through helpers that spawn objects and run frames, buys the
 * upgrade with Game.Buy and measures again. Spawned gear sits far from the players, and monsters
 * are placed beside the local player. The Strength tests replace StrengthUpgrades.Draw with fixed
 * rolls so the bonus is predictable, then restore a random draw.
 */
using CrewUpgrades;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

public class EquipmentStrengthTests
{
    /// <summary>
    /// Far from the players at the origin, so spawned gear stays out of reach of melee swings. As a
    /// teleport target, a player at x = 80 has been moved.
    /// </summary>
    static readonly Vector3 Far = new Vector3(80, 0, 0);

    static T Item<T>(float batteryUsage, bool inUse = true) where T : GrabbableObject
    {
        T item = Game.Spawn<T>(Far);
        item.itemProperties = ScriptableObject.CreateInstance<Item>();
        (item.itemProperties.requiresBattery, item.itemProperties.batteryUsage, item.isBeingUsed) = (true, batteryUsage, inUse);
        return item;
    }

    /// <summary>Charge after 1 s of a 10 s light, after one use of 0.1, jetpack power after 1 s, force at its cap.</summary>
    static (float, float, float, float) Gear()
    {
        GrabbableObject light = Item<GrabbableObject>(10f), button = Item<GrabbableObject>(0.1f, false);
        JetpackItem jetpack = Item<JetpackItem>(1000f);
        // One 1 s frame drains the 10 s light from 1 to 0.9 and sets the jetpack power that is
        // read next. The 40 further seconds let the jetpack's force reach its cap.
        Game.Frames(1, 1f);
        button.UseItemBatteries();
        (float charge, float power) = (light.insertedBattery.charge, jetpack.jetpackPower);
        Game.Frames(40, 1f);
        return (charge, button.insertedBattery.charge, power, jetpack.forces.magnitude);
    }

    /// <summary>Whether the normal teleporter moved its player after 2.6 s and the inverse one after 4.6 s, with their cooldowns.</summary>
    static (bool, bool, float, float) Teleports()
    {
        PlayerControllerB up = Game.Round.allPlayerScripts[2], down = Game.Round.allPlayerScripts[3];
        (up.transform.position, down.transform.position) = (Vector3.zero, Vector3.zero);
        ShipTeleporter normal = Game.Spawn<ShipTeleporter>(Far), inverse = Game.Spawn<ShipTeleporter>(Far);
        (normal.targetedPlayer, normal.teleportTarget) = (up, Far);
        (inverse.targetedPlayer, inverse.teleportTarget, inverse.isInverseTeleporter) = (down, Far, true);
        normal.PressTeleportButtonOnLocalClient();
        inverse.PressTeleportButtonOnLocalClient();
        // 260 frames of 0.01 s give 2.6 s, and the 200 frames below bring the total to 4.6 s.
        Game.Frames(260, 0.01f);
        bool beamedUp = up.transform.position.x == Far.x;
        Game.Frames(200, 0.01f);
        return (beamedUp, down.transform.position.x == Far.x, System.MathF.Round(normal.cooldownTime, 1), System.MathF.Round(inverse.cooldownTime, 1));
    }

    [Fact]
    public void EquipmentStretchesBatteriesJetpackAndTeleports()
    {
        Game.Fresh();
        // Without the upgrade, the light lasts 10 s, so one second leaves 0.9.
        Assert.Equal((0.9f, 0.9f, 60f, 400f), Gear(), PlayerUpgradeTests.Close);
        Assert.Equal((false, false, 5.4f, 205.4f), Teleports(), PlayerUpgradeTests.Close);
        Game.Buy(UpgradeKind.Equipment);
        // Equipment stretches batteries by 1.2: the light drains as if it lasted 12 s, and a 0.1
        // use costs 0.1 / 1.2. Jetpack power goes from 60 to 66 and the force cap from 400 to 420.
        Assert.Equal((1f - 1f / 12, 1f - 0.1f / 1.2f, 66f, 420f), Gear(), PlayerUpgradeTests.Close);
        // Both players are now moved, and the cooldowns are the same as before the purchase.
        Assert.Equal((true, true, 5.4f, 205.4f), Teleports(), PlayerUpgradeTests.Close);
    }

    /// <summary>A monster with HP 100 and one or more colliders beside the local player.</summary>
    static EnemyAI Monster(int colliders = 1)
    {
        EnemyAI enemy = Game.Spawn<EnemyAI>(new Vector3(0, 0, 1.5f));
        enemy.enemyHP = 100;
        for (int i = 0; i < colliders; i++) enemy.gameObject.AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
        return enemy;
    }

    static T Weapon<T>(int holder) where T : GrabbableObject
    {
        T weapon = Game.Spawn<T>(Far);
        weapon.playerHeldBy = Game.Round.allPlayerScripts[holder];
        return weapon;
    }

    /// <summary>Damage of a shovel, a knife and the glove on a monster, and of the shovel on the player beside.</summary>
    static (int, int, int, int) Swings()
    {
        PlayerControllerB beside = Game.Round.allPlayerScripts[1];
        beside.health = 100;
        int shovel = Damage(enemy => Weapon<Shovel>(0).HitShovel());
        int knife = Damage(enemy => Weapon<KnifeItem>(0).HitKnife());
        int glove = Damage(enemy => Weapon<GoldenGloveScript>(0).CollideWhileExtending(new RaycastHit { transform = enemy.transform }));
        return (shovel, knife, glove, 100 - beside.health);
    }

    static int Damage(System.Action<EnemyAI> swing)
    {
        EnemyAI enemy = Monster();
        swing(enemy);
        // Removing the monster keeps the next swing from also hitting this one.
        Object.Destroy(enemy.gameObject);
        return 100 - enemy.enemyHP;
    }

    [Fact]
    public void StrengthRaisesTheLocalPlayersMeleeHitsOnMonsters()
    {
        Game.Fresh();
        Game.Frames(1, 4.5f);
        StrengthUpgrades.Draw = () => 0.99;
        try
        {
            // The player beside loses 20 in every case, so Strength never adds damage to players.
            Assert.Equal((1, 1, 2, 20), Swings());
            Game.Buy(UpgradeKind.Strength);
            // With a draw of 0.99, level 1 adds the flat 1 from the config to each hit.
            Assert.Equal((2, 2, 3, 20), Swings());
            StrengthUpgrades.Draw = () => 0.05;
            // A draw of 0.05 doubles each boosted hit: 2 becomes 4 and 3 becomes 6.
            Assert.Equal((4, 4, 6, 20), Swings());
        }
        finally { StrengthUpgrades.Draw = () => new System.Random().NextDouble(); }
    }

    [Fact]
    public void StrengthHitsEachEnemyOnceAndOnlyForTheLocalPlayer()
    {
        Game.Fresh();
        Game.Buy(UpgradeKind.Strength);
        StrengthUpgrades.Draw = () => 0.99;
        EnemyAI twice = Monster(2);
        Weapon<Shovel>(0).HitShovel();
        // Two colliders on one monster still give one boosted hit, 1 + 1 = 2, not 4.
        Assert.Equal(98, twice.enemyHP);
        Object.Destroy(twice.gameObject);
        EnemyAI other = Monster();
        Shovel theirs = Weapon<Shovel>(1);
        theirs.playerHeldBy.transform.position = new Vector3(0, 0, 1);
        theirs.HitShovel();
        theirs.playerHeldBy.transform.position = new Vector3(1, 0, 1);
        // The other player's hit does the base 1 only, since the bonus is for the local player.
        Assert.Equal(99, other.enemyHP);
        // At level 1 with a base of 2, a draw of 0.5 gives 3 and a draw of 0.19 gives 6. Level 0
        // gives 0.
        Assert.Equal(3, StrengthUpgrades.ComputeForce(1, UpgradeRuntime.Settings, 2, () => 0.5));
        Assert.Equal(6, StrengthUpgrades.ComputeForce(1, UpgradeRuntime.Settings, 2, () => 0.19));
        Assert.Equal(0, StrengthUpgrades.ComputeForce(0, UpgradeRuntime.Settings, 2, () => 0.19));
    }
}
