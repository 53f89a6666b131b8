// Stand-in for the game's input broker, which reads input and moves the hero by mouse click each
// frame. It has no mouse here: a click is the host's call of SetMoveDestination.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace Cleverous.Prodigy.Input;

public sealed class InputBroker : MonoBehaviour
{
    public enum InputBehavior { User, UserMouseRequired }
    public enum InputMode { Player, Menu }
    private NavMeshAgent m_navMeshAgent;
    private bool movementLocked, attackWhenInRange, interactWhenInRange;
    public InputBehavior LocalInputBehavior { get; private set; } = InputBehavior.UserMouseRequired;
    public InputMode ActiveInputMode = InputMode.Player;
    public Action<InputBehavior> OnInputBehaviorChanged;
    public GameInputs Inputs { get; } = new GameInputs();
    private void Awake() { SingletonBehaviour<InputBroker>.Instance = this; m_navMeshAgent = GetComponent<NavMeshAgent>(); }
    private void Update() { ReadPressedInputs(); ParseClickToMove(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReadPressedInputs() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParseClickToMove() { }
    public void SetMoveDestination(Vector3 position) => m_navMeshAgent.SetDestination(position);
}

public sealed class GameInputs
{
    public IReadOnlyList<InputControlScheme> controlSchemes = new InputControlScheme[0];
    public InputBinding? bindingMask;
    public CharacterActions CharacterInputs { get; } = new CharacterActions();
}

public sealed class CharacterActions
{
    public InputAction CameraRotate, CameraZoom;
}
