// The host's part, which the game and the loader do in real play: builds a scene in the stand-in
// engine, lets the loader add MovementPlugin, then runs one game frame per argument, each naming
// the keys held in it ("w", "wd", "-" for none), and quits.
using System;
using System.Linq;
using Cleverous.Prodigy;
using Cleverous.Prodigy.Input;
using SelriRen.FateControls;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

// Each argument runs one frame on the same scene, in order; with no arguments only the quit below
// runs.
Scene scene = new Scene();
foreach (string keys in args)
{
    scene.Frame(keys);
    // "none" is printed for an unset mask or one without groups, and for an agent with no path.
    Console.WriteLine($"{keys}: {scene.Broker.LocalInputBehavior}, mask {scene.Broker.Inputs.bindingMask?.groups ?? "none"}, destination {(scene.Agent.hasPath ? scene.Agent.destination : "none")}, camera {scene.CameraPaths}");
}
// Quit sends OnApplicationQuit to each live component, the plug-in among them, so the second line
// shows the camera bindings as they stand after it.
Application.Quit();
Console.WriteLine($"after quit: camera {scene.CameraPaths}");

public sealed class Scene
{
    public readonly Player Player;
    public readonly NavMeshAgent Agent;
    public readonly InputBroker Broker;
    public readonly ProdigyPlayer Network;
    public readonly InputAction Rotate = new InputAction("CameraRotate"), Zoom = new InputAction("CameraZoom");
    public readonly MovementPlugin Plugin;

    public Scene()
    {
        NavMesh.AreaMin = new Vector3(-50, 0, -50);
        NavMesh.AreaMax = new Vector3(50, 0, 50);
        ProdigyCamera.GameCamera = new GameObject("Camera").AddComponent<Camera>();
        ProdigyCamera.GameCamera.transform.forward = new Vector3(1, -1, 1);
        GameObject hero = new GameObject("Hero");
        Player = hero.AddComponent<Player>();
        Agent = hero.AddComponent<NavMeshAgent>();
        Broker = hero.AddComponent<InputBroker>();
        Network = hero.AddComponent<ProdigyPlayer>();
        Broker.Inputs.controlSchemes = new[] { new InputControlScheme("Gamepad", "Gamepad"), new InputControlScheme("Keyboard&Mouse", "KeyboardMouse") };
        // The order fixes the indexes that overrides use: Rotate gets q, a and d at 0 to 2, and
        // Zoom gets w and s at 0 and 1, then the scroll at 2.
        foreach (char key in "qad") Rotate.AddBinding("<Keyboard>/" + key);
        foreach (char key in "ws") Zoom.AddBinding("<Keyboard>/" + key);
        Zoom.AddBinding("<Mouse>/scroll");
        Broker.Inputs.CharacterInputs.CameraRotate = Rotate;
        Broker.Inputs.CharacterInputs.CameraZoom = Zoom;
        // Added last, so its Awake, which AddComponent sends at once, comes after the hero and
        // camera actions exist, and each frame its Update runs after the broker's and the
        // player's.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<MovementPlugin>();
    }

    public string CameraPaths => string.Join(" ", Rotate.bindings.Concat(Zoom.bindings).Select(binding => binding.effectivePath == "" ? "(blank)" : binding.effectivePath));

    public void Frame(string keys)
    {
        // Trim turns the "-" that stands for no keys into an empty string, so Hold releases every
        // key.
        Keyboard.current.Hold(keys.Trim('-'));
        Application.RunFrame();
    }
}
