/*
 * Adds camera-relative keyboard movement by patching three game methods. Awake creates four key
 * actions and installs a postfix on ReadPressedInputs plus prefixes on ParseClickToMove and
 * LocalClientCollectInput. Those static patches reach the instance through the static active
 * field. Each frame, Read refreshes dependency and ownership state, registers the actions with the
 * rebind API once, and blanks keyboard camera bindings that clash with movement keys. Move then
 * turns held keys into a nav-mesh destination a short step ahead. While input is blocked, Collect
 * writes the agent's velocity into the player's input instead. Shutdown restores blanked camera
 * bindings.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Cleverous.Prodigy;
using Cleverous.Prodigy.Input;
using HarmonyLib;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace SelriRen.FateControls;

[BepInPlugin(Guid, "FATE WASD", "0.1.1")]
public sealed class MovementPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves both as the Harmony id and as the provider id given to the rebind API.
    /// </summary>
    public const string Guid = "selriren.fate.wasd";
    /// <summary>
    /// Null while disabled or after Shutdown, and every patch returns early in that case.
    /// </summary>
    private static MovementPlugin active;
    private Harmony harmony;
    private InputAction up;
    private InputAction down;
    private InputAction left;
    private InputAction right;
    private object provider;
    /// <summary>
    /// True only after Move has set a destination, so releasing the keys resets just that path and
    /// leaves click-to-move paths alone.
    /// </summary>
    private bool moving;
    private bool legacyWarned;
    private ControlsCommon.LegacyGate legacy;
    /// <summary>
    /// Starts true so the first Read builds the camera key reservation.
    /// </summary>
    private bool cameraBindingsDirty = true;
    private readonly HashSet<string> usedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// For each camera action, maps a binding index to its override path before blanking; null
    /// means the binding had no override.
    /// </summary>
    private readonly Dictionary<InputAction, Dictionary<int, string>> suppressed = new Dictionary<InputAction, Dictionary<int, string>>();
    private InputAction[] movementActions;
    private InputAction rotateAction;
    private InputAction zoomAction;
    private static readonly AccessTools.FieldRef<InputBroker, NavMeshAgent> Agent = AccessTools.FieldRefAccess<InputBroker, NavMeshAgent>("m_navMeshAgent");
    private static readonly AccessTools.FieldRef<InputBroker, bool> Locked = AccessTools.FieldRefAccess<InputBroker, bool>("movementLocked");
    private static readonly AccessTools.FieldRef<InputBroker, bool> Attack = AccessTools.FieldRefAccess<InputBroker, bool>("attackWhenInRange");
    private static readonly AccessTools.FieldRef<InputBroker, bool> Interact = AccessTools.FieldRefAccess<InputBroker, bool>("interactWhenInRange");
    private static readonly AccessTools.FieldRef<ProdigyPlayer, Cleverous.Prodigy.PlayerInput> PlayerInputRef = AccessTools.FieldRefAccess<ProdigyPlayer, Cleverous.Prodigy.PlayerInput>("m_currentInput");
    /// <summary>
    /// LocalInputBehavior is set through its reflected setter.
    /// </summary>
    private static readonly MethodInfo Behavior = AccessTools.PropertySetter(typeof(InputBroker), nameof(InputBroker.LocalInputBehavior));

    private void Awake()
    {
        // When disabled, nothing is created or patched and active stays null.
        if (!Config.Bind("Controls", "Enabled", true, "Enable camera-relative keyboard movement.").Value) return;
        active = this;
        up = ControlsCommon.Button("move.up", "<Keyboard>/w");
        down = ControlsCommon.Button("move.down", "<Keyboard>/s");
        left = ControlsCommon.Button("move.left", "<Keyboard>/a");
        right = ControlsCommon.Button("move.right", "<Keyboard>/d");
        movementActions = new[] { up, down, left, right };
        // Watches ParseClickToMove for a prefix named BeforeClickToMove.
        legacy = new ControlsCommon.LegacyGate(typeof(InputBroker), "ParseClickToMove", "BeforeClickToMove");
        InputSystem.onActionChange += ActionChanged;
        harmony = new Harmony(Guid);
        try
        {
            ControlsCommon.Hook(harmony, typeof(MovementPlugin), typeof(InputBroker).FullName, nameof(InputBroker.ReadPressedInputs), null, nameof(Read));
            ControlsCommon.Hook(harmony, typeof(MovementPlugin), typeof(InputBroker).FullName, nameof(InputBroker.ParseClickToMove), nameof(Move));
            ControlsCommon.Hook(harmony, typeof(MovementPlugin), typeof(ProdigyPlayer).FullName, nameof(ProdigyPlayer.LocalClientCollectInput), nameof(Collect));
            Logger.LogInfo("FATE WASD 0.1.1 ready; standalone controls.");
        }
        catch (Exception e) { harmony.UnpatchSelf(); Shutdown(); Logger.LogError(e); }
    }
    private static void Read(InputBroker __instance)
    {
        MovementPlugin plugin = active;
        if (plugin is null) return;
        // Prepare and the ownership refresh run here, and Move and Collect rely on the state they
        // leave.
        ControlsCommon.Prepare();
        plugin.legacy.Refresh();
        if (!plugin.Owns()) return;
        // Registration is retried each frame until the API appears, because Prepare rescans after
        // assemblies load.
        if (plugin.provider is null && ControlsCommon.Api is not null)
            plugin.provider = ControlsCommon.Register(Guid, "WASD Movement", ("up", plugin.up, "Move up", "Movement"), ("down", plugin.down, "Move down", "Movement"), ("left", plugin.left, "Move left", "Movement"), ("right", plugin.right, "Move right", "Movement"));
        plugin.ReserveCameraKeys(__instance);
        // A key press while mouse input is required switches to User behaviour. It then masks
        // bindings to the first control scheme whose name contains "keyboard", and raises the
        // change event.
        if (__instance.LocalInputBehavior == InputBroker.InputBehavior.UserMouseRequired && Keyboard.current?.anyKey.wasPressedThisFrame == true)
        {
            Behavior.Invoke(__instance, new object[] { InputBroker.InputBehavior.User });
            foreach (InputControlScheme scheme in __instance.Inputs.controlSchemes)
                if (scheme.name.IndexOf("keyboard", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    __instance.Inputs.bindingMask = InputBinding.MaskByGroup(scheme.bindingGroup);
                    break;
                }
            __instance.OnInputBehaviorChanged?.Invoke(__instance.LocalInputBehavior);
        }
    }
    // The original co-op plugin installed the same patch and restarted the
    // game to change ownership. Prefix order is not contractual if it wins.
    private bool Owns()
    {
        if (legacy.Owns) return true;
        // Warns only once.
        if (!legacyWarned) { legacyWarned = true; Logger.LogWarning("Original co-op controls are installed. Standalone WASD suspended; set its Controls.KeyboardMovement=false and restart to use standalone controls."); }
        return false;
    }
    /// <summary>
    /// A binding change on any action marks the reservation stale, and the next Read recomputes it.
    /// </summary>
    private void ActionChanged(object changed, InputActionChange change) { if (change == InputActionChange.BoundControlsChanged) cameraBindingsDirty = true; }
    private void ReserveCameraKeys(InputBroker broker)
    {
        var camera = broker.Inputs.CharacterInputs;
        // If the game replaced its camera action objects, the reservation must be redone against
        // the new ones.
        if (!ReferenceEquals(camera.CameraRotate, rotateAction) || !ReferenceEquals(camera.CameraZoom, zoomAction))
        {
            rotateAction = camera.CameraRotate; zoomAction = camera.CameraZoom; cameraBindingsDirty = true;
        }
        if (!cameraBindingsDirty) return;
        usedKeys.Clear();
        // effectivePath is used so rebound movement keys are reserved too.
        foreach (InputAction action in movementActions)
        foreach (InputBinding binding in action.bindings)
            if (!string.IsNullOrEmpty(binding.effectivePath)) usedKeys.Add(binding.effectivePath);
        UpdateCameraAction(camera.CameraRotate);
        UpdateCameraAction(camera.CameraZoom);
        cameraBindingsDirty = false;
    }
    private void UpdateCameraAction(InputAction action)
    {
        if (!suppressed.TryGetValue(action, out var originals)) suppressed[action] = originals = new Dictionary<int, string>();
        for (int i = 0; i < action.bindings.Count; i++)
        {
            InputBinding binding = action.bindings[i];
            // For an index already blanked, the comparison uses the path before blanking: the
            // saved override or, if there was none, the default path. For example, rotate on
            // <Keyboard>/a with no override is saved as null, and later passes still see
            // <Keyboard>/a and keep it blanked.
            string current = originals.TryGetValue(i, out string original) ? (original ?? binding.path) : binding.effectivePath;
            // Only keyboard paths that clash are blanked; null paths are compared as empty.
            if (usedKeys.Contains(current ?? "") && (current ?? "").StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase))
            {
                if (!originals.ContainsKey(i))
                {
                    // Saves the current override and then blanks the binding with an empty
                    // override.
                    originals[i] = binding.overridePath;
                    action.ApplyBindingOverride(i, "");
                }
            }
            else if (originals.ContainsKey(i))
            {
                // Respect a normal in-game rebind made while WASD was away.
                if (binding.overridePath == "")
                {
                    // A null saved value means there was no override, so the override is removed
                    // instead of reapplied.
                    if (original is null) action.RemoveBindingOverride(i);
                    else action.ApplyBindingOverride(i, original);
                }
                // The index is forgotten whether or not it was restored.
                originals.Remove(i);
            }
        }
    }

    private static void Move(InputBroker __instance)
    {
        MovementPlugin plugin = active;
        if (plugin is null || !plugin.Owns()) return;
        Player player = Player.PlayerChar;
        NavMeshAgent agent = Agent(__instance);
        // Without a usable nav-mesh agent, the method returns without touching the moving flag.
        if (player == null || agent == null || !agent.enabled || !agent.isOnNavMesh) return;
        // Each axis runs from -1 to 1, and opposite keys cancel; W with S gives y = 0.
        Vector2 wanted = new Vector2((plugin.right.IsPressed() ? 1 : 0) - (plugin.left.IsPressed() ? 1 : 0), (plugin.up.IsPressed() ? 1 : 0) - (plugin.down.IsPressed() ? 1 : 0));
        // The 0.01 threshold excludes the zero vector; W with D gives (1,1), whose squared length
        // is 2.
        bool allowed = wanted.sqrMagnitude > .01f && !ControlsCommon.Blocked && __instance.LocalInputBehavior == InputBroker.InputBehavior.User && __instance.ActiveInputMode == InputBroker.InputMode.Player && !Locked(__instance) && !player.PerformingAttack() && !player.PerformingCast() && !player.Fishing();
        // The path is reset only if this code started it, and the flag clears either way; the
        // original click-to-move still runs afterwards.
        if (!allowed) { if (plugin.moving) agent.ResetPath(); plugin.moving = false; return; }
        Camera camera = ProdigyCamera.GameCamera;
        if (camera == null) return;
        Transform cameraTransform = camera.transform;
        // Map WASD to the current camera rather than an arbitrary world axis:
        // forward/back is the camera's horizontal look direction, left/right is
        // its screen-right direction.
        Vector3 toward = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(cameraTransform.forward, Vector3.up).normalized * wanted.y + Vector3.ProjectOnPlane(cameraTransform.right, Vector3.up).normalized * wanted.x, 1);
        // Diagonals are clamped to length 1, so (1,1) gives about 0.707 on each axis and the probe
        // point stays 1.5 units away. If no nav-mesh point lies within 1.5 units, the previous
        // destination is kept.
        if (!NavMesh.SamplePosition(player.transform.position + toward * 1.5f, out NavMeshHit sample, 1.5f, NavMesh.AllAreas)) return;
        // Clears the broker's attack and interact flags before the keyboard destination is set.
        Attack(__instance) = false; Interact(__instance) = false;
        __instance.SetMoveDestination(sample.position); plugin.moving = true;
    }

    // Runs before the player's input is collected for multiplayer.
    private static bool Collect(ProdigyPlayer __instance)
    {
        MovementPlugin plugin = active;
        // Returning true lets the game's method run, unless this plugin is moving while
        // InputBlocker reports blocked input.
        if (plugin is null || !plugin.Owns() || !plugin.moving || !InputBlocker.Blocked) return true;
        InputBroker broker = SingletonBehaviour<InputBroker>.Instance;
        if (broker == null) return true;
        NavMeshAgent agent = Agent(broker);
        if (agent == null) return true;
        Vector3 velocity = agent.desiredVelocity;
        // The agent's desired velocity fills all three vector arguments, and every flag is false.
        PlayerInputRef(__instance).Set(velocity, velocity, velocity, false, false, false, false, false, false);
        // Returning false skips the game's method, so the input written here is kept.
        return false;
    }
    private void Shutdown()
    {
        InputSystem.onActionChange -= ActionChanged;
        (provider as IDisposable)?.Dispose(); provider = null;
        foreach (InputAction action in new[] { up, down, left, right }) action?.Dispose();
        // A binding is restored only if it still holds the blank set here, so a rebind made
        // meanwhile is kept.
        foreach (KeyValuePair<InputAction, Dictionary<int, string>> action in suppressed)
            foreach (KeyValuePair<int, string> binding in action.Value)
                if (action.Key.bindings[binding.Key].overridePath == "")
                {
                    if (binding.Value is null) action.Key.RemoveBindingOverride(binding.Key);
                    else action.Key.ApplyBindingOverride(binding.Key, binding.Value);
                }
        // Clearing active makes any remaining patch calls return early.
        suppressed.Clear(); active = null;
    }
    /// <summary>
    /// Unpatching first stops the hooks from reaching actions that Shutdown disposes.
    /// </summary>
    private void OnApplicationQuit() { harmony?.UnpatchSelf(); Shutdown(); }
}
