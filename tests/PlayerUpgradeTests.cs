/*
 * Measures player movement, stamina, noise and interaction values before and after one upgrade
 * level. Each helper drives a PlayerControllerB through frames with fixed inputs and a chosen
 * delta time, then returns a tuple of readings. The facts compare those tuples with expected
 * values, matching floats through the Close comparer within 1e-4. Hold checks which trigger
 * listeners get a shortened hold time.
 */
using CrewUpgrades;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

public class PlayerUpgradeTests
{
    /// <summary>
    /// Puts the shared player into forward motion with no crouch, ladder or slope, a full meter and
    /// the given carry weight and sprint input. Each measurement then starts from the same state.
    /// isSprinting starts false and is left for the frame to switch on.
    /// </summary>
    static PlayerControllerB Moving(float carryWeight = 1f, bool sprint = false)
    {
        PlayerControllerB player = Game.Player;
        player.moveInput = new Vector3(0, 0, 1);
        (player.carryWeight, player.sprintInput, player.isSprinting, player.sprintMeter) = (carryWeight, sprint, false, 1f);
        (player.isCrouching, player.isClimbingLadder, player.slopeIntensity, player.slopeModifier) = (false, false, 0f, 0f);
        return player;
    }

    /// <summary>Drain in a second of sprint, sprint speed, jump cost, a second of standing recovery, sprint stopped at 20%.</summary>
    static (float, float, float, float, bool) Stamina()
    {
        PlayerControllerB player = Moving(sprint: true);
        // A single one-second frame, so drain and speed read directly as per-second values.
        Game.Frames(1, 1f);
        float drain = 1f - player.sprintMeter, speed = player.velocity.z, meter = player.sprintMeter;
        player.Jump_performed();
        float jump = meter - player.sprintMeter;
        (player.sprintInput, player.sprintMeter) = (false, 0f);
        Game.Frames(1, 1f);
        float recovery = player.sprintMeter;
        (player.sprintInput, player.isSprinting, player.sprintMeter) = (true, true, 0.2f);
        Game.Frames(1, 0.001f);
        return (drain, speed, jump, recovery, !player.isSprinting);
    }

    [Fact]
    public void StaminaLengthensSprintAndSpeedsRecovery()
    {
        Game.Fresh();
        (float drain, float speed, float jump, float recovery, bool stopped) = Stamina();
        // Base values: drain of 1/11 per second (11 sprint seconds), sprint speed 4.6 × 2.25, a
        // jump cost of 0.08, recovery of 1/15 per second, and sprint continuing at 20%.
        Assert.Equal((1f / 11, 4.6f * 2.25f, 0.08f, 1f / 15, false), (drain, speed, jump, recovery, stopped), Close);
        Game.Buy(UpgradeKind.Stamina);
        (drain, speed, jump, recovery, stopped) = Stamina();
        // One Stamina level gives 13.2 sprint seconds (11 × 1.2), sprint speed × 1.02, a 0.07 jump
        // cost, full recovery in 13.5 s, and sprint cut off at 20%.
        Assert.Equal((1f / 13.2f, 4.6f * 2.25f * 1.02f, 0.07f, 1f / 13.5f, true), (drain, speed, jump, recovery, stopped), Close);
    }

    /// <summary>Crouch speed, uphill speed, ladder speed, footstep range.</summary>
    static (float, float, float, float, float) Action()
    {
        PlayerControllerB player = Moving();
        player.isCrouching = true;
        Game.Frames(1, 0.01f);
        float crouch = player.velocity.z;
        (player.isCrouching, player.slopeIntensity, player.slopeModifier, player.isClimbingLadder) = (false, 1f, -2f, true);
        Game.Frames(1, 0.01f);
        // The noise range is read from RoundManager.lastNoiseRange after each footstep call, first
        // local and then sprinting on the server.
        player.PlayFootstepLocal();
        float local = RoundManager.lastNoiseRange;
        player.isSprinting = true;
        player.PlayFootstepServer();
        return (crouch, player.velocity.z, player.climbVelocity, local, RoundManager.lastNoiseRange);
    }

    [Fact]
    public void ActionTrainingQuietensStepsAndSpeedsCrouchLadderAndUphill()
    {
        Game.Fresh();
        // Base values: crouch 4.6/1.5, uphill 4.6 × 0.8, ladder 4, and footstep ranges 17 local
        // and 22 sprinting.
        Assert.Equal((4.6f / 1.5f, 4.6f * 0.8f, 4f, 17f, 22f), Action(), Close);
        Game.Buy(UpgradeKind.ActionTraining);
        // One level multiplies crouch and ladder speed by 1.1. It scales the uphill loss of 0.2 ×
        // 4.6 by 0.8, so 3.68 becomes 3.864. It cuts both footstep ranges by 10%.
        Assert.Equal((4.6f / 1.5f * 1.1f, 4.6f - 4.6f * 0.2f * 0.8f, 4.4f, 17f * 0.9f, 22f * 0.9f), Action(), Close);
    }

    static (float, float) Carrying()
    {
        PlayerControllerB player = Moving(1.5f, true);
        Game.Frames(1, 1f);
        return (player.velocity.z, 1f - player.sprintMeter);
    }

    [Fact]
    public void CarryWeightCountsOnlyPartOfTheLoad()
    {
        Game.Fresh();
        // A load of 1.5 divides speed by 1.5 and multiplies drain by it. One CarryWeight level
        // counts the 0.5 over 1 at 85%: 1 + 0.5 × 0.85 = 1.425.
        Assert.Equal((4.6f / 1.5f * 2.25f, 1.5f / 11), Carrying(), Close);
        Game.Buy(UpgradeKind.CarryWeight);
        Assert.Equal((4.6f / 1.425f * 2.25f, 1.425f / 11), Carrying(), Close);
    }

    /// <summary>Whether an item 3.05 away is grabbed and a trigger 3.05 away hovered, and a 0.95 s hold opens a door.</summary>
    static (bool, bool, bool) Interact()
    {
        // Uses player slot 2, moved to x=20 with empty hands, so spawned objects sit at known
        // distances from it.
        PlayerControllerB player = Game.Round.allPlayerScripts[2];
        (player.transform.position, player.currentlyHeldObjectServer) = (new Vector3(20, 0, 0), null);
        // Both the item and the trigger are 3.05 away, just past the reach of 3 that Reach reports
        // when the upgrade is off.
        Game.Spawn<GrabbableObject>(player.transform.position + new Vector3(0, 0, 3.05f));
        InteractTrigger trigger = Game.Spawn<InteractTrigger>(player.transform.position + new Vector3(0, 3.05f, 0));
        player.BeginGrabObject();
        player.SetHoverTipAndCurrentInteractTrigger();
        bool hovered = player.hoveringOverTrigger != null;
        DoorLock door = Game.Spawn<DoorLock>(new Vector3(50, 0, 0));
        trigger.onInteract.AddPersistentListener(door, "OpenOrCloseDoor");
        (player.hoveringOverTrigger, player.holdProgress) = (trigger, 0f);
        Game.Frames(1, 0.95f);
        player.ClickHoldInteraction();
        return (player.currentlyHeldObjectServer != null, hovered, door.isDoorOpened);
    }

    [Fact]
    public void InteractionAddsReachAndShortensAllowedHolds()
    {
        Game.Fresh();
        Assert.Equal((false, false, false), Interact());
        Game.Buy(UpgradeKind.Interaction);
        Assert.Equal((true, true, true), Interact());
    }

    /// <summary>
    /// Spawns a fresh trigger whose early-interact listeners are the given target and method pairs.
    /// It returns the hold time InteractionUpgrades computes from a base of 2 s.
    /// </summary>
    static float Hold(params (Object target, string method)[] listeners)
    {
        InteractTrigger trigger = Game.Spawn<InteractTrigger>(new Vector3(50, 0, 0));
        foreach ((Object target, string method) in listeners) trigger.onInteractEarly.AddPersistentListener(target, method);
        return InteractionUpgrades.HoldDuration(2f, trigger);
    }

    [Fact]
    public void HoldRulesAllowlistLockedDoorsAndDisabledUpgrade()
    {
        Game.Fresh();
        Game.Buy(UpgradeKind.Interaction);
        VehicleController car = Game.Spawn<VehicleController>(new Vector3(50, 0, 0));
        DoorLock locked = Game.Spawn<DoorLock>(new Vector3(50, 0, 0));
        SteamValveHazard valve = Game.Spawn<SteamValveHazard>(new Vector3(50, 0, 0));
        locked.isLocked = true;
        // With Interaction bought, only some listeners cut the hold from 2 to 1.8. Driving the
        // cruiser and fixing a valve do. Toggling the hood, a locked door, or a door method on a
        // valve keep 2. One allowed listener is enough even beside a locked door.
        Assert.Equal(1.8f, Hold((car, "TakeControlOfVehicle")), 4);
        Assert.Equal(2f, Hold((car, "ToggleHoodOpenLocalClient")));
        Assert.Equal(2f, Hold((locked, "OpenOrCloseDoor")));
        Assert.Equal(1.8f, Hold((locked, "OpenOrCloseDoor"), (valve, "FixValve")), 4);
        Assert.Equal(2f, Hold((valve, "OpenOrCloseDoor")));

        // Installs a copy of the settings with Interaction disabled and the state unchanged. The
        // finally restores the original settings so the upgrade is enabled again afterwards.
        UpgradeSettings own = UpgradeRuntime.Settings, disabled = own.ValidatedCopy();
        disabled.UpgradeEnabled[(int)UpgradeKind.Interaction] = false;
        UpgradeRuntime.AcceptState(disabled, UpgradeRuntime.State);
        // With the upgrade disabled, reach stays 3 and the vehicle hold stays 2.
        try { Assert.Equal((3f, 2f), (InteractionUpgrades.Reach(3f), Hold((car, "TakeControlOfVehicle")))); }
        finally { UpgradeRuntime.AcceptState(own, UpgradeRuntime.State); }
    }

    /// <summary>
    /// Tuple comparer for Assert.Equal that lets floats differ by up to 1e-4 and compares other
    /// elements with Equals. The hash is constant, so only Equals decides.
    /// </summary>
    internal static readonly System.Collections.Generic.IEqualityComparer<System.Runtime.CompilerServices.ITuple> Close = new Within();

    sealed class Within : System.Collections.Generic.IEqualityComparer<System.Runtime.CompilerServices.ITuple>
    {
        public bool Equals(System.Runtime.CompilerServices.ITuple a, System.Runtime.CompilerServices.ITuple b)
        {
            for (int i = 0; i < a.Length; i++)
                if (a[i] is float x ? System.Math.Abs(x - (float)b[i]) > 1e-4f : !a[i].Equals(b[i])) return false;
            return true;
        }
        public int GetHashCode(System.Runtime.CompilerServices.ITuple value) => 0;
    }
}
