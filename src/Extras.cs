/*
 * Three small fixes that share one per-frame Tick. The first swaps Unity's stack trace setting for
 * log and warning messages. The second holds back the looping sounds' occlusion update to a later
 * main-thread frame and merges repeated calls. The third scales lamps' shadow fade distance after
 * their setup. Each attach method fills in its FixInfo; Tick then follows FixInfo.Active every
 * frame, so switching all fixes off puts the game's behaviour back without unpatching. The shadow
 * part keeps each light's own distance in a dictionary keyed by native pointer, which Reset clears
 * on a new load.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SoDLoadFix
{
    /// <summary>
    /// Smaller fixes: stack traces on plain log lines, the looping sounds'
    /// occlusion update, and lamps' shadow fade distance.
    /// </summary>
    internal static class Extras
    {
        internal static FixInfo Traces, Occlusion, Shadows;
        internal static float ShadowScale = 1f;
        private static bool tracesApplied;
        /// <summary>
        /// Stack trace settings read at attach time; TracesTick puts them back whenever the fix
        /// stops being active.
        /// </summary>
        private static StackTraceLogType oldLog, oldWarning;
        internal static void AttachTraces()
        {
            try
            {
                // Only reads the current settings; nothing changes until the first TracesTick sees
                // Active true.
                oldLog = Application.GetStackTraceLogType(LogType.Log);
                oldWarning = Application.GetStackTraceLogType(LogType.Warning);
                Traces.Attached = true;
                Traces.Status = "on";
            }
            catch (Exception e) { Traces.Status = "off: " + e.Message; }
        }
        private static void TracesTick()
        {
            var active = Traces.Active;
            // tracesApplied starts false, so the first tick with Active true sets traces to None;
            // after that the tick acts only when Active flips.
            if (active == tracesApplied) return;
            try
            {
                Application.SetStackTraceLogType(LogType.Log, active ? StackTraceLogType.None : oldLog);
                Application.SetStackTraceLogType(LogType.Warning, active ? StackTraceLogType.None : oldWarning);
                tracesApplied = active;
            }
            catch (Exception e)
            {
                Traces.Status = "off: " + e.Message;
                // Setting Overlap makes Active false, and Fixes.Summary then shows this Status
                // instead of "on".
                Traces.Overlap = true;
            }
        }
        // Calls to the looping sounds' occlusion update on the main thread are
        // put off to a later frame, and several calls in one frame are merged
        // into a single run.
        internal static void AttachOcclusion(Harmony h)
        {
            var m = AccessTools.Method(typeof(AudioController), "UpdateAllLoopingSoundOcclusion", Type.EmptyTypes);
            if (m == null)
            {
                Occlusion.Status = "off: the game has no AudioController.UpdateAllLoopingSoundOcclusion()";
                Plugin.L.LogWarning("[LOADFIX] sound occlusion delay off: method missing");
                return;
            }
            Occlusion.Patch(h, m, prefix: AccessTools.Method(typeof(Extras), nameof(OcclusionPrefix)));
            Occlusion.Attached = true;
            Occlusion.Status = "on";
        }
        /// <summary>
        /// pending means a call was held back and waits for OcclusionTick; running is set while the
        /// tick itself calls the method, so the prefix lets that call through.
        /// </summary>
        private static bool pending, running;
        private static int askedFrame;
        /// <summary>
        /// Counts for Summary: deferred batches, calls merged into them, and runs made by the tick.
        /// </summary>
        private static long deferred, merged, ran;
        private static bool OcclusionPrefix()
        {
            // The game's method runs as usual when the tick itself is calling it, when the fix is
            // inactive, or when the call comes from a thread other than the one that loaded the
            // plugin.
            if (running || !Occlusion.Active || Environment.CurrentManagedThreadId != Plugin.MainThread) return true;
            // The first held-back call of a batch counts as deferred, each further one before the
            // tick runs as merged; three calls in one frame give deferred 1 and merged 2.
            if (pending) merged++; else deferred++;
            pending = true;
            // askedFrame holds the latest request's frame, so a call in a later frame pushes the
            // run back again.
            askedFrame = Time.frameCount;
            return false;
        }
        private static void OcclusionTick()
        {
            if (!pending) return;
            // Waits until a frame after the last request; once the fix is switched off, a pending
            // call runs at once so it is not lost.
            if (Occlusion.Active && Time.frameCount <= askedFrame) return;
            pending = false;
            // running makes OcclusionPrefix pass this call to the game; finally clears it even
            // when the call throws.
            running = true;
            try { AudioController.Instance?.UpdateAllLoopingSoundOcclusion(); ran++; }
            catch (Exception e) { Plugin.L.LogWarning("[LOADFIX] sound occlusion: " + e.Message); }
            finally { running = false; }
        }

        // After a lamp's setup its shadow fade distance is scaled. The game's own
        // distance is kept per light, so the scale is always applied to the
        // game's number and can be taken back again.
        private static readonly Dictionary<nint, (LightController light, float game)> lights = new Dictionary<nint, (LightController, float)>();
        private static PropertyInfo lightData, fadeDistance;
        /// <summary>
        /// Starts true, matching the scaled state that SetupPostfix gives lights while active, so
        /// ShadowsTick acts only on a change.
        /// </summary>
        private static bool shadowsScaled = true;
        private static float smallest = float.MaxValue, largest;
        private static long seen;
        internal static void AttachShadows(Harmony h)
        {
            try
            {
                lightData = typeof(LightController).GetProperty("hdrpLightData");
                // Looked up by reflection on the property's own type; if this, the data property
                // or Setup is missing, the fix stays off.
                fadeDistance = lightData?.PropertyType.GetProperty("shadowFadeDistance");
                var m = AccessTools.Method(typeof(LightController), "Setup");
                if (lightData == null || fadeDistance == null || m == null)
                {
                    Shadows.Status = "off: the game's lights changed";
                    return;
                }
                Shadows.Patch(h, m, postfix: AccessTools.Method(typeof(Extras), nameof(SetupPostfix)));
                Shadows.Attached = true;
                // With scale 1 (attached only because measuring is on) the patch records and
                // counts lights but changes nothing.
                Shadows.Status = ShadowScale == 1f ? "on (only counts, scale 1)" : $"on (scale {ShadowScale:0.##})";
            }
            catch (Exception e) { Shadows.Status = "off: " + e.Message; }
        }
        private static void SetupPostfix(LightController __instance)
        {
            // Checks Attached and Overlap but not Fixes.On, so lights set up while fixes are
            // switched off are still recorded with the game's distance and can be scaled later by
            // ShadowsTick.
            if (Shadows.Overlap || !Shadows.Attached) return;
            try
            {
                var data = lightData.GetValue(__instance);
                if (data == null) return;
                var d = (float)fadeDistance.GetValue(data);
                // A light set up again reuses its first recorded distance, since the current one
                // may already be scaled. At scale 0.5, a game distance of 30 is set to 15; a
                // second Setup reads 15 but reuses 30, so the light stays at 15, not 7.5.
                if (lights.TryGetValue(__instance.Pointer, out var prev)) d = prev.game;
                else { seen++; smallest = Math.Min(smallest, d); largest = Math.Max(largest, d); }
                // Keyed by native pointer; the wrapper is stored too so ShadowsTick can reach the
                // light again.
                lights[__instance.Pointer] = (__instance, d);
                if (ShadowScale != 1f && Shadows.Active) fadeDistance.SetValue(data, d * ShadowScale);
            }
            catch { }
        }
        private static void ShadowsTick()
        {
            if (ShadowScale == 1f || !Shadows.Attached) return;
            var want = Shadows.Active;
            // Only a change of Active rewrites the lights: scaled distance when active, the game's
            // own when not.
            if (want == shadowsScaled) return;
            shadowsScaled = want;
            var gone = new List<nint>();
            foreach (var kv in lights)
            {
                try
                {
                    var (light, d) = kv.Value;
                    // Entries whose light is null or whose access throws are collected and removed
                    // after the loop, since the dictionary cannot change while it is enumerated.
                    if (light == null) { gone.Add(kv.Key); continue; }
                    var data = lightData.GetValue(light);
                    if (data != null) fadeDistance.SetValue(data, want ? d * ShadowScale : d);
                }
                catch { gone.Add(kv.Key); }
            }
            foreach (var k in gone) lights.Remove(k);
        }
        /// <summary>
        /// Only the recorded lights are cleared; the counts and the scaled flag carry over.
        /// </summary>
        internal static void Reset() => lights.Clear();
        internal static void Tick()
        {
            // Traces and occlusion tick only after a successful attach; ShadowsTick checks
            // Attached itself.
            if (Traces.Attached) TracesTick();
            if (Occlusion.Attached) OcclusionTick();
            ShadowsTick();
        }
        /// <summary>
        /// The fade range is printed only once a light has been seen, since smallest starts at
        /// float.MaxValue.
        /// </summary>
        internal static string Summary() =>
            $"sound occlusion: {deferred} moved one frame on, {merged} merged, {ran} run; " +
            $"lamp shadows: {seen} lights" + (seen > 0 ? $", game fade distance {smallest:0} to {largest:0} m" : "");
    }
}
