/*
 * Keeps a registry of fixes. Each FixInfo holds one fix's state and the Harmony patches it
 * applied, so they can be taken off again. Fixes.Add creates and lists an entry. Attach code
 * patches through Patch or PatchClass, which record each method pair, then sets Attached and
 * Status. Detach and Unhook remove the recorded patches. Active combines Attached, Overlap and the
 * global Fixes.On switch that per-frame code reads. Missing names the first game member not found,
 * and Summary builds the log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SoDLoadFix
{
    /// <summary>
    /// One patch to the game: its name, whether it is on and a plain sentence
    /// about what it is doing.
    /// </summary>
    internal sealed class FixInfo
    {
        public readonly string Name;
        /// <summary>
        /// The matching SOD Performance fix's name, or null; Compat.Apply and Plugin's Allowed
        /// leave a fix with a name here to that mod.
        /// </summary>
        public readonly string SharedWith;
        public bool Attached;
        /// <summary>
        /// Set once the fix is left to SOD Performance or fails while running; it keeps Active
        /// false even if Attached is set again.
        /// </summary>
        public bool Overlap;
        public string Status = "off in the config";

        /// <summary>
        /// Every (patched method, hook) pair applied through this entry, so Unhook can remove
        /// exactly these.
        /// </summary>
        private readonly List<(MethodBase original, MethodInfo patch)> patches = new List<(MethodBase, MethodInfo)>();
        public FixInfo(string name, string sharedWith)
        {
            Name = name;
            SharedWith = sharedWith;
        }
        /// <summary>On and allowed to do its work.</summary>
        public bool Active => Attached && !Overlap && Fixes.On;
        public void Patch(Harmony h, MethodBase original, MethodInfo prefix = null,
            MethodInfo postfix = null, MethodInfo finalizer = null, int priority = -1)
        {
            // A priority of -1 keeps Harmony's default. The hooks are recorded only after Patch
            // returns, so a Patch call that throws records nothing.
            h.Patch(original,
                prefix: prefix != null ? Order(prefix, priority) : null,
                postfix: postfix != null ? Order(postfix, priority) : null,
                finalizer: finalizer != null ? Order(finalizer, priority) : null);
            if (prefix != null) patches.Add((original, prefix));
            if (postfix != null) patches.Add((original, postfix));
            if (finalizer != null) patches.Add((original, finalizer));
        }

        /// <summary>
        /// Patches one class's hooks and records which method each one is
        /// applied to.
        /// </summary>
        public void PatchClass(Harmony h, Type patchClass)
        {
            h.PatchAll(patchClass);
            // Takes the first patched method that carries any hook declared in patchClass; a class
            // that patches several methods has only that one recorded.
            var original = Harmony.GetAllPatchedMethods().FirstOrDefault(m =>
            {
                var info = Harmony.GetPatchInfo(m);
                return info != null && info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers)
                    .Any(p => p.PatchMethod.DeclaringType == patchClass);
            });
            if (original == null) return;
            // Only hooks named Prefix, Postfix or Finalizer are recorded; other methods PatchAll
            // applied stay on after Unhook.
            foreach (var name in new[] { "Prefix", "Postfix", "Finalizer" })
            {
                var m = AccessTools.Method(patchClass, name);
                if (m != null) patches.Add((original, m));
            }
        }

        public void Detach(Harmony h, string why)
        {
            // Overlap is set before unpatching, so Active is already false while the hooks come
            // off.
            Overlap = true;
            Status = why;
            Unhook(h);
        }
        public void Unhook(Harmony h)
        {
            foreach (var (method, patch) in patches)
            {
                // A failed unpatch is logged and the rest still run; the list is cleared either
                // way.
                try { h.Unpatch(method, patch); }
                catch (Exception e)
                {
                    Plugin.L.LogWarning($"[LOADFIX] {Name}: could not take off {method.Name}: {e.Message}");
                }
            }
            patches.Clear();
            // With the list empty and Overlap unchanged, PlayGate can attach the fix again in a
            // later, bigger city.
            Attached = false;
        }
        private static HarmonyMethod Order(MethodInfo m, int priority)
        {
            var p = new HarmonyMethod(m);
            if (priority >= 0) p.priority = priority;
            return p;
        }
    }

    internal static class Fixes
    {
        /// <summary>Lets the config switch every fix off at once.</summary>
        internal static bool On = true;
        internal static readonly List<FixInfo> All = new List<FixInfo>();

        internal static FixInfo Add(string name, string sharedWith = null)
        {
            var f = new FixInfo(name, sharedWith);
            All.Add(f);
            return f;
        }

        /// <summary>
        /// Each need is (type, member, args). With args, a method with exactly those parameter
        /// types must exist; without them, any method, property or field of that name will do.
        /// Returns a readable name for the first missing need, or null when all are found: a
        /// missing (X, "Run", [int]) gives "X.Run(Int32)".
        /// </summary>
        internal static string Missing(params (Type type, string member, Type[] args)[] needs)
        {
            foreach (var (type, member, args) in needs)
            {
                if (args != null)
                {
                    if (AccessTools.Method(type, member, args) == null)
                        return $"{type.Name}.{member}({string.Join(", ", args.Select(a => a.Name))})";
                    continue;
                }
                if (AccessTools.Method(type, member) != null) continue;
                if (AccessTools.Property(type, member) != null) continue;
                if (AccessTools.Field(type, member) != null) continue;
                return $"{type.Name}.{member}";
            }
            return null;
        }

        /// <summary>
        /// A fix that is not attached or that overlaps shows its Status; an attached one shows
        /// "on", or "on, switched off for now" while Fixes.On is false.
        /// </summary>
        internal static string Summary() =>
            string.Join("; ", All.Select(f => f.Name + ": " + (!f.Attached || f.Overlap ? f.Status
                : On ? "on" : "on, switched off for now")));
    }
}
