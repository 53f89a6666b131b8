/*
 * Drives the movement plug-in in the example's scene: start-up and its config switch, undoing
 * patches when a target is missing, keys moving along the camera, the states that block them, the
 * switch to the keyboard, input sent while blocked, and camera keys freed while they clash. Game
 * resets shared state around each test, and classes run one at a time in name order, as patches
 * and the stubs' statics outlive a test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Cleverous.Prodigy;
using Cleverous.Prodigy.Input;
using HarmonyLib;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;

// The plug-in and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("SelriRen.FateControls.Tests.ByName", "Tests")]

namespace SelriRen.FateControls.Tests;

/// <summary>Runs test classes in the order of their names.</summary>
public sealed class ByName : ITestCollectionOrderer
{
    /// <summary>
    /// Ordinal order puts CameraKeyTests first, StartTests last, and LateRebindingToolTests before
    /// the two classes that load the optional assembly.
    /// </summary>
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) => testCollections.OrderBy(collection => collection.DisplayName, StringComparer.Ordinal);
}

/// <summary>Each test starts the plug-in in the example's scene, with the loader's config files it writes, and quits.</summary>
public abstract class Game : IDisposable
{
    private static readonly string ConfigFolder = Path.Combine("BepInEx", "config");
    protected readonly StringWriter Log = new StringWriter();
    protected Game()
    {
        // The stub log source writes through Console, so plug-in log lines land in Log.
        Console.SetOut(Log);
        Keyboard.current.Hold("");
        Directory.CreateDirectory(ConfigFolder);
        // A plug-in reads its config when it is added, so with no file it takes its defaults; a
        // test calls Config before building the Scene.
        foreach (string file in Directory.GetFiles(ConfigFolder)) File.Delete(file);
    }
    protected static void Config(string guid, string text) => File.WriteAllText(Path.Combine(ConfigFolder, guid + ".cfg"), text);
    protected static string Destination(Scene scene) => scene.Agent.hasPath ? scene.Agent.destination.ToString() : "none";
    protected static InputAction Action(Scene scene, string name) => (InputAction)AccessTools.Field(typeof(MovementPlugin), name).GetValue(scene.Plugin);
    protected static ref bool BrokerFlag(Scene scene, string name) => ref AccessTools.FieldRefAccess<InputBroker, bool>(scene.Broker, name);
    /// <summary>
    /// Only patches owned by the plug-in's GUID count, not the co-op plug-in's or a test's own.
    /// </summary>
    protected static int PatchCount() => Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(MovementPlugin.Guid));
    public void Dispose() => Application.Quit();
}

public sealed class StartTests : Game
{
    [Fact]
    public void StartsWithFourActionsAndThreePatches()
    {
        Scene scene = new Scene();
        InputAction[] actions = { Action(scene, "up"), Action(scene, "down"), Action(scene, "left"), Action(scene, "right") };
        Assert.Equal(new[] { "<Keyboard>/w", "<Keyboard>/s", "<Keyboard>/a", "<Keyboard>/d" }, actions.Select(action => action.bindings[0].path));
        Assert.All(actions, action => Assert.True(action.enabled));
        Assert.Equal(3, PatchCount());
        Assert.Contains("ready", Log.ToString());
    }

    [Fact]
    public void SwitchedOffInConfigDoesNothing()
    {
        Config(MovementPlugin.Guid, "[Controls]\nEnabled = false\n");
        Scene scene = new Scene();
        scene.Frame("w");
        Assert.Equal(0, PatchCount());
        Assert.Equal(InputBroker.InputBehavior.UserMouseRequired, scene.Broker.LocalInputBehavior);
        Assert.Equal("none", Destination(scene));
    }

    [Fact]
    public void MissingTargetUndoesEveryPatch()
    {
        Harmony game = new Harmony("tests.game-update");
        // A prefix that returns false skips the original and leaves its result null, and Harmony
        // passes the name argument by parameter name, so only this one lookup fails; finally
        // removes the patch before the asserts.
        game.Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.Method), new[] { typeof(Type), typeof(string), typeof(Type[]), typeof(Type[]) }), new HarmonyMethod(typeof(StartTests), nameof(WithoutCollectInput)));
        try { new Scene(); }
        finally { game.UnpatchSelf(); }
        Assert.Equal(0, PatchCount());
        Assert.Contains("MissingMethodException", Log.ToString());
    }
    // As if a game update had renamed the last patch target: AccessTools.Method finds nothing.
    private static bool WithoutCollectInput(string name) => name != nameof(ProdigyPlayer.LocalClientCollectInput);
}

public sealed class MovementTests : Game
{
    [Fact]
    public void KeysMoveAlongTheCamera()
    {
        Scene scene = new Scene();
        BrokerFlag(scene, "attackWhenInRange") = true;
        BrokerFlag(scene, "interactWhenInRange") = true;
        // The camera's forward (1, -1, 1), flattened, is (0.71, 0, 0.71), and the points lie 1.5
        // from the hero at the origin: w gives (1.06, 0, 1.06) and s its opposite. wd adds the
        // right vector (0.71, 0, -0.71), giving (1.50, 0, 0). w with s gives none.
        Assert.Equal(new[] { "(1.06, 0.00, 1.06)", "(1.50, 0.00, -0.00)", "(-1.06, 0.00, -1.06)", "none" }, new[] { "w", "wd", "s", "ws" }.Select(keys => { scene.Frame(keys); return Destination(scene); }));
        Assert.False(BrokerFlag(scene, "attackWhenInRange"));
        Assert.False(BrokerFlag(scene, "interactWhenInRange"));
    }

    [Fact]
    public void NoWalkablePointNoMove()
    {
        Scene scene = new Scene();
        // The box becomes the single point (10, 0, 10), about 12.6 from the w target; the next
        // Scene resets it.
        NavMesh.AreaMin = NavMesh.AreaMax = new Vector3(10, 0, 10);
        scene.Frame("w");
        Assert.Equal("none", Destination(scene));
    }

    [Fact]
    public void ReleasingKeysResetsOnlyTheirOwnPath()
    {
        Scene scene = new Scene();
        // A destination set without the keys survives a frame with no keys; only the keys' own
        // path goes when they are released.
        scene.Broker.SetMoveDestination(new Vector3(5, 0, 5));
        scene.Frame("-");
        Assert.Equal("(5.00, 0.00, 5.00)", Destination(scene));
        scene.Frame("w");
        scene.Frame("-");
        Assert.Equal("none", Destination(scene));
    }

    [Fact]
    public void BlockingStatesStopMovement()
    {
        Scene scene = new Scene();
        MethodInfo behavior = AccessTools.PropertySetter(typeof(InputBroker), nameof(InputBroker.LocalInputBehavior));
        foreach (Action<bool> block in new Action<bool>[]
        {
            on => InputBlocker.AnyBlockingUiMenuIsOpen = on,
            on => InventoryUI.IsDraggingItem = on,
            on => BrokerFlag(scene, "movementLocked") = on,
            on => scene.Player.attacking = on,
            on => scene.Player.casting = on,
            on => scene.Player.fishing = on,
            on => scene.Broker.ActiveInputMode = on ? InputBroker.InputMode.Menu : InputBroker.InputMode.Player,
            // A key held on does not switch back to the keyboard once the game wants the mouse.
            on => behavior.Invoke(scene.Broker, new object[] { on ? InputBroker.InputBehavior.UserMouseRequired : InputBroker.InputBehavior.User }),
        })
        {
            // For each entry, hold w to get a path, turn the state on for one frame with w still
            // held, then off; the path must be gone.
            scene.Frame("w");
            Assert.NotEqual("none", Destination(scene));
            block(true);
            scene.Frame("w");
            block(false);
            Assert.Equal("none", Destination(scene));
        }
    }

    [Fact]
    public void KeyPressSwitchesFromMouseToKeyboard()
    {
        Scene scene = new Scene();
        scene.Broker.Inputs.controlSchemes = scene.Broker.Inputs.controlSchemes.Append(new InputControlScheme("Keyboard only", "Keyboard")).ToArray();
        string seen = "";
        scene.Broker.OnInputBehaviorChanged = behavior => seen += $"{behavior} {scene.Broker.Inputs.bindingMask?.groups};";
        scene.Frame("-");
        Assert.Equal("", seen);
        // q only rotates the camera, yet as a new press it is expected to switch to User, with the
        // mask already set when the callback runs, despite the extra keyboard scheme.
        scene.Frame("q");
        Assert.Equal("User KeyboardMouse;", seen);
    }

    [Fact]
    public void BlockedInputSendsTheAgentsVelocity()
    {
        Scene scene = new Scene();
        PlayerInput input = AccessTools.FieldRefAccess<ProdigyPlayer, PlayerInput>(scene.Network, "m_currentInput");
        InputBlocker.Blocked = true;
        scene.Frame("w");
        InputBlocker.Blocked = false;
        // 2.47 is the agent's desired velocity: the direction from the origin to (1.06, 0, 1.06),
        // normalized, times the stub's speed of 3.5. Unblocked, the game's own collection sends
        // zero.
        Assert.Equal("(2.47, 0.00, 2.47)", input.Move.ToString());
        scene.Frame("w");
        Assert.Equal("(0.00, 0.00, 0.00)", input.Move.ToString());
    }
}

public sealed class CameraKeyTests : Game
{
    [Fact]
    public void CameraKeysFreedWhileTheyClash()
    {
        Scene scene = new Scene();
        scene.Frame("-");
        // Rotate's a and d and Zoom's w and s share keys with movement and show blank; q and the
        // scroll stay.
        Assert.Equal("<Keyboard>/q (blank) (blank) (blank) (blank) <Mouse>/scroll", scene.CameraPaths);
        // An in-game rebind made while the binding is blank is kept.
        scene.Zoom.ApplyBindingOverride(1, "<Keyboard>/x");
        // With up on i and down on k, w and s are free. The next frame gives Zoom w back at 0 and
        // keeps x at 1, while a and d stay blank for left and right.
        Action(scene, "up").ApplyBindingOverride(0, "<Keyboard>/i");
        Action(scene, "down").ApplyBindingOverride(0, "<Keyboard>/k");
        scene.Frame("-");
        Assert.Equal("<Keyboard>/q (blank) (blank) <Keyboard>/w <Keyboard>/x <Mouse>/scroll", scene.CameraPaths);
    }

    [Fact]
    public void QuitGivesEverythingBack()
    {
        Scene scene = new Scene();
        // Zoom's s is rebound to d before the first frame, and Rotate's d, blanked by that frame,
        // is rebound to e after it. Quit must restore the blanked a and w, keep both rebinds, drop
        // every patch and disable the actions.
        scene.Zoom.ApplyBindingOverride(1, "<Keyboard>/d");
        scene.Frame("-");
        scene.Rotate.ApplyBindingOverride(2, "<Keyboard>/e");
        Application.Quit();
        Assert.Equal("<Keyboard>/q <Keyboard>/a <Keyboard>/e <Keyboard>/w <Keyboard>/d <Mouse>/scroll", scene.CameraPaths);
        Assert.Equal(0, PatchCount());
        Assert.False(Action(scene, "up").enabled);
    }
}
