/*
 * Sets up the mod when BepInEx loads it. It checks for SOD Performance, registers every fix, reads
 * the config and attaches each allowed fix. The big-city play fixes are instead handed to
 * PlayGate, which attaches them per city. A Runner component then calls Tick every frame. Tick
 * runs the fixes' per-frame work, looks for SOD Performance every 5 seconds, and in measuring mode
 * writes reports and answers the Ctrl+Shift keys. NewLoad resets per-load state when a city load
 * begins. Keys finds Unity's legacy input by reflection, so the measuring keys need no direct
 * reference to it.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SoDLoadFix;

/// <summary>
/// Faster Loading: fixes for city loading and opt-in fixes for play in big cities,
/// each switched in the config. Fixes that SOD Performance also makes are left to it
/// when it is installed. Measuring mode times the loads and writes reports.
/// </summary>
[BepInPlugin("alnotra.sod.loadfix", "Faster Loading", VER)]
[BepInDependency("DensityMod", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BasePlugin
{
    public const string VER = "1.2.11";

    /// <summary>
    /// Set first in Load; every other method logs through it, so none of them may run before Load.
    /// </summary>
    internal static ManualLogSource L = null;
    /// <summary>
    /// Id of the managed thread that ran Load; Extras compares against it to hold back only
    /// main-thread calls.
    /// </summary>
    internal static int MainThread;
    /// <summary>
    /// The single Harmony instance; Compat.Apply and PlayGate unhook fixes through it.
    /// </summary>
    internal static Harmony H = null;
    internal static FixInfo FactFix = null, RoomFix = null, DensityFix = null, BreakerFix = null,
        RepeatFix = null;

    private static KeyCode compareKey;
    private static KeyCode reportKey;
    /// <summary>
    /// 150 s between rolling copies, the 2.5 minutes named in the messages.
    /// </summary>
    private const float LatestSeconds = 150f;
    /// <summary>
    /// 600 s after arrival, the ten-minute report.
    /// </summary>
    private const double AutoReportSeconds = 600d;

    public override void Load()
    {
        L = Log;
        MainThread = Environment.CurrentManagedThreadId;
        var h = H = new Harmony("alnotra.sod.loadfix");
        // Files are checked once, before any fix registers. Loaded plugins are checked here, again
        // on each load and every 5 seconds in Tick, so a SOD Performance that loads later still
        // gets its fixes.
        Compat.CheckFiles();
        Compat.CheckLoaded();
        if (Compat.Found)
            L.LogInfo($"[LOADFIX] SOD Performance found ({Compat.How}): the fixes both mods have are left to it");
        // One entry per fix; the second value names the SOD Performance fix it shares, if any.
        FactFix = Fixes.Add("fact index", null);
        RoomFix = Fixes.Add("room visibility memory", "RoomVisibilityCache");
        DensityFix = Fixes.Add("DensityMod only when needed", null);
        BreakerFix = Fixes.Add("breaker search", "breaker index");
        RepeatFix = Fixes.Add("repeat checks after arrival", null);
        // Left to SOD Performance when both are installed.
        bool Allowed(FixInfo i, bool configOn)
        {
            // A fix switched off in the config keeps its default Status "off in the config".
            if (!configOn) return false;
            if (Compat.Found && i.SharedWith != null)
            {
                // Marked overlapping before any attach, so the fix is never patched and
                // Compat.Apply skips it later.
                i.Overlap = true;
                i.Status = "left to SOD Performance (" + i.SharedWith + ")";
                return false;
            }
            return true;
        }
        // One failed attach must not stop the startup: the fix entry records why.
        void Try(FixInfo m, Action attach)
        {
            // On success the delegate itself sets Attached and Status, as the inline ones here do;
            // on failure both are overwritten below.
            try { attach(); }
            catch (Exception e)
            { m.Attached = false; m.Status = "off: could not attach: " + e.Message;
              L.LogWarning($"[LOADFIX] {m.Name} not attached: {e.GetType().Name} {e.Message}"); }
        }
        if (Allowed(FactFix, Config.Bind("Fixes", "FastFactLookup", true,
            "Find existing facts with an index instead of searching the whole list for every " +
            "new fact.").Value))
            Try(FactFix, () =>
            {
                // PatchClass records the patched method for Unhook; the cancel hook is recorded
                // through Patch.
                FactFix.PatchClass(h, typeof(FactLookup));
                // CasePanelController.OnCancelCustomFact may be missing; when it exists,
                // FactLookup.Cancelled runs after it.
                var cancel = AccessTools.Method(typeof(CasePanelController), "OnCancelCustomFact");
                if (cancel != null)
                    FactFix.Patch(h, cancel, postfix: AccessTools.Method(typeof(FactLookup), nameof(FactLookup.Cancelled)));
                // Set only after both patches, so a throw in either leaves Try to mark the fix
                // off.
                FactFix.Attached = true; FactFix.Status = "on";
            });
        // Read whether or not the fact fix attached; FactLookup reads it on its own.
        FactLookup.InPlay = Config.Bind("Fixes", "FactIndexInPlay", true,
            "Keep using the fact index after you arrive, not only while the city loads. The index " +
            "checks itself against the game's list before each use and starts over whenever a fact " +
            "was taken off it.").Value;
        // Diagnostics for the load reports.
        h.PatchAll(typeof(LoadReport));
        // The diagnostic patches belong to no FixInfo, so Unhook and Compat.Apply never take them
        // off.
        h.PatchAll(typeof(Measure.StageWatch));
        if (Allowed(RoomFix, Config.Bind("Fixes", "RememberRoomData", true,
            "Keep the room visibility data the game works out on the first load of a city, " +
            "and reuse it on later loads of that same city file.").Value))
            Try(RoomFix, () =>
            {
                // Attached and Status are set after PatchClass, so a throw there leaves the fix
                // off.
                RoomFix.PatchClass(h, typeof(RoomCache)); RoomFix.Attached = true; RoomFix.Status = "on";
            });
        FullRoomSave.Enabled = Config.Bind("Fixes", "KeepWholeCityRoomData", true,
            "Once the game has finished working out room visibility in the background after you " +
            "arrive, keep the data for every room of the city, not only the ones worked out " +
            "while loading. Collected a slice per frame, written on another thread.").Value;
        TreeCheck.Enabled = Config.Bind("Debug", "CheckRoomData", false,
            "After a load, check the fact list, write a fingerprint of every room's visibility " +
            "data and every camera's view so that two loads can be compared, and log how far the " +
            "game's background work on rooms has come. Adds about 5 seconds to a load.").Value;
        if (Allowed(DensityFix, Config.Bind("Fixes", "DensityModOnlyWhenNeeded", true,
            "When DensityMod is installed, let its per-frame city tile search run only while a new " +
            "city's density is being decided.").Value))
            Try(DensityFix, () => DensitySkip.Apply(h));
        if (Allowed(BreakerFix, Config.Bind("Fixes", "FastBreakerSearch", true,
            "Skip the search through every object in the city when an address or floor looks for " +
            "a breaker that does not exist yet.").Value))
            Try(BreakerFix, () => { Breakers.Apply(h, BreakerFix); BreakerFix.Attached = true;
                                    BreakerFix.Status = "on"; });
        // Both follow the debug switch, so they must come after TreeCheck.Enabled is read.
        Breakers.Audit = TreeCheck.Enabled;
        RepeatChecks.Verify = TreeCheck.Enabled;
        // Test switch, off by default.
        RepeatChecks.Direct = Config.Bind("Fixes", "FastRepeatChecks", false,
            "Test only, leave off: catch the repeat checks right at the game's own entry point. It " +
            "costs much less per check, but it has crashed big city loads. Off uses the older, " +
            "slower way, which is safe.").Value;
        if (Allowed(RepeatFix, Config.Bind("Fixes", "RememberRepeatChecks", true,
            "Right after you arrive in a city, answer the questions the game repeats many times " +
            "from memory, so the game settles sooner. The memory is cleared after every pass.").Value))
            Try(RepeatFix, () => RepeatChecks.Apply(h));
        if (TreeCheck.Enabled)
            h.PatchAll(typeof(BackgroundWatch));
        // Fixes for play in big cities. The far movement, decision and room content fixes
        // hook in only from a set number of citizens.
        FarMovement.Fix = Fixes.Add("far movement spread", "StaggerFarMovement");
        AiBudget.Fix = Fixes.Add("citizen decision budget", "FrameBudgetMs");
        RoomLoading.Fix = Fixes.Add("room content nearest first", "SmoothRoomContentLoading");
        Extras.Occlusion = Fixes.Add("sound occlusion one frame later", "sound occlusion");
        Extras.Traces = Fixes.Add("no stack traces on log messages", "stack traces");
        Extras.Shadows = Fixes.Add("lamp shadow distance", "DistanceScale");
        // Negative values become 0, and since a citizen count is never negative, every city then
        // counts as big.
        PlayGate.FromCitizens = Math.Max(0, Config.Bind("Play", "PlayFixesFromCitizens", 1000,
            "The far movement, decision and room content fixes only hook into the game in cities " +
            "with at least this many citizens. Smaller cities do not gain from them. 0 uses them " +
            "in every city.").Value);
        // Play fixes are only queued here. PlayGate.Arrive attaches or unhooks them per city with
        // its own error handling, so Try is not used.
        if (Allowed(FarMovement.Fix, Config.Bind("Play", "SpreadFarMovement", true,
            "Move the citizens nobody can see a few at a time instead of whole groups in one " +
            "frame. Each citizen still moves as often as in the game.").Value))
            PlayGate.Want(FarMovement.Fix, () => FarMovement.Attach(h));
        AiBudget.BudgetMs = Config.Bind("Play", "DecisionBudgetMs", 3f,
            "Time per frame for citizen decisions, in milliseconds. At least one decision is made every frame.").Value;
        AiBudget.MaxScale = Config.Bind("Play", "DecisionMaxScale", 1.5f,
            "Never more decisions per frame than this many times the game's own number. 1 means never more " +
            "than the game, only fewer when a frame is slow.").Value;
        // With a budget of 0 or less the decision fix is never queued, even when switched on; its
        // Status stays at the config default.
        if (Allowed(AiBudget.Fix, Config.Bind("Play", "DecisionTimeBudget", true,
            "Work through the citizens waiting for a decision for a set time each frame instead of a set " +
            "number. Nobody is skipped; what does not fit waits for the next frame, as in the game.").Value) &&
            AiBudget.BudgetMs > 0)
            PlayGate.Want(AiBudget.Fix, () => AiBudget.Attach(h));
        RoomLoading.BudgetMs = Config.Bind("Play", "RoomBudgetMs", 3f,
            "Time per frame for loading the contents of rooms that are not needed at once, in milliseconds. " +
            "At least one room per frame.").Value;
        RoomLoading.MaxDelayMs = Config.Bind("Play", "RoomMaxDelayMs", 200f,
            "Rooms that waited longer than this for their contents go before the others, in milliseconds.").Value;
        RoomLoading.NearMetres = Config.Bind("Play", "RoomNearMetres", 8f,
            "Rooms closer than this get their contents first.").Value;
        if (Allowed(RoomLoading.Fix, Config.Bind("Play", "SmoothRoomContent", true,
            "Load the contents of the rooms the game puts on its waiting list nearest first, for a set " +
            "time per frame, with a time limit per room.").Value))
            PlayGate.Want(RoomLoading.Fix, () => RoomLoading.Attach(h));
        // Occlusion and traces attach at once rather than through PlayGate, so they apply in
        // cities of any size.
        if (Allowed(Extras.Occlusion, Config.Bind("Play", "SoundOcclusionNextFrame", true,
            "Work out how muffled the looping sounds are one frame after a room change instead of in the " +
            "same frame.").Value))
            Try(Extras.Occlusion, () => Extras.AttachOcclusion(h));
        if (Allowed(Extras.Traces, Config.Bind("Play", "SkipLogStackTraces", true,
            "Do not work out a stack trace for every plain log message and warning. Errors keep theirs.").Value))
            Try(Extras.Traces, Extras.AttachTraces);
        // Side jobs: look through a random sample of citizens instead of the whole city. Off by
        // default: the jobs picked change.
        JobSample.Fix = Fixes.Add("side job candidate sample", null);
        // Sizes below 200 are raised to 200.
        JobSample.Size = Math.Max(200, Config.Bind("Play", "SideJobSampleSize", 1500,
            "How many citizens the side job check looks through for who a job could be about, when the " +
            "city has more.").Value);
        if (Allowed(JobSample.Fix, Config.Bind("Play", "SampleSideJobCandidates", false,
            "Big cities: let the side job check look through a random sample of citizens for who a job " +
            "could be about, instead of the whole city for every possible poster. Every pick still " +
            "follows the game's rules, but which citizens jobs are about changes, so this is off by " +
            "default.").Value))
            Try(JobSample.Fix, () => JobSample.Attach(h));
        // The lamp shadow fix is attached when its scale is not 1 or when measuring.
        Extras.ShadowScale = Math.Max(0.05f, Config.Bind("Play", "LampShadowDistanceScale", 1f,
            "Lamps fade out their shadows at this share of the game's distance. 1 keeps the game's " +
            "look; 0.5 fades them at half the distance.").Value);
        Measure.Enabled = Config.Bind("Measure", "Enabled", false,
            "Measuring mode: time every load stage, keep frame times in play, and time the parts of the game " +
            "suspected of causing stutters. Writes reports to BepInEx/SoDLoadFix on its own. The compare and " +
            "report keys and the Quick Menu entries work only in this mode.").Value;
        compareKey = Config.Bind("Measure", "CompareKey2", KeyCode.Z,
            "Held with Ctrl and Shift: switch all fixes of this mod off and on again, to compare with the game as it is.").Value;
        reportKey = Config.Bind("Measure", "ReportKey2", KeyCode.X,
            "Held with Ctrl and Shift: write a report to BepInEx/SoDLoadFix. Its numbers start over after each report. " +
            "Reports are also written 10 minutes after arrival, on leaving the city and when the game closes, and the " +
            "Quick Menu has both entries.").Value;
        // Attached when the scale is not 1, or when measuring so lights are counted. Passing true
        // skips the config check but keeps the SOD Performance rule.
        if (Extras.ShadowScale != 1f || Measure.Enabled) { if (Allowed(Extras.Shadows, true)) Try(Extras.Shadows, () => Extras.AttachShadows(h)); }
        if (Measure.Enabled)
        {
            Measure.Attach(h);
            LogWatch.Start();
        }
        if (Measure.Enabled) Interiors.AttachTimers(h); // times the parts suspected of causing stutters
        int w = Config.Bind("Big cities", "InteriorThreads", -1,
            "Worker threads for furnishing rooms while a new city is created. -1 = this machine's cores minus " +
            "one (at most 16), 0 = the game's own number. Only used in that loading stage.").Value;
        // A negative setting uses cores minus one, clamped to 0 to 16: 8 cores give 7 and 1 core
        // gives 0. A value set by hand is capped at 32.
        InteriorThreads.Wanted = w < 0 ? Math.Max(0, Math.Min(16, Environment.ProcessorCount - 1)) : Math.Min(w, 32);
        // Kept within 0 to 1; 0.25 keeps one loose object in four.
        LightInteriors.Keep = Math.Max(0f, Math.Min(1f, Config.Bind("Big cities", "LighterInteriorsKeep", 0.25f,
            "With LighterInteriors on: the share of loose objects an empty address keeps. 0.25 keeps one in four.").Value));
        // Lighter interiors has no FixInfo, so a failed attach is only logged and Fixes.Summary
        // leaves it out.
        if (Config.Bind("Big cities", "LighterInteriors", false,
            "Generating a new city only: in flats and other addresses where nobody lives or works, place only part of the loose " +
            "objects the game scatters there. Furniture and anything that belongs to someone stays. Saves time and memory in very big cities; " +
            "the city looks a little emptier. Off by default.").Value)
            try { LightInteriors.Attach(h); } catch (Exception e) { L.LogWarning("[LOADFIX] lighter interiors not attached: " + e.Message); }
        // Added last, once every fix entry and setting is in place; its Update drives Tick from
        // then on.
        AddComponent<Runner>();
        // In measuring mode a process-exit hook also writes the last report.
        if (Measure.Enabled) HookExit();
        L.LogInfo($"Faster Loading {VER} loaded; {Fixes.Summary()}");
    }

    /// <summary>
    /// Time of the next SOD Performance check; 0 makes the first frame check.
    /// </summary>
    private static float nextCompat = 0f;

    internal static void NewLoad()
    {
        // A new load ends the measuring numbers of the last one.
        if (Measure.Enabled && Measure.Dirty) WriteReport("a new city load began");
        // Lets the ten-minute report fire again for this load.
        autoDone = false;
        // The resets share one try, so one that throws skips the rest after it and logs once.
        try
        {
            FarMovement.Reset();
            RoomLoading.Reset();
            Extras.Reset();
            FullRoomSave.Reset();
        }
        catch (Exception e) { L.LogWarning("[LOADFIX] reset: " + e.Message); }
        // New load: is SOD Performance along? If so the fixes it adds are its.
        Compat.CheckLoaded();
        // Apply runs again on each load; fixes already overlapping are skipped inside it.
        if (Compat.Found) Compat.Apply(H);
        // Measuring: time the mods.
        if (Measure.Enabled) Measure.TimeMods(H);
        if (Measure.Enabled) { Interiors.AttachTimers(H); Interiors.TimeModHooks(H); }
    }

    private static bool wasInGame = false;
    /// <summary>The report 10 minutes after arrival was written for this load.</summary>
    private static bool autoDone = false;
    private static bool keysLogged = false;
    private static float nextLatest = LatestSeconds;        // rolling latest.txt copy every 2.5 minutes
    /// <summary>
    /// -1 means no second switch check is due.
    /// </summary>
    private static float checkAgainAt = -1f;

    internal static void Tick()
    {
        Measure.Frame();              // per frame diagnostics for the next load report
        Extras.Tick();
        FullRoomSave.Tick();          // keeps the whole city's room visibility data once the game has filled it
        Measure.RouteWatch();
        RepeatChecks.Tick();          // the same questions' memory, cleared each pass
        // Polling stops once SOD Performance is found; the 5-second gap keeps the plugin and
        // assembly scan off most frames.
        if (Time.unscaledTime >= nextCompat && !Compat.Found)
        {
            nextCompat = Time.unscaledTime + 5;
            Compat.CheckLoaded();
            if (Compat.Found) Compat.Apply(H);
        }
        // Runs the delayed check once and then disarms it.
        if (checkAgainAt > 0 && Time.unscaledTime >= checkAgainAt) { checkAgainAt = -1; SwitchCheck("5 s later"); }

        // Automatic reports: 10 minutes after arrival, on leaving the city and once the arrival settled.
        if (!Measure.Enabled) return;
        var ss = SessionData.Instance;
        bool inGame = ss != null && ss.startedGame;
        // Going from in game to not in game counts as leaving; a report is written only if
        // measuring has unsaved numbers.
        if (wasInGame && !inGame && Measure.Dirty) WriteReport("left the city");
        wasInGame = inGame;
        // autoDone lets this fire once per load; NewLoad clears it.
        if (inGame && !autoDone && Measure.SinceArrival() >= AutoReportSeconds) { autoDone = true; WriteReport("10 minutes after arrival"); }
        if (Measure.JustSettled) { Measure.JustSettled = false; WriteReport("the arrival settled"); }

        // Rolling latest.txt copy every 2.5 minutes in the city.
        float now = Time.unscaledTime;
        // nextLatest starts at 150, so the first copy comes once unscaled time passes 150 s while
        // in the city, then 150 s after each copy.
        if (inGame && now >= nextLatest)
        {
            nextLatest = now + LatestSeconds;
            try { Measure.WriteLatest("rolling copy, every 2.5 minutes in the city"); }
            catch (Exception e) { L.LogWarning("[LOADFIX] rolling report: " + e.Message); }
        }

        // Ready finds the input methods once; without them the keys are skipped, but the rest of
        // Tick has already run.
        if (!Keys.Ready) return;
        if (!keysLogged)
        {
            keysLogged = true;
            L.LogInfo($"[LOADFIX] key: keyboard ready, compare Ctrl+Shift+{compareKey}, report Ctrl+Shift+{reportKey}");
        }
        bool cmpDown = Keys.Down(compareKey);
        bool repDown = Keys.Down(reportKey);
        // Logged only when a key goes down, and with its Ctrl and Shift state even when one is
        // missing, so a wrong combination shows in the log.
        if (!cmpDown && !repDown) return;

        bool ctrl = Keys.Held(KeyCode.LeftControl) || Keys.Held(KeyCode.RightControl);
        bool shift = Keys.Held(KeyCode.LeftShift) || Keys.Held(KeyCode.RightShift);
        L.LogInfo($"[LOADFIX] key: {(cmpDown ? compareKey : reportKey)} pressed, Ctrl {(ctrl ? "held" : "not held")}, Shift {(shift ? "held" : "not held")}");
        if (!ctrl || !shift) return;
        // Both keys in one frame do both actions, switch first.
        if (cmpDown) SwitchFixes("key");
        if (repDown) WriteReport("key");
    }

    /// <summary>Turns every fix off, or back on.</summary>
    internal static void SwitchFixes(string from)
    {
        // Flipping Fixes.On turns every FixInfo.Active off or on at once; the patches stay in
        // place.
        Fixes.On = !Fixes.On;
        string s = Fixes.On ? "Faster Loading: fixes ON" : "Faster Loading: fixes OFF (game as it is)";
        L.LogInfo($"[LOADFIX] {s} (from {from})");
        Note(s);
        SwitchCheck("at the switch");
        // Tick runs SwitchCheck once more when unscaled time reaches this.
        checkAgainAt = Time.unscaledTime + 5; // checked once more 5 seconds later
    }

    /// <summary>Logs the state of the parts the fixes touch, and puts back per-frame counts left at 0.</summary>
    internal static void SwitchCheck(string when)
    {
        var parts = new System.Collections.Generic.List<string>();
        // Each part runs in its own try, so a failing read adds only its name and exception type.
        void Part(string name, Func<string> read) { try { parts.Add(read()); } catch (Exception e) { parts.Add(name + ": " + e.GetType().Name); } }
        Part("decisions", () => { var cb = CitizenBehaviour.Instance;
            if (cb == null) return "no citizen controller";
            int n = cb.AITicksPerFrame;
            // A count of 0 or less is put back to AiBudget.GameValue when that is above 0;
            // otherwise it is only reported.
            if (n <= 0 && AiBudget.GameValue > 0) { cb.AITicksPerFrame = AiBudget.GameValue;
                return $"citizen decisions per frame {n}, put back to {AiBudget.GameValue}"; }
            return $"citizen decisions per frame {n}"; });
        Part("rooms", () => { var oc = ObjectPoolingController.Instance;
            if (oc == null) return "no object controller";
            int n = oc.roomsLoadedPerFrame;
            string q = $", {(oc.roomStuffQueuedToLoad?.Count ?? 0)} rooms waiting";
            // Same rule for rooms per frame, using RoomLoading.GameValue; the waiting count is
            // added either way.
            if (n <= 0 && RoomLoading.GameValue > 0) { oc.roomsLoadedPerFrame = RoomLoading.GameValue;
                return $"rooms per frame {n}, put back to {RoomLoading.GameValue}{q}"; }
            return $"rooms per frame {n}{q}"; });
        Part("far movement", () => $"{FarMovement.Waiting} far moves waiting");
        Part("objects", Breakers.Settle);
        Part("facts", FactLookup.Settle);
        Part("interaction", () => { var ic = InteractionController.Instance;
            if (ic == null) return "no interaction controller";
            var locked = ic.lockedInInteraction;
            return $"interaction mode {ic.interactionMode}, dialog {ic.dialogMode}, locked in {(locked != null ? locked.name : "nothing")}, action running {ic.activeInteractionAction}, looking at something {ic.lookingAtInteractable}"; });
        Part("input", () => { var inp = InputController.Instance;
            return inp == null ? "no input controller" : $"input {inp.enableInput}"; });
        Part("player", () => { var pl = Player.Instance;
            return pl == null ? "no player" : $"player transition {pl.transitionActive}, knocked out {pl.playerKOInProgress}"; });
        L.LogInfo($"[LOADFIX] switch check ({when}, fixes {(Fixes.On ? "on" : "off")}): {string.Join("; ", parts)}");
    }

    /// <summary>Writes a measuring report; reports from the key or the Quick Menu also show a note.</summary>
    internal static void WriteReport(string why)
    {
        try
        {
            var p = Measure.Write(why);
            L.LogInfo($"[LOADFIX] report written ({why}): {p}");
            // Only the key and Quick Menu reasons show an in-game note; automatic reports are only
            // logged.
            if (why == "key" || why == "Quick Menu") Note("Faster Loading: report written to BepInEx/SoDLoadFix");
        }
        catch (Exception e) { L.LogWarning("[LOADFIX] report: " + e); }
    }

    private static void Note(string text)
    {
        // In game message line.
        try
        {
            // Before the interface exists, the note is only logged.
            var ic = InterfaceController.Instance;
            if (ic == null) { L.LogInfo("[LOADFIX] message not shown: no interface yet"); return; }
            ic.NewGameMessage(InterfaceController.GameMessageType.Standard, 0, text, InterfaceControls.Icon.ZeroEvidence,
                null, false, default, -1, 0f);
        }
        catch (Exception e) { L.LogWarning("[LOADFIX] message not shown: " + e.GetType().Name + " " + e.Message); }
    }

    /// <summary>Called when the game is closing: writes the last report if measuring has unsaved numbers.</summary>
    internal static void Quitting(string how = "game closed")
    {
        // Runs from both OnApplicationQuit and OnDestroy; each writes only while Measure.Dirty is
        // set.
        if (Measure.Enabled && Measure.Dirty) WriteReport(how);
    }

    /// <summary>Writes the last report at process exit too; registered once.</summary>
    private static bool exitHooked = false;
    internal static void HookExit()
    {
        // The handler is added only once, however often HookExit is called.
        if (exitHooked) return;
        exitHooked = true;
        // Uses WriteLastAtExit rather than WriteReport and swallows every exception inside the
        // handler.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { if (Measure.Enabled && Measure.Dirty) Measure.WriteLastAtExit(); } catch { } };
    }
}

/// <summary>
/// Small runtime component: runs the plugin's per frame work and reports when the game closes.
/// </summary>
public class Runner : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop creates the managed wrapper through this pointer constructor.
    /// </summary>
    public Runner(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        // One try around the whole frame's work, so an exception ends this frame's Tick early but
        // not later frames.
        try { Plugin.Tick(); } catch (Exception e) { Plugin.L.LogWarning("[LOADFIX] " + e.Message); }
    }

    private void OnApplicationQuit()
    {
        try { Plugin.Quitting(); } catch (Exception e) { Plugin.L.LogWarning("[LOADFIX] " + e.Message); }
    }

    private void OnDestroy()
    {
        try { Plugin.Quitting("our component was removed (game closing)"); } catch { }
    }
}

/// <summary>
/// Keyboard input through UnityEngine.Input, found by reflection the first time it is
/// needed. When it cannot be found, only the measuring keys do nothing.
/// </summary>
internal static class Keys
{
    private static Func<KeyCode, bool> down = null, held = null;
    private static bool tried = false;

    internal static bool Ready
    {
        get
        {
            // The lookup runs only on the first call; later calls only report whether it found the
            // methods.
            if (tried) return down != null;
            tried = true;
            try
            {
                // Look in UnityEngine.InputLegacyModule first, then in every loaded assembly.
                Type? t = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule")
                    ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("UnityEngine.Input")).FirstOrDefault(x => x != null);
                // GetKeyDown is true only in the frame a key goes down, GetKey for as long as it
                // is held.
                var down = t?.GetMethod("GetKeyDown", new[] { typeof(KeyCode) });
                var held = t?.GetMethod("GetKey", new[] { typeof(KeyCode) });
                if (down != null && held != null)
                {
                    // The static methods are bound into delegates, so later key checks skip
                    // reflection.
                    Keys.down = (Func<KeyCode, bool>)Delegate.CreateDelegate(typeof(Func<KeyCode, bool>), down);
                    Keys.held = (Func<KeyCode, bool>)Delegate.CreateDelegate(typeof(Func<KeyCode, bool>), held);
                }
                else Plugin.L.LogWarning("[LOADFIX] keyboard not found, the measuring keys do nothing");
            }
            catch (Exception e) { Plugin.L.LogWarning("[LOADFIX] keyboard: " + e.Message); }
            return down != null;
        }
    }

    /// <summary>
    /// Call only after Ready has returned true; before that the delegate is null.
    /// </summary>
    internal static bool Down(KeyCode k) => down(k);
    internal static bool Held(KeyCode k) => held(k);
}
