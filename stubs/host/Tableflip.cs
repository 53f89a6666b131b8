// Stand-in for the game's hero and UI state. What the game sets itself is plain state that the
// host sets.
using UnityEngine;

namespace Tableflip;

public sealed class Player : MonoBehaviour
{
    public static Player PlayerChar;
    public bool attacking, casting, fishing;
    private void Awake() => PlayerChar = this;
    public bool PerformingAttack() => attacking;
    public bool PerformingCast() => casting;
    public bool Fishing() => fishing;
}

public static class InputBlocker
{
    public static bool AnyBlockingUiMenuIsOpen, Blocked;
}

public static class InventoryUI
{
    public static bool IsDraggingItem;
}
