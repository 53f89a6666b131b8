// Stand-in for the game's player, network input and camera. What the game sets itself is plain
// state that the host sets.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Cleverous.Prodigy;

public static class SingletonBehaviour<T>
{
    public static T Instance;
}

public static class ProdigyCamera
{
    public static Camera GameCamera;
}

/// <summary>The input a player sends to the other clients.</summary>
public sealed class PlayerInput
{
    public Vector3 Move, Look, Aim;
    public bool[] Buttons = new bool[6];
    public void Set(Vector3 move, Vector3 look, Vector3 aim, bool button1, bool button2, bool button3, bool button4, bool button5, bool button6)
    {
        Move = move; Look = look; Aim = aim;
        Buttons = new[] { button1, button2, button3, button4, button5, button6 };
    }
}

public sealed class ProdigyPlayer : MonoBehaviour
{
    private readonly PlayerInput m_currentInput = new PlayerInput();
    private void Update() => LocalClientCollectInput();
    /// <summary>The game's own collection: this stand-in has no input devices, so it gathers none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalClientCollectInput() => m_currentInput.Set(Vector3.zero, Vector3.zero, Vector3.zero, false, false, false, false, false, false);
}
