using System;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace SoDLoadFix
{
    // The game works off its to-do list of decisions with an allowance of decisions a frame.
    // This works the list itself instead: the allowance scaled by the time multiplier, allowed
    // to grow up to MaxScale times that while the frame's time budget lasts.
    internal static class AiBudget
    {
        internal static FixInfo Fix;
        internal static float BudgetMs = 3f;     // Time the decisions are allowed a frame
        internal static float MaxScale = 2f;     // The most the allowance grows to

        static int lastDone, savedPerFrame = -1;
        static long frames, ticks, cutShort, capped;
        internal static int GameValue = -1;      // The game's own allowance, reported with the results

        internal static void Attach(Harmony h)
        {
            string why = Fixes.Missing(
                (typeof(CitizenBehaviour), "Update", null),
                (typeof(CitizenBehaviour), "updateList", null),
                (typeof(CitizenBehaviour), "AITicksPerFrame", null),
                (typeof(CitizenBehaviour), "executionsThisFrame", null),
                (typeof(NewAIController), "AITick", new[] { typeof(bool), typeof(bool) }),
                (typeof(SessionData), "currentTimeMultiplier", null));
            if (why != null)
            {
                Fix.Status = "off: the game has no " + why;
                Plugin.L.LogWarning("[LOADFIX] citizen decision budget off: the game has no " + why);
                return;
            }
            Fix.Patch(h, AccessTools.Method(typeof(CitizenBehaviour), "Update"),
                prefix: AccessTools.Method(typeof(AiBudget), nameof(Prefix)),
                finalizer: AccessTools.Method(typeof(AiBudget), nameof(Finalizer)));
            Fix.Attached = true;
            Fix.Status = "on";
        }

        static void Prefix(CitizenBehaviour __instance)
        {
            // Cleared first, so an early return leaves the finalizer nothing to put back.
            savedPerFrame = -1;
            if (!Fix.Active) return;
            try
            {
                // Only during play: the game's own allowance rules while the city is being left
                // or saved.
                SessionData s = SessionData.Instance;
                if (s == null || !s.play) return;
                var decisions = __instance.updateList;
                if (decisions == null || decisions.Count == 0) return;
                int n = __instance.AITicksPerFrame;
                // Only a positive value is kept as the game's allowance.
                if (n > 0) GameValue = n;
                // The allowance follows game speed: 4 a frame at a multiplier of 2.5 gives 10.
                int game = Mathf.RoundToInt(n * s.currentTimeMultiplier);
                // Zero or less leaves the frame to the game.
                if (game <= 0) return;
                // With game at 10 and MaxScale at 2, the cap is 20. The Max keeps the cap at least
                // the allowance when MaxScale is below 1.
                int cap = Mathf.Max(game, (int)System.Math.Ceiling(game * MaxScale));
                // Fast play, or a backlog of more than eight allowances (over 80 waiting at game
                // 10), works the full allowance before time can stop it. Otherwise the least is
                // one decision.
                int floor = s.currentTimeMultiplier > 1.5f || decisions.Count > game * 8 ? game : 1;
                // The budget in stopwatch ticks: 3 ms at 10,000,000 ticks a second is 30,000.
                long stop = (long)(BudgetMs * Stopwatch.Frequency / 1000d);
                long now = Stopwatch.GetTimestamp();
                int done = 0;
                while (decisions.Count > 0 && done < cap)
                {
                    if (done >= floor && Stopwatch.GetTimestamp() - now >= stop)
                    {
                        // Running out of time after the allowance is done is not counted as cut
                        // short.
                        if (done >= game) break;
                        cutShort++;
                        break;
                    }
                    var d = decisions[0];
                    if (d != null) d.AITick(false, false);
                    // The decision may already have removed itself from the list; then the next one
                    // waiting is first and stays.
                    if (decisions.Count > 0 && decisions[0]?.Pointer == d?.Pointer) decisions.RemoveAt(0);
                    done++;
                }
                if (done >= cap && decisions.Count > 0) capped++;
                ticks += done;
                frames++;
                // Saved only once the loop has finished, so the finalizer restores only what was
                // changed.
                savedPerFrame = n;
                // With the allowance at zero, the game's Update works no decisions of its own this
                // frame.
                __instance.AITicksPerFrame = 0;
                __instance.executionsThisFrame = lastDone = done;
            }
            catch (Exception ex)
            {
                Fix.Status = "off after an error: " + ex.Message;
                Fix.Overlap = true;
                Plugin.L.LogWarning("[LOADFIX] citizen decision budget turned itself off: " + ex);
            }
        }

        static void Finalizer(CitizenBehaviour __instance)
        {
            if (savedPerFrame < 0) return;
            // This runs after the game's Update, even when it throws, so the game's allowance is
            // always put back.
            __instance.AITicksPerFrame = savedPerFrame;
            savedPerFrame = -1;
            try
            {
                // Written again so that the game reports the decisions worked here.
                __instance.executionsThisFrame = lastDone;
            }
            catch { }
        }

        internal static string Summary() => frames == 0 ? "decision budget: not used yet"
            : $"decision budget: {(double)ticks / frames:0.0} decisions per frame on average, "
              + $"cut short by time in {cutShort} frames, held at the cap in {capped}";
    }
}
