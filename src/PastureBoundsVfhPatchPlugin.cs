/*
 * Adds a Harmony postfix to the pasture mod's boundary check so that characters recognised as
 * companion NPCs are reported as not blocked, while every other result passes through unchanged.
 * Awake reads the two config switches and, when enabled, runs Attach. Attach confirms both mods
 * are loaded, finds the target by name, checks its exact signature, and calls ResolveVfh to choose
 * a detection path before patching. ResolveVfh prefers a static bool method taking a Character and
 * otherwise falls back to a Component type searched for on the character. The results are kept in
 * static fields that IsVfhNpc reads on every check, and the postfix reads the cached switches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PastureBoundsVfhPatch
{
    /// <summary>
    /// Soft dependencies make BepInEx load the two mods before this one when they are present,
    /// without refusing to load when they are absent; Attach then decides at runtime whether to
    /// patch.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(PastureBoundsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(VikingsForHireGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class PastureBoundsVfhPatchPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.jaltavio.pasturebounds.vfhpatch";
        public const string PluginName = "PastureBounds VFH Patch";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// These are the keys looked up in Chainloader.PluginInfos, so they must match the GUIDs
        /// the two mods register or Attach treats the mods as not installed.
        /// </summary>
        public const string PastureBoundsGuid = "com.pasturebounds.valheim";
        public const string VikingsForHireGuid = "com.valheimnpc.vikings";

        // Resolved by name and checked for the expected signature before patching; if it
        // changes, this patch logs a warning and stays inert.
        private const string PastureBoundsTarget =
            "PastureBounds.AnimalContainmentPatches:ShouldBlockCharacter";

        // Vikings for Hire's detection API, resolved by name so this assembly never needs
        // to reference Vikings for Hire to build.
        private const string VfhApiType = "ValheimNpc.VikingsApi";
        private const string VfhApiMethod = "IsViking";
        // Used instead if the API method cannot be resolved but the component type can.
        private const string VfhComponentType = "ValheimNpc.VikingNpc";

        /// <summary>
        /// This is a static copy of the plugin's logger so that the static postfix and ResolveVfh
        /// can write to the same log source.
        /// </summary>
        internal static ManualLogSource Log;

        private static ConfigEntry<bool> _enabledEntry;
        private static ConfigEntry<bool> _debugEntry;
        /// <summary>
        /// These are cached copies of the config values, so the postfix, which runs on every
        /// boundary check, reads plain fields; the SettingChanged handlers in Awake keep them in
        /// sync.
        /// </summary>
        private static bool _enabled = true;
        private static bool _debug;

        // At most one is non-null.
        private static Func<Character, bool> _isViking;
        private static Type _vikingNpcType;

        // Dedup for DebugLogging lines only.
        private static readonly HashSet<int> _loggedExemptions = new HashSet<int>();
        /// <summary>
        /// Counts exceptions caught in the postfix; only the first three are logged, and reaching
        /// three turns the exemption off.
        /// </summary>
        private static int _detectErrors;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            // Bind creates each entry with its default on first run and otherwise returns the
            // value saved in the config file.
            _enabledEntry = Config.Bind(
                "General", "Enabled", true,
                "Master switch. When false, Vikings for Hire NPCs are blocked by PastureBounds like " +
                "any other tamed creature. Takes effect immediately.");
            _debugEntry = Config.Bind(
                "General", "DebugLogging", false,
                "Log a line the first time each Vikings for Hire NPC is exempted from a PastureBounds boundary.");

            _enabled = _enabledEntry.Value;
            _debug = _debugEntry.Value;
            _enabledEntry.SettingChanged += (s, e) =>
            {
                _enabled = _enabledEntry.Value;
                // A start with Enabled off attached nothing, so switching it on attaches now.
                if (_enabled && _harmony == null) Attach();
            };
            _debugEntry.SettingChanged += (s, e) => _debug = _debugEntry.Value;

            if (!_enabled)
            {
                Log.LogInfo("Disabled in config; no patch applied.");
                return;
            }

            // Attach returns quietly for every expected missing-piece case; this catch covers
            // anything thrown by reflection or Harmony.Patch, so a failure there cannot abort
            // plugin loading.
            try
            {
                Attach();
            }
            catch (Exception e)
            {
                // Failing safe here leaves the game running unpatched.
                Log.LogError("Failed to attach patch (game keeps running unpatched): " + e);
            }
        }

        // Resolves Vikings for Hire's detection API if Awake() did not already.
        private void Start()
        {
            // Both fields are null when Attach never reached ResolveVfh or resolution failed;
            // resolving here only fills the detection fields and never applies the patch, which
            // only Attach does.
            if (_isViking == null && _vikingNpcType == null)
            {
                ResolveVfh();
            }
        }

        private void OnDestroy() => _harmony?.UnpatchSelf();

        private void Attach()
        {
            // TryGetValue leaves pb or vfh null when the GUID is not registered, which the checks
            // below treat as not installed.
            Chainloader.PluginInfos.TryGetValue(PastureBoundsGuid, out var pb);
            Chainloader.PluginInfos.TryGetValue(VikingsForHireGuid, out var vfh);
            if (pb == null)
            {
                Log.LogInfo("PastureBounds is not installed; nothing to patch (this mod stays dormant).");
                return;
            }
            if (vfh == null)
            {
                Log.LogInfo("Vikings for Hire is not installed; nothing to patch (this mod stays dormant).");
                return;
            }

            // AccessTools.Method takes the "Type:Method" form and returns null when either the
            // type or the method cannot be found.
            var target = AccessTools.Method(PastureBoundsTarget);
            if (target == null)
            {
                Log.LogWarning($"PastureBounds {pb.Metadata.Version} was found but {PastureBoundsTarget} " +
                    "was not. Its internals have changed; Vikings for Hire NPCs will still be blocked by " +
                    "pastures. Please update this patch.");
                return;
            }
            var parameters = target.GetParameters();
            // Harmony binds the postfix's character argument by parameter name and __result to the
            // return value, so the target must be static, return bool, and take exactly one
            // Character parameter named character.
            if (!target.IsStatic || target.ReturnType != typeof(bool)
                || parameters.Length != 1 || parameters[0].ParameterType != typeof(Character)
                || parameters[0].Name != "character")
            {
                Log.LogWarning($"{PastureBoundsTarget} has an unexpected signature ({target}); " +
                    "not patching. Please update this patch.");
                return;
            }

            if (!ResolveVfh())
            {
                Log.LogWarning($"Vikings for Hire {vfh.Metadata.Version} was found but neither " +
                    $"{VfhApiType}.{VfhApiMethod} nor {VfhComponentType} could be resolved; not patching. " +
                    "Please update this patch.");
                return;
            }

            // The Harmony id is the plugin GUID, so UnpatchSelf in OnDestroy removes only patches
            // made under this id; _harmony stays null when nothing was attached.
            _harmony = new Harmony(PluginGuid);
            var postfix = new HarmonyMethod(typeof(PastureBoundsVfhPatchPlugin)
                .GetMethod(nameof(ShouldBlockCharacterPostfix), BindingFlags.Static | BindingFlags.NonPublic))
            {
                // Runs after other postfixes on the same method.
                priority = Priority.Last
            };
            _harmony.Patch(target, postfix: postfix);
            Log.LogInfo($"Patch attached: Vikings for Hire NPCs now pass through PastureBounds " +
                $"boundaries (PastureBounds {pb.Metadata.Version}, Vikings for Hire {vfh.Metadata.Version}). " +
                "Tamed animals are still contained.");
        }

        // The one place this assembly touches Vikings for Hire. Returns false (and leaves
        // `_isViking`/`_vikingNpcType` both null) if neither path is resolvable.
        private static bool ResolveVfh()
        {
            try
            {
                // Try the API method first; `AccessTools.Method` returns null if it does not
                // exist, so control falls through to the component path below.
                var method = AccessTools.Method(VfhApiType + ":" + VfhApiMethod, new[] { typeof(Character) });
                // Delegate.CreateDelegate throws unless the method is static and its return type
                // matches Func<Character, bool>, so both are checked before binding.
                if (method != null && method.IsStatic && method.ReturnType == typeof(bool))
                {
                    _isViking = (Func<Character, bool>)Delegate.CreateDelegate(
                        typeof(Func<Character, bool>), method);
                    return true;
                }

                // TypeByName searches loaded assemblies, and the type must derive from Component
                // so that GetComponent(Type) in IsVfhNpc can find it on the character.
                var componentType = AccessTools.TypeByName(VfhComponentType);
                if (componentType != null && typeof(Component).IsAssignableFrom(componentType))
                {
                    _vikingNpcType = componentType;
                    return true;
                }
            }
            catch (Exception e)
            {
                Log?.LogWarning("Could not resolve Vikings for Hire detection: " + e.Message);
            }
            return false;
        }

        // Returns false for a Character that is null or destroyed.
        private static bool IsVfhNpc(Character c)
        {
            if (c == null) return false;
            // Each field is copied into a local so that the null check and the call use the same
            // value.
            var isViking = _isViking;
            if (isViking != null) return isViking(c);
            var type = _vikingNpcType;
            // In the fallback path, a character counts as an NPC when it carries the resolved
            // component; with neither field set, every character is treated as not an NPC and the
            // block result stands.
            return type != null && c.GetComponent(type) != null;
        }

        private static void ShouldBlockCharacterPostfix(Character character, ref bool __result)
        {
            // Only a true (block) result can change, so detection runs only for characters the
            // pasture mod would block; a false result or a disabled exemption leaves its answer as
            // is.
            if (!__result || !_enabled) return;
            try
            {
                if (!IsVfhNpc(character)) return;
                // Setting the result to false lets the NPC pass; all other characters keep the
                // blocked result.
                __result = false;

                if (_debug)
                {
                    var id = character.GetInstanceID();
                    // Caps memory use: once the set holds 1025 ids it is emptied before the next
                    // Add, so an NPC may be logged again after that.
                    if (_loggedExemptions.Count > 1024) _loggedExemptions.Clear();
                    if (_loggedExemptions.Add(id))
                        Log.LogInfo($"Exempted Vikings for Hire NPC '{character.m_name}' (instance {id}) from PastureBounds.");
                }
            }
            catch (Exception e)
            {
                // Never let detection throw out of the patched call. Bounded logging
                // (3 lines, then the exemption is disabled) so a broken detection path
                // can't spam the log.
                if (++_detectErrors <= 3) Log.LogError("NPC detection failed: " + e.Message);
                // The counter keeps rising past three, but this equality matches only on the third
                // error, so the disable message is written once; after that, _enabled is false and
                // the postfix returns before detection.
                if (_detectErrors == 3)
                {
                    Log.LogError("Too many detection errors; disabling the exemption until restart.");
                    _enabled = false;
                }
            }
        }
    }
}
