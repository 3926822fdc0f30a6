// Stand-in for the game's player controller and interactables (GameNetcodeStuff.PlayerControllerB,
// InteractTrigger and the listener targets): written from the shapes that src/'s transpilers count,
// not from the game. Each patched method computes the value its number feeds, with the game's
// level-0 numbers (sprint time 11, reach 3, ...).
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public ulong actualClientId;
        public bool isPlayerControlled, isPlayerDead, isInHangarShipRoom;
        public int health = 100;
        public bool sprintInput, isSprinting, isWalking, isCrouching, isClimbingLadder;
        public Vector3 moveInput;
        public float movementSpeed = 4.6f;
        public float carryWeight = 1f;
        public float sprintMultiplier = 1f;
        public float sprintMeter = 1f;
        public float sprintTime = 11f;
        public float climbSpeed = 4f;
        public float slopeIntensity, slopeModifier;
        public float grabDistance = 3f;
        public Vector3 velocity;
        public float climbVelocity;
        public InteractTrigger hoveringOverTrigger;
        public GrabbableObject currentlyHeldObjectServer;
        public float holdProgress;

        /// <summary>Sprint state, then the move velocity: walk speed slowed by weight, crouch and slope, times the sprint multiplier.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (isSprinting && sprintMeter < 0.1f) isSprinting = false;
            else if (sprintInput && !isSprinting && sprintMeter > 0.1f) isSprinting = true;
            if (!sprintInput || this.carryWeight > 2.5f) isSprinting = false;
            // Switches at once to 2.25 or 1, where the game eases sprintMultiplier toward these
            // values over several frames.
            sprintMultiplier = isSprinting ? 2.25f : 1f;
            float speed = movementSpeed / this.carryWeight;
            if (isCrouching) speed /= 1.5f;
            float flat = speed;
            speed = Mathf.Max(flat * 0.8f, flat + slopeIntensity * slopeModifier);
            velocity = moveInput * speed * sprintMultiplier;
            climbVelocity = isClimbingLadder ? climbSpeed / this.carryWeight : 0f;
        }

        /// <summary>The sprint meter drains while sprinting or climbing and recovers standing or walking.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void LateUpdate()
        {
            float meter = sprintMeter;
            if (isSprinting) meter -= Time.deltaTime / sprintTime * carryWeight;
            else if (isClimbingLadder) meter -= Time.deltaTime / sprintTime * 0.5f;
            else if (isWalking) meter += Time.deltaTime / (sprintTime + 9f);
            else meter += Time.deltaTime / (sprintTime + 4f);
            sprintMeter = Mathf.Clamp01(meter);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed()
        {
            if (isPlayerDead) return;
            sprintMeter = Mathf.Clamp01(sprintMeter - 0.08f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepLocal()
        {
            if (isSprinting) RoundManager.PlayAudibleNoise(transform.position, 22f, 0.6f, 0, false, 7);
            else RoundManager.PlayAudibleNoise(transform.position, 17f, 0.4f, 0, false, 7);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepServer()
        {
            if (isSprinting) RoundManager.PlayAudibleNoise(transform.position, 22f, 0.6f, 0, true, 8);
            else RoundManager.PlayAudibleNoise(transform.position, 17f, 0.4f, 0, true, 8);
        }

        /// <summary>Picks up the nearest loose item within reach.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            GrabbableObject item = Nearest<GrabbableObject>(grabDistance);
            if (item == null || item.playerHeldBy != null) return;
            item.playerHeldBy = this;
            currentlyHeldObjectServer = item;
        }

        /// <summary>Hovers the nearest interact trigger within reach.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            hoveringOverTrigger = Nearest<InteractTrigger>(grabDistance);
        }

        T Nearest<T>(float reach) where T : Component
        {
            T nearest = null;
            // Chooses by straight distance in any direction from the player, where the game's grab
            // and hover checks raycast along the camera.
            foreach (T candidate in FindObjectsOfType<T>())
            {
                float distance = Vector3.Distance(candidate.transform.position, transform.position);
                if (distance <= reach && (nearest == null || distance < Vector3.Distance(nearest.transform.position, transform.position)))
                    nearest = candidate;
            }
            return nearest;
        }

        /// <summary>One frame of holding the interact key on the hovered trigger; a full hold interacts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClickHoldInteraction()
        {
            InteractTrigger trigger = hoveringOverTrigger;
            if (trigger == null) return;
            holdProgress += Time.deltaTime / trigger.timeToHold;
            if (holdProgress < 1f) return;
            holdProgress = 0f;
            trigger.Interact(this);
        }

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX = false, int hitID = -1)
        {
            health -= force * 20;
            isPlayerDead = health <= 0;
            return true;
        }
    }
}

public sealed class InteractTrigger : MonoBehaviour
{
    public float timeToHold = 1f;
    public bool inUse;
    public UnityEvent<GameNetcodeStuff.PlayerControllerB> onInteract = new UnityEvent<GameNetcodeStuff.PlayerControllerB>();
    public UnityEvent<GameNetcodeStuff.PlayerControllerB> onInteractEarly = new UnityEvent<GameNetcodeStuff.PlayerControllerB>();

    /// <summary>
    /// Invokes onInteract at once with no checks; the game's Interact takes the player's Transform
    /// and first checks that the trigger is interactable.
    /// </summary>
    public void Interact(GameNetcodeStuff.PlayerControllerB player) { onInteract.Invoke(player); }
}

/// <summary>The listener targets that the interaction categories name; each counts its uses.</summary>
public abstract class Interactable : NetworkBehaviour
{
    public int uses;
}

public sealed class EntranceTeleport : Interactable { public void TeleportPlayer() { uses++; } }

public sealed class DoorLock : Interactable
{
    public bool isLocked, isDoorOpened;
    public void OpenOrCloseDoor(GameNetcodeStuff.PlayerControllerB player) { if (!isLocked) { isDoorOpened = !isDoorOpened; uses++; } }
}

public sealed class SteamValveHazard : Interactable { public void FixValve() { uses++; } }

public sealed class UnlockableSuit : Interactable { public void SwitchSuitToThis(GameNetcodeStuff.PlayerControllerB player) { uses++; } }

public sealed class PlaceableObjectsSurface : Interactable { public void PlaceObject(GameNetcodeStuff.PlayerControllerB player) { uses++; } }

public sealed class BeltBagItem : Interactable { public void TryCheckBagContents() { uses++; } }

public sealed class VehicleController : Interactable
{
    public void TakeControlOfVehicle() { uses++; }
    public void SetPassengerInCar(GameNetcodeStuff.PlayerControllerB player) { uses++; }
    public void RemoveKeyFromIgnition() { uses++; }
    public void ToggleHoodOpenLocalClient() { uses++; }
}
