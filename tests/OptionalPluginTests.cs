/*
 * Checks the movement plug-in beside the optional plug-ins in the example's scene: registering
 * with a rebinding tool whose assembly loads only after start-up, and standing aside for the co-op
 * plug-in's keyboard patch or its downed player. A failed registration must leave no provider
 * behind.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FateCoop.Prototype;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using ZombieGhost.Rebind;

namespace SelriRen.FateControls.Tests;

// Test classes run in the order of their names (ByName): this one before the others that load
// the optional plug-ins' assembly.
public sealed class LateRebindingToolTests : Game
{
    [Fact]
    public void RegistersWithTheToolLoadedLater()
    {
        Scene scene = new Scene();
        scene.Frame("-");
        // After one frame the tool's assembly must still be unloaded, so the plug-in has started
        // without it.
        Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "OptionalPlugins");
        Assembly.Load("OptionalPlugins");
        WithTheTool(scene);
    }
    // A method of its own, so that the tool's assembly loads only when it is called.
    private static void WithTheTool(Scene scene)
    {
        scene.Frame("-");
        RebindProvider provider = Assert.Single(RebindApi.Providers);
        // One provider is expected, named WASD Movement, holding the four movement actions in a
        // single category, Distinct folding the repeated name.
        Assert.Equal("WASD Movement: up down left right, Movement", $"{provider.Name}: {string.Join(" ", provider.Actions.Select(action => action.Name))}, {string.Join(" ", provider.Actions.Select(action => action.Category).Distinct())}");
        provider.Actions[0].Action.ApplyBindingOverride(0, "<Keyboard>/i");
        scene.Frame("i");
        Assert.Equal("(1.06, 0.00, 1.06)", Destination(scene));
        // With up moved to i, w no longer clashes, so Zoom's first binding is expected back on w.
        Assert.Equal("<Keyboard>/w", scene.Zoom.bindings[0].effectivePath);
        RebindApi.IsInputBlocked = true;
        scene.Frame("i");
        RebindApi.IsInputBlocked = false;
        Assert.Equal("none", Destination(scene));
        Assert.Single(RebindApi.Providers);
        Application.Quit();
        // Quit must dispose the provider, which removes it from the list.
        Assert.Empty(RebindApi.Providers);
    }
}

public sealed class OriginalCoopPluginTests : Game
{
    [Fact]
    public void StandsAsideWhileTheCoopPatchIsOn()
    {
        Scene scene = new Scene();
        // With no config file the co-op plug-in takes KeyboardMovement as true and patches
        // ParseClickToMove; the log line is expected once over both frames.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        scene.Frame("w");
        scene.Frame("wd");
        Assert.Equal("none", Destination(scene));
        Assert.Single(Regex.Matches(Log.ToString(), "Standalone WASD suspended"));
    }

    [Fact]
    public void DownedCoopPlayerBlocksMovement()
    {
        // Written before the Scene so the co-op plug-in reads it when added and leaves its patch
        // off.
        Config("local.fatecoop.prototype", "[Controls]\nKeyboardMovement = false\n");
        Scene scene = new Scene();
        Plugin coop = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        scene.Frame("w");
        Assert.NotEqual("none", Destination(scene));
        coop.downed = true;
        scene.Frame("w");
        Assert.Equal("none", Destination(scene));
    }
}

public sealed class RebindRegistrationTests : Game
{
    [Fact]
    public void FailedRegistrationDisposesTheProvider()
    {
        ControlsCommon.Prepare();
        InputAction action = new InputAction();
        // The second "up" makes RegisterAction throw ArgumentException, which the test expects
        // wrapped in TargetInvocationException, as a reflection invoke wraps it.
        Assert.Throws<TargetInvocationException>(() => ControlsCommon.Register("tests", "Tests", ("up", action, "Up", "Movement"), ("up", action, "Up", "Movement")));
        Assert.Empty(RebindApi.Providers);
    }
}
