// Stand-in for the original co-op plug-in: while its Controls.KeyboardMovement is on (the default)
// it puts its own prefix on click-to-move; its co-op play and movement are not part of it.
using BepInEx;
using Cleverous.Prodigy.Input;
using HarmonyLib;

namespace FateCoop.Prototype;

[BepInPlugin(Id, "FATE Co-op Prototype", "0.1.0")]
public sealed class Plugin : BaseUnityPlugin
{
    private const string Id = "local.fatecoop.prototype";
    public static Plugin Active;
    public bool downed;
    private readonly Harmony harmony = new Harmony(Id);
    private void Awake()
    {
        Active = this;
        if (Config.Bind("Controls", "KeyboardMovement", true, "Keyboard movement from this plug-in.").Value)
            harmony.Patch(AccessTools.Method(typeof(InputBroker), nameof(InputBroker.ParseClickToMove)), new HarmonyMethod(typeof(Plugin), nameof(BeforeClickToMove)));
    }
    private static void BeforeClickToMove() { }
    private void OnApplicationQuit() { harmony.UnpatchSelf(); Active = null; }
}
