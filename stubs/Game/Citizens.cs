// Stand-in for the game's citizens: actors with a movement component in one of five groups,
// their decisions and movement rounds, routes with their caches, and the side job check.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using IL = Il2CppSystem.Collections.Generic;

public class Actor : UnityEngine.Object
{
    protected override int NativeSize => 232;
    private const int VisibleAt = 39, AiAt = 224;
    private NewAIController controller;
    internal NewRoom currentRoom;

    public NewAIController ai
    {
        get => controller;
        set { controller = value; Marshal.WriteIntPtr(Pointer, AiAt, value?.Pointer ?? IntPtr.Zero); }
    }

    public bool visible
    {
        get => Marshal.ReadByte(Pointer, VisibleAt) != 0;
        set => Marshal.WriteByte(Pointer, VisibleAt, value ? (byte)1 : (byte)0);
    }

    internal void MoveTo(NewRoom room)
    {
        currentRoom?.occupants.Remove((Citizen)this);
        currentRoom = room;
        room.occupants.Add((Citizen)this);
    }
}

public class Human : Actor
{
    public int humanID;
    internal NewAddress home;
    internal Company job;
    internal Evidence evidence;
    internal int[] traits;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetJob(Company newJob)
    {
        job = newJob;
        newJob.employees.Add(this);
    }

    /// <summary>A trait, as it shows in the citizen's life: what they are, and who they live with.</summary>
    internal int Trait(int i) => traits[i] + (home != null ? home.inhabitants.Count : 0) - (job != null ? 1 : 0);
}

public class Citizen : Human { }

public class NewAIController : Behaviour
{
    public enum AITickRate { veryLow, low, medium, high, veryHigh }

    protected override int NativeSize => 864;
    private const int TickRateAt = 856;
    internal Citizen human;
    internal List<NewRoom> path;
    internal int step, decisions;
    internal bool queued;

    public AITickRate tickRate
    {
        get => (AITickRate)Marshal.ReadInt32(Pointer, TickRateAt);
        set => Marshal.WriteInt32(Pointer, TickRateAt, (int)value);
    }

    /// <summary>How many movement rounds apart a citizen out of view moves in each group.</summary>
    internal static int Period(AITickRate rate) => rate switch
    {
        AITickRate.veryLow => 17,
        AITickRate.low => 11,
        AITickRate.medium => 5,
        AITickRate.high => 2,
        _ => 1
    };

    /// <summary>A step along the route; with no route left, the citizen waits for a decision.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FrequentUpdate()
    {
        CitizenBehaviour.Instance.updates++;
        if (path != null && step < path.Count) { human.MoveTo(path[step++]); return; }
        if (queued) return;
        queued = true;
        CitizenBehaviour.Instance.updateList.Add(this);
    }

    /// <summary>A decision: where to go next, and who was met here. It takes itself off the to-do list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AITick(bool forceNewGoal, bool ignoreRepeats)
    {
        queued = false;
        CitizenBehaviour.Instance.updateList.Remove(this);
        CitizenBehaviour.Instance.decisions++;
        var h = human;
        var here = h.currentRoom;
        foreach (var other in here.occupants)
        {
            if (other == h) continue;
            EvidenceCreator.Instance.CreateFact("Met", h.evidence, other.evidence);
            break;
        }
        NewRoom goal;
        if (here.address != h.home)
        {
            goal = h.home.rooms[0];
            h.home.GetBreakerDoors();
        }
        else if (h.job != null) goal = h.job.address.rooms[decisions % h.job.address.rooms.Count];
        else
        {
            var tiles = CityData.Instance.cityTiles;
            goal = tiles[(h.humanID * 7 + decisions) % tiles.Count].street;
        }
        decisions++;
        path = PathFinder.Instance.GetPath(here, goal);
        step = 0;
    }
}

public class CitizenBehaviour : MonoBehaviour
{
    public static CitizenBehaviour Instance;
    public int AITicksPerFrame = 12;
    public int executionsThisFrame, frequentTickCounter, aiTickBacklog;
    public int loadCitizensPerFrame = 20;
    public IL.List<NewAIController> updateList = new();
    public IL.List<SceneRecorder> sceneRecorders = new();
    private const float RoundSeconds = 0.2f;
    internal long rounds, updates, decisions;
    internal int nearPlayer;
    private float nextRound;

    public CitizenBehaviour() => Instance = this;

    /// <summary>Works the waiting decisions, a set number a frame scaled by game speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!Game.InPlay) return;
        GameWorldCheck();
        int n = Mathf.RoundToInt(AITicksPerFrame * SessionData.Instance.currentTimeMultiplier);
        int done = 0;
        while (done < n && updateList.Count > 0)
        {
            updateList[0].AITick(false, false);
            done++;
        }
        executionsThisFrame = done;
        aiTickBacklog = updateList.Count;
    }

    /// <summary>
    /// A movement round every so often: citizens in view move every round, the others by their
    /// group's period, counted from this round's counter and their id. Then who is in view is
    /// worked out again.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (!Game.InPlay) return;
        SeeAround();
        if (Time.unscaledTime < nextRound) return;
        nextRound = Time.unscaledTime + RoundSeconds;
        int counter = frequentTickCounter;
        var all = CityData.Instance.citizenDirectory;
        for (int i = 0; i < all.Count; i++)
        {
            var c = all[i];
            var ai = c.ai;
            if (ai == null || !ai.enabled) continue;
            if (c.visible || (counter + c.humanID) % NewAIController.Period(ai.tickRate) == 0) ai.FrequentUpdate();
        }
        frequentTickCounter++;
        rounds++;
    }

    /// <summary>Who stands where the player can see them now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameWorldCheck()
    {
        var here = Player.Instance.currentRoom;
        nearPlayer = here != null ? here.occupants.Count : 0;
    }

    // Citizens in the player's room and the rooms next to it are in view; a few more a frame.
    private void SeeAround()
    {
        var here = Player.Instance.currentRoom;
        if (here == null) return;
        var near = new HashSet<NewRoom> { here };
        foreach (var d in here.doors) near.Add(d.Other(here));
        var seen = CityData.Instance.visibleActors;
        for (int i = seen.Count - 1; i >= 0; i--)
        {
            if (near.Contains(seen[i].currentRoom)) continue;
            seen[i].visible = false;
            seen.RemoveAt(i);
        }
        int added = 0;
        foreach (var room in near)
            foreach (var c in room.occupants)
            {
                if (c.visible || added >= loadCitizensPerFrame) continue;
                c.visible = true;
                seen.Add(c);
                added++;
            }
    }
}

public class PathFinder : MonoBehaviour
{
    public static PathFinder Instance;
    public IL.Dictionary<long, List<NewRoom>> gameLocationRoutes = new(), internalRoutes = new();
    public long totalPathCalls, calculatedRoomRoutes, returnedCachedRoomRoutes, calculatedInternalRoutes;

    public PathFinder() => Instance = this;

    /// <summary>A route between two rooms, from the cache inside a building or between places, else worked out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<NewRoom> GetPath(NewRoom from, NewRoom to)
    {
        totalPathCalls++;
        bool inside = from.floor != null && to.floor != null && from.floor.building == to.floor.building;
        var cache = inside ? internalRoutes : gameLocationRoutes;
        long key = ((long)from.roomID << 32) | (uint)to.roomID;
        if (cache.TryGetValue(key, out var route))
        {
            if (!inside) returnedCachedRoomRoutes++;
            return route;
        }
        route = Walk(from, to) ?? new List<NewRoom>();
        if (inside) calculatedInternalRoutes++; else calculatedRoomRoutes++;
        cache[key] = route;
        return route;
    }

    /// <summary>The fewest doors from one room to another, through rooms allowed; null when there is no way.</summary>
    internal static List<NewRoom> Walk(NewRoom from, NewRoom to, Func<NewRoom, bool> allowed = null)
    {
        var back = new Dictionary<NewRoom, NewRoom> { [from] = null };
        var queue = new Queue<NewRoom>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            var r = queue.Dequeue();
            if (r.Equals(to))
            {
                var way = new List<NewRoom>();
                for (var x = r; !x.Equals(from); x = back[x]) way.Add(x);
                way.Reverse();
                return way;
            }
            foreach (var d in r.doors)
            {
                var o = d.Other(r);
                if (back.ContainsKey(o) || allowed != null && !allowed(o)) continue;
                back[o] = r;
                queue.Enqueue(o);
            }
        }
        return null;
    }
}

public class MotivePreset : Il2CppSystem.Object
{
    internal string presetName;
    internal IL.List<ModifierRule> rules = new();

    public class ModifierRule : Il2CppSystem.Object
    {
        internal int trait, weight, atLeast;
    }
}

public class SideJobController : MonoBehaviour
{
    public static SideJobController Instance;
    private const float Every = 5f;
    internal readonly List<MotivePreset> presets = new();
    internal long passes, motivesWorkedOut;
    private float next;

    public SideJobController()
    {
        Instance = this;
        var rng = new System.Random(7);
        foreach (var name in new[] { "Stolen item", "Missing person", "Secret meeting" })
        {
            var preset = new MotivePreset { presetName = name };
            for (int i = 0; i < 6; i++)
                preset.rules.Add(new MotivePreset.ModifierRule { trait = rng.Next(6), weight = rng.Next(-3, 6), atLeast = rng.Next(0, 3) });
            presets.Add(preset);
        }
    }

    private void Update()
    {
        if (!Game.InPlay || Time.unscaledTime < next) return;
        next = Time.unscaledTime + Every;
        JobCreationCheck();
    }

    /// <summary>For each poster and each kind of job, who in the city the job could be about.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JobCreationCheck()
    {
        passes++;
        var picks = new List<string>();
        foreach (var poster in CityData.Instance.posters)
            foreach (var preset in presets)
            {
                var all = CityData.Instance.citizenDirectory;
                Citizen best = null;
                int bestScore = 0;
                for (int i = 0; i < all.Count; i++)
                {
                    var c = all[i];
                    if (c == poster) continue;
                    int score = 0;
                    var rules = preset.rules;
                    if (MotivePass(ref rules, c, ref score) && (best == null || score > bestScore)) { best = c; bestScore = score; }
                }
                if (best != null) picks.Add(poster.humanID + ">" + best.humanID);
            }
        Debug.Log($"Side job check {passes}: {picks.Count} jobs possible: {string.Join(" ", picks)}");
    }

    /// <summary>Whether a citizen fits a job's rules, and how well.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MotivePass(ref IL.List<MotivePreset.ModifierRule> rules, Citizen cit, ref int score)
    {
        motivesWorkedOut++;
        for (int i = 0; i < rules.Count; i++)
        {
            var r = rules[i];
            int t = cit.Trait(r.trait);
            if (t < r.atLeast) return false;
            score += r.weight * t;
        }
        return score > 0;
    }
}

public class SessionData : MonoBehaviour
{
    public static SessionData Instance;
    public bool startedGame, play;
    public float currentTimeMultiplier = 1f;
    public SessionData() => Instance = this;
}
