/*
 * Finds optional companion assemblies by reflection and caches hooks into them. It scans again
 * only after a new assembly has loaded. Blocked combines the game's own UI state with a
 * rebind-blocking flag and a legacy downed flag, both found in that scan. LegacyGate tells whether
 * another plugin's Harmony patch is already on a game method. Register, Hook and Button wrap
 * action registration, patching and action creation. Callers run Prepare before reading Api or
 * Blocked so those caches reflect the loaded assemblies.
 */
using System;
using System.Linq;
using System.Reflection;
using Cleverous.Prodigy.Input;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SelriRen.FateControls;

internal static class ControlsCommon
{
    /// <summary>
    /// Starts dirty so the first Prepare scans, and any assembly loaded later marks the cache dirty
    /// again so late-loading plugins are found.
    /// </summary>
    static ControlsCommon()
    {
        dependenciesDirty = true;
        AppDomain.CurrentDomain.AssemblyLoad += AssemblyLoaded;
    }
    private static void AssemblyLoaded(object sender, AssemblyLoadEventArgs e) => dependenciesDirty = true;
    internal static void Prepare()
    {
        // Ordinary gameplay frames do not need to scan the whole AppDomain.
        if (!dependenciesDirty) return;
        // The flag is cleared before the scan, so an assembly that loads during the scan sets it
        // again and forces another scan on the next call.
        dependenciesDirty = false;
        Type legacySource = null;
        // The results are rebuilt from nothing on every scan; ??= below keeps the first assembly
        // that defines each type, and GetType with false yields null rather than throwing.
        rebindApi = null;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            rebindApi ??= assembly.GetType("ZombieGhost.Rebind.RebindApi", false);
            legacySource ??= assembly.GetType("FateCoop.Prototype.Plugin", false);
        }
        MethodInfo blocked = rebindApi?.GetProperty("IsInputBlocked")?.GetGetMethod();
        // Binding the getter as Func<bool> avoids a reflective call every frame; this requires
        // IsInputBlocked to be a static bool property.
        rebindBlocked = blocked is null ? null : (Func<bool>)blocked.CreateDelegate(typeof(Func<bool>));
        // Active is read as a static field, and downed is read from the object Active holds.
        legacyActive = legacySource is null ? null : AccessTools.Field(legacySource, "Active");
        legacyDowned = legacySource is null ? null : AccessTools.Field(legacySource, "downed");
    }

    private static Type rebindApi;
    internal static Type Api => rebindApi;
    private static Func<bool> rebindBlocked;
    private static FieldInfo legacyActive;
    private static FieldInfo legacyDowned;
    private static bool dependenciesDirty;
    /// <summary>
    /// A missing rebind API counts as not blocked.
    /// </summary>
    internal static bool Blocked => Tableflip.InputBlocker.AnyBlockingUiMenuIsOpen || Tableflip.InventoryUI.IsDraggingItem || LegacyDowned || (rebindBlocked?.Invoke() ?? false);
    private static bool LegacyDowned
    {
        get
        {
            // If either field is missing, the downed state is treated as false so controls stay
            // available.
            if (legacyActive is null || legacyDowned is null) return false;
            object plugin = legacyActive.GetValue(null);
            // downed must be a bool field; the cast fails otherwise.
            return plugin != null && (bool)legacyDowned.GetValue(plugin);
        }
    }
    // Standalone controls are fail-open if the original co-op plugin's classes
    // or shape change. The gate checks Harmony ownership, not config, so both
    // plugins disabling their own gameplay changes can never create a gap.
    internal sealed class LegacyGate
    {
        private readonly MethodBase target;
        private readonly string patch;
        /// <summary>
        /// Negative infinity makes the first Refresh scan at once.
        /// </summary>
        private float nextCheck = float.NegativeInfinity;
        /// <summary>
        /// Starts true so standalone controls run until a scan actually finds the other plugin's
        /// patch.
        /// </summary>
        internal bool Owns { get; private set; } = true;

        internal LegacyGate(Type gameType, string method, string patch)
        {
            // An unknown method leaves target null, and Refresh then reports ownership.
            target = AccessTools.Method(gameType, method);
            this.patch = patch;
        }

        // Ownership changes with config at restart, never during play, so the
        // scan runs at most once a second.
        internal void Refresh()
        {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            Patches patches = target is null ? null : Harmony.GetPatchInfo(target);
            // Ownership is lost only if a prefix or postfix has both the other plugin's owner id
            // and the given method name.
            Owns = patches is null || !patches.Prefixes.Concat(patches.Postfixes)
                .Any(p => p.owner == "local.fatecoop.prototype" && p.PatchMethod.Name == patch);
        }
    }

    /// <summary>
    /// Returns null when no rebind API was found. Otherwise it creates a provider and registers
    /// each action with a trailing null argument. If any registration throws, the provider is
    /// disposed if it is IDisposable, and the exception is rethrown.
    /// </summary>
    internal static object Register(string guid, string name, params (string Name, InputAction Action, string Text, string Category)[] actions)
    {
        Type api = Api;
        if (api is null) return null;
        object provider = api.GetMethod("RegisterProvider").Invoke(null, new object[] { guid, name });
        try
        {
            foreach (var item in actions)
                provider.GetType().GetMethod("RegisterAction").Invoke(provider, new object[] { item.Name, item.Action, item.Text, item.Category, null });
        }
        catch
        {
            (provider as IDisposable)?.Dispose();
            throw;
        }
        return provider;
    }

    internal static void Hook(Harmony harmony, Type source, string targetType, string method, string prefix = null, string postfix = null)
    {
        // An unknown type or method throws here, which lets the caller's catch undo patches
        // already applied.
        MethodInfo target = AccessTools.Method(AccessTools.TypeByName(targetType), method) ?? throw new MissingMethodException(targetType, method);
        harmony.Patch(target,
            prefix is null ? null : new HarmonyMethod(source, prefix),
            postfix is null ? null : new HarmonyMethod(source, postfix));
    }

    internal static InputAction Button(string name, string path)
    {
        // Each action has one binding and the Button layout, and it is enabled at once so
        // IsPressed works without further setup.
        InputAction action = new InputAction(name, InputActionType.Button, path, null, null, "Button");
        action.Enable();
        return action;
    }
}
