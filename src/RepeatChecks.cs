/*
 * Speeds up side job creation by remembering, for the length of one JobCreationCheck pass, the
 * game's MotivePass answer and score for each rule list and citizen pair. Begin and End are
 * attached to JobCreationCheck; they open and close a pass, clear the shared answers table and
 * gather timings. MotivePass is answered either by a native detour (Question), which calls the
 * game's code through il2cpp_runtime_invoke and a copied method info, or by the Harmony pair
 * Before and After. All caching happens only on the main thread while a pass is open. Tick logs a
 * cost summary for the first 120 seconds after each arrival.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using HarmonyLib;
using UnityEngine;

namespace SoDLoadFix;

internal static class RepeatChecks
{
    /// <summary>
    /// In verify mode only the Harmony path is used, and remembered answers are compared with fresh
    /// ones instead of replacing them.
    /// </summary>
    internal static bool Verify;
    internal static bool Direct;

    private static InvokeFn invoke;
    private static nint safeMethod;

    /// <summary>
    /// Per thread, because each calling thread needs its own three-slot argument array for
    /// il2cpp_runtime_invoke.
    /// </summary>
    [ThreadStatic] private static nint argBuffer;
    private static int errorsLogged;
    private static long errors;
    /// <summary>
    /// Counts exceptions swallowed while reading or writing the native argument pointers in
    /// Question.
    /// </summary>
    private static long guarded;

    internal static void Apply(Harmony h)
    {
        try
        {
            FixInfo info = Plugin.RepeatFix;
            var motive = AccessTools.Method(typeof(SideJobController), "MotivePass");
            info.Patch(h, AccessTools.Method(typeof(SideJobController), "JobCreationCheck"), AccessTools.Method(typeof(RepeatChecks), "Begin"), null, AccessTools.Method(typeof(RepeatChecks), "End"), -1);
            // The direct hook is tried only outside verify mode, because only After counts answers
            // that differ; if the hook cannot be made, the Harmony pair below is used.
            if (Direct && !Verify && TryDirect(motive)) { info.Attached = true; info.Status = "on, direct hook"; return; }
            info.Patch(h, motive, AccessTools.Method(typeof(RepeatChecks), "Before"), AccessTools.Method(typeof(RepeatChecks), "After"), null, -1);
            info.Attached = true; info.Status = "on";
        }
        catch (Exception e) { Plugin.L.LogWarning("[LOADFIX] repeat checks not attached: " + e.GetType().Name + " " + e.Message); }
    }
    private static object detour;
    private static MotivePassFn original;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate byte MotivePassFn(nint self, nint rulesRef, nint cit, nint scoreRef, nint method);
    /// <summary>
    /// Key is the rule list object's pointer and the citizen's pointer; value is the boolean answer
    /// and the score the method wrote.
    /// </summary>
    private static readonly Dictionary<(nint, nint), (bool, int)> answers = new Dictionary<(nint, nint), (bool, int)>();
    /// <summary>
    /// Up to 40 lines describing passes of 250 ms or more.
    /// </summary>
    internal static readonly List<string> Passes = new List<string>();
    private static MotivePassFn detourFn;

    private static bool TryDirect(MethodInfo motive)
    {
        try
        {
            FieldInfo ptrField = null;
            foreach (var f in typeof(SideJobController).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            {
                // If two fields match, the loop gives up, so an overload can never be hooked by
                // mistake.
                if (!f.Name.StartsWith("NativeMethodInfoPtr_MotivePass_") || f.FieldType != typeof(nint)) continue;
                if (ptrField != null) { ptrField = null; break; }
                ptrField = f;
            }
            if (ptrField == null) { Plugin.L.LogInfo("[LOADFIX] repeat checks: no direct hook (method not found), using the old way"); return false; }
            nint ptrPtr = (nint)ptrField.GetValue(null);
            if (ptrPtr == IntPtr.Zero) { Plugin.L.LogInfo("[LOADFIX] repeat checks: no direct hook (no method info), using the old way"); return false; }
            // The first word of the method info is the code address, and the detour is made on
            // that address.
            nint methodInfo = Marshal.ReadIntPtr(ptrPtr);
            if (methodInfo == IntPtr.Zero) { Plugin.L.LogInfo("[LOADFIX] repeat checks: no direct hook (no code address), using the old way"); return false; }
            // Kept in a static field so the delegate whose pointer native code calls is not
            // collected.
            detourFn = Question;
            Type nativeDetour = typeof(BepInEx.Unity.IL2CPP.IL2CPPChainloader).Assembly.GetType("BepInEx.Unity.IL2CPP.Hook.INativeDetour");
            MethodInfo create = null;
            if (nativeDetour != null)
                foreach (var m in nativeDetour.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    if (m.Name == "CreateAndApply" && m.IsGenericMethodDefinition && m.GetParameters().Length == 3) create = m;
            if (create == null) { Plugin.L.LogInfo("[LOADFIX] repeat checks: no direct hook (hook maker not found), using the old way"); return false; }
            // Reflection writes the out parameter, the callable original, back into the third slot
            // of this array.
            var feed = new object[] { methodInfo, detourFn, null };
            detour = create.MakeGenericMethod(typeof(MotivePassFn)).Invoke(null, feed);
            original = feed[2] as MotivePassFn;
            if (detour == null || original == null) { Plugin.L.LogWarning("[LOADFIX] repeat checks: direct hook not made, using the old way"); return false; }
            string test = SafeCall(ptrPtr, detour, original);
            if (test != null)
            {
                Plugin.L.LogWarning("[LOADFIX] repeat checks: direct hook taken off (" + test + "), using the old way");
                // Disposing the detour through reflection takes the hook off again; failures there
                // are ignored.
                try { detour.GetType().GetMethod("Dispose")?.Invoke(detour, null); } catch { }
                detour = null; original = null;
                return false;
            }
            directOn = true;
            Plugin.L.LogInfo("[LOADFIX] repeat checks: direct hook on");
            return true;
        }
        catch (Exception e) { Plugin.L.LogWarning("[LOADFIX] repeat checks: direct hook failed, using the old way: " + e.GetType().Name + " " + e.Message); directOn = false; return false; }
    }
    private delegate nint InvokeFn(nint method, nint obj, nint args, ref nint exc);

    // An IL2CPP method info is copied this far: the code address first, then what the runtime reads.
    private const int MethodInfoSize = 0x58;

    /// <summary>
    /// Prepares Original's way into the game's own check without passing through the hook again:
    /// the runtime's il2cpp_runtime_invoke from the game's native library, and a copy of the method
    /// info whose code address is the original code the detour handed back. Returns null when
    /// ready, else why not.
    /// </summary>
    private static string SafeCall(nint ptrPtr, object detour, MotivePassFn original)
    {
        if (!NativeLibrary.TryLoad("GameAssembly", typeof(RepeatChecks).Assembly, null, out nint game)
            || !NativeLibrary.TryGetExport(game, "il2cpp_runtime_invoke", out nint fn))
            return "no il2cpp_runtime_invoke";
        nint code = Marshal.GetFunctionPointerForDelegate(original);
        if (code == IntPtr.Zero) return "no original code";
        // 0x58 bytes are copied and the first word is replaced with the trampoline's address, so
        // invoking the copy runs the game's code without entering Question again.
        var bytes = new byte[MethodInfoSize];
        Marshal.Copy(ptrPtr, bytes, 0, MethodInfoSize);
        nint copy = Marshal.AllocHGlobal(MethodInfoSize);
        Marshal.Copy(bytes, 0, copy, MethodInfoSize);
        Marshal.WriteIntPtr(copy, code);
        invoke = Marshal.GetDelegateForFunctionPointer<InvokeFn>(fn);
        safeMethod = copy;
        return null;
    }

    private static byte Original(nint self, nint rulesRef, nint cit, nint scoreRef, out bool failed)
    {
        failed = false;
        // Three slots, one pointer each, for the by-ref rule list, the citizen and the by-ref
        // score, in the order the method takes them.
        if (argBuffer == IntPtr.Zero) argBuffer = Marshal.AllocHGlobal(3 * IntPtr.Size);
        Marshal.WriteIntPtr(argBuffer, 0, rulesRef);
        Marshal.WriteIntPtr(argBuffer, IntPtr.Size, cit);
        Marshal.WriteIntPtr(argBuffer, 2 * IntPtr.Size, scoreRef);
        nint exc = IntPtr.Zero;
        // The runtime returns the bool boxed, and sets exc instead of throwing when managed code
        // fails.
        nint box = invoke(safeMethod, self, argBuffer, ref exc);
        if (exc != IntPtr.Zero)
        {
            failed = true; errors++;
            // Only the first five failures are logged; later ones are only counted in errors.
            if (errorsLogged < 5) { errorsLogged++; string msg; try { msg = new Il2CppException(exc).Message; } catch { msg = "(no message)"; } Plugin.L.LogWarning("[LOADFIX] repeat checks: the game's own check failed, answered no as the game's patches do: " + msg); }
            return 0;
        }
        if (box == IntPtr.Zero) return 0;
        // The unboxed bool is read as one byte: zero is no, anything else is yes.
        return Marshal.ReadByte(IL2CPP.il2cpp_object_unbox(box));
    }
    private static bool directOn;

    private static bool OffMain => Thread.CurrentThread.ManagedThreadId != Plugin.MainThread;
    private static bool inPass;
    private static long started;
    private static long totalTicks;
    private static int passes, asked, remembered, differed;
    private static long allAsked, allRemembered, allDiffered;
    private const double SummarySeconds = 120.0;
    private static int arrivalPasses;
    private static double arrivalMs, arrivalLongest;
    private static long arrivalStamp;
    private static bool summaryDone = true;

    private static void Begin()
    {
        // Off the main thread no pass is opened, so Question and the Harmony pair fall through to
        // the game's check.
        if (OffMain) return;
        // Clearing here and in End keeps any answer from outliving the pass in which it was made.
        answers.Clear();
        asked = remembered = differed = 0;
        started = Stopwatch.GetTimestamp();
        inPass = true;
    }
    private static void End()
    {
        // Guards against an End with no matching Begin, for example one on another thread.
        if (OffMain || !inPass) return;
        inPass = false;
        long ticks = Stopwatch.GetTimestamp() - started;
        answers.Clear();
        totalTicks += ticks; passes++;
        allAsked += asked; allRemembered += remembered; allDiffered += differed;
        // Example: 2,500,000 ticks at a frequency of 10,000,000 gives 250 ms, just enough to be
        // recorded in Passes.
        double ms = ticks * 1000.0 / Stopwatch.Frequency;
        // The summary counts only the passes in the first two minutes after arriving at the city.
        double ago = Measure.SinceArrival();
        // Only passes made after loading, within 120 seconds of arrival, go into the summary
        // totals.
        if (Measure.Stage == null && ago > 0 && ago <= SummarySeconds)
        {
            arrivalPasses++; arrivalMs += ms;
            if (ms > arrivalLongest) arrivalLongest = ms;
        }
        if (ms >= 250)
        {
            string when = Measure.Stage != null ? "during the load" : $"{ago:0} s after arrival";
            string line = $"pass {passes}: {ms:0} ms, {when}, {asked} asked, {remembered} from memory, {(directOn ? "direct hook" : "old hook")}{(errors > 0 ? $", {errors} game errors answered no" : "")}, sample {(JobSample.SampledNow ? "used" : "not used")}{(Verify ? $", {differed} would have differed" : "")}";
            if (Passes.Count < 40) Passes.Add(line);
            // Passes of a second or more are also written to the log at once.
            if (ms >= 1000) Plugin.L.LogInfo("[LOADFIX] repeat checks, " + line);
        }
    }

    // When the timer of the first two minutes is reached, log what the check cost in all.
    internal static void Tick()
    {
        long arrived = Measure.ArrivedAt;
        // A new arrival stamp restarts the totals; a stamp of zero leaves summaryDone set, so
        // nothing is reported until an arrival happens.
        if (arrived != arrivalStamp)
        { arrivalStamp = arrived; arrivalPasses = 0; arrivalMs = arrivalLongest = 0; summaryDone = arrived == 0; return; }
        // The summary is written once per arrival, on the first tick at or after 120 seconds.
        if (summaryDone || Measure.SinceArrival() < SummarySeconds) return;
        summaryDone = true;
        Plugin.L.LogInfo($"[LOADFIX] side job check in the first {SummarySeconds:0} s after arrival: {arrivalPasses} passes, {arrivalMs / 1000:0.0} s in all, longest {arrivalLongest:0} ms ({(Plugin.RepeatFix.Active ? (directOn ? "direct hook" : "old hook") : "repeat checks off")})");
    }
    // The game's own answer, remembered per rule list and citizen during a pass.
    // If the method cannot be called, the answer is "no".
    private static byte Question(nint self, nint rulesRef, nint cit, nint scoreRef, nint method)
    {
        nint rBox = IntPtr.Zero; bool set = false, fails = false;
        try
        {
            // rulesRef is a by-ref argument, so the key uses the list object it points to, not the
            // reference slot.
            rBox = rulesRef != IntPtr.Zero ? Marshal.ReadIntPtr(rulesRef) : IntPtr.Zero;
            // Caching needs an open pass, non-null arguments, the fix active and the main thread;
            // otherwise the game's check simply runs.
            if (inPass && rBox != IntPtr.Zero && cit != IntPtr.Zero && scoreRef != IntPtr.Zero && Plugin.RepeatFix.Active && !OffMain)
            {
                asked++;
                if (answers.TryGetValue((rBox, cit), out var known))
                { remembered++; Marshal.WriteInt32(scoreRef, known.Item2); return known.Item1 ? (byte)1 : (byte)0; }
                set = true;
            }
        }
        catch { guarded++; set = false; }
        byte ans;
        // If the call itself throws, the answer is no, as when the game's check reports an
        // exception.
        try { ans = Original(self, rulesRef, cit, scoreRef, out fails); } catch { guarded++; return 0; }
        // Nothing is stored for ineligible calls or when the game's check failed, so a failure is
        // asked again next time.
        if (!set || fails) return ans;
        try
        {
            // Only remembered when the method left the rule list in place.
            if (Marshal.ReadIntPtr(rulesRef) == rBox)
                answers[(rBox, cit)] = (ans != 0, Marshal.ReadInt32(scoreRef));
        }
        catch { guarded++; }
        return ans;
    }

    // Answers from memory and skips the game's check when the same rules and citizen
    // were asked before in this pass.
    private static bool Before(ref Il2CppSystem.Collections.Generic.List<MotivePreset.ModifierRule> rules, Citizen cit, ref int score, ref bool __result)
    {
        // Returning true lets the game's check run; in verify mode it always runs so After can
        // compare.
        if (Verify || !inPass || rules == null || cit == null || !Plugin.RepeatFix.Active || OffMain) return true;
        asked++;
        // Returning false skips the game's check, with the remembered result and score put in
        // place.
        if (answers.TryGetValue((rules.Pointer, cit.Pointer), out var known)) { remembered++; __result = known.Item1; score = known.Item2; return false; }
        return true;
    }
    // Remembers the game's answer; in verify mode counts the remembered answers that
    // would have differed from it.
    private static void After(ref Il2CppSystem.Collections.Generic.List<MotivePreset.ModifierRule> rules, Citizen cit, ref int score, bool __result, bool __runOriginal)
    {
        // __runOriginal is false when Before already answered from memory, so there is nothing new
        // to store.
        if (!__runOriginal || !inPass || rules == null || cit == null || !Plugin.RepeatFix.Active || OffMain) return;
        var key = (rules.Pointer, cit.Pointer);
        if (Verify)
        {
            asked++;
            // In verify mode the first remembered answer is kept; a mismatch in either the result
            // or the score counts once in differed.
            if (answers.TryGetValue(key, out var known)) { remembered++; if (known.Item1 != __result || known.Item2 != score) differed++; return; }
        }
        answers[key] = (__result, score);
    }
}
