// Stand-in for the game in play: the player's walk from room to room, room visibility worked out
// by a walk through doors (in the background for the rooms still waiting), room contents loaded off
// a waiting list, lamps, looping sounds' occlusion, and the interface parts the plug-in reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using IL = Il2CppSystem.Collections.Generic;

public class Player : MonoBehaviour
{
    public static Player Instance;
    private const float StepSeconds = 0.4f;
    public Vector3 position;
    public bool transitionActive, playerKOInProgress;
    internal NewRoom currentRoom;
    internal Evidence evidence;
    private NewAddress lastAddress;
    private List<NewRoom> route = new();
    private int step;
    private float nextStep;
    private System.Random rng;

    public Player() => Instance = this;

    internal void Place(NewRoom room, int seed)
    {
        currentRoom = room;
        position = room.position;
        lastAddress = room.address;
        route = new List<NewRoom>();
        step = 0;
        rng = new System.Random(seed);
    }

    // A step into the next room on the way every so often; a new way to a room somewhere in the city when there.
    private void Update()
    {
        if (!Game.InPlay || currentRoom == null || Time.unscaledTime < nextStep) return;
        nextStep = Time.unscaledTime + StepSeconds;
        if (step < route.Count) { OnRoomChange(route[step++]); return; }
        var rooms = CityData.Instance.roomDirectory;
        route = PathFinder.Instance.GetPath(currentRoom, rooms[rng.Next(rooms.Count)]);
        step = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRoomChange(NewRoom room)
    {
        var from = currentRoom;
        currentRoom = room;
        position = room.position;
        GeometryCullingController.Instance.UpdateCullingForRoom(room);
        ObjectPoolingController.Instance.QueueAround(room);
        // Once for the room, once more for the door the player came through.
        var audio = AudioController.Instance;
        audio.UpdateAllLoopingSoundOcclusion();
        if (from != null && from.doors.Exists(d => d.Other(from) == room)) audio.UpdateAllLoopingSoundOcclusion();
        room.floor?.GetBreakerLights();
        room.address?.GetBreakerLights();
        var address = room.address;
        if (address != lastAddress && !address.isOutsideAddress && !address.isLobbyAddress)
        {
            // The player notes down each new place on the case board.
            var fact = EvidenceCreator.Instance.CreateFact("Noted", evidence, address.evidence);
            if (fact != null) CasePanelController.Instance.customFact = fact;
        }
        lastAddress = address;
        Debug.Log("Player entered " + room.name);
    }
}

public class GeometryCullingController : MonoBehaviour
{
    public static GeometryCullingController Instance;
    private const int MostDoors = 4, Batch = 8;
    private const float ViewMetres = 40f, RayStep = 0.5f;
    public int roomsCalculated;
    public IL.List<NewRoom> toCalculateList = new();
    public bool asyncCullingTreeActive;
    private Task<List<Visibility>> work;
    private readonly List<NewRoom> shown = new();

    public GeometryCullingController() => Instance = this;

    /// <summary>What one room sees: other rooms each with the door lists that open a view, and its four sets.</summary>
    internal sealed class Visibility
    {
        public NewRoom room;
        public readonly List<(NewRoom other, List<int[]> doors)> tree = new();
        public readonly SortedSet<int> doors = new();
        public readonly List<NewRoom>[] sets = { new(), new(), new(), new() };
    }

    /// <summary>Works the rooms still waiting, a few at a time on another thread.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!Game.InPlay) return;
        if (work != null)
        {
            if (!work.IsCompleted) return;
            foreach (var v in work.Result) if (Apply(v)) roomsCalculated++;
            work = null;
            asyncCullingTreeActive = false;
        }
        var batch = new List<NewRoom>();
        while (toCalculateList.Count > 0 && batch.Count < Batch)
        {
            var r = toCalculateList[0];
            toCalculateList.RemoveAt(0);
            if (!r.completedTreeCull) batch.Add(r);
        }
        if (batch.Count == 0) return;
        asyncCullingTreeActive = true;
        work = Task.Run(() => batch.ConvertAll(Walk));
    }

    /// <summary>The player's room is worked out at once if it is not yet; then what it sees is shown.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCullingForRoom(NewRoom room)
    {
        if (!room.completedTreeCull) Apply(Walk(room));
        var now = new List<NewRoom>();
        foreach (var kv in room.cullingTree) now.Add(kv.Key);
        foreach (var r in shown) if (!now.Contains(r)) r.SetVisible(false);
        foreach (var r in now) if (!r.shown) r.SetVisible(true);
        shown.Clear();
        shown.AddRange(now);
    }

    /// <summary>Drops the work of a city that was left.</summary>
    internal void Stop()
    {
        work = null;
        asyncCullingTreeActive = false;
        toCalculateList.Clear();
        shown.Clear();
        roomsCalculated = 0;
    }

    internal static bool Apply(Visibility v)
    {
        var room = v.room;
        if (room.completedTreeCull) return false;
        room.cullingTree = new IL.Dictionary<NewRoom, IL.List<NewRoom.CullTreeEntry>>();
        foreach (var (other, lists) in v.tree)
        {
            var entries = new IL.List<NewRoom.CullTreeEntry>();
            foreach (var doors in lists)
            {
                IL.List<int> required = null;
                if (doors != null)
                {
                    required = new IL.List<int>();
                    foreach (var d in doors) required.Add(d);
                }
                entries.Add(new NewRoom.CullTreeEntry(required));
            }
            room.cullingTree[other] = entries;
        }
        room.doorCheckSet = new IL.HashSet<int>();
        foreach (var d in v.doors) room.doorCheckSet.Add(d);
        var sets = new[] { room.adjacentRooms, room.aboveRooms, room.belowRooms, room.nonAudioOccludedRooms };
        for (int s = 0; s < sets.Length; s++) foreach (var r in v.sets[s]) sets[s].Add(r);
        room.completedTreeCull = true;
        return true;
    }

    /// <summary>
    /// The walk: every way through up to four doors along which a straight line from the middle of the
    /// room reaches a node of the room at the end without leaving the rooms passed. Touches no room.
    /// </summary>
    internal static Visibility Walk(NewRoom room)
    {
        var v = new Visibility { room = room };
        var byRoom = new Dictionary<NewRoom, List<int[]>>();
        void Entry(NewRoom other, int[] doors)
        {
            if (!byRoom.TryGetValue(other, out var lists)) v.tree.Add((other, byRoom[other] = lists = new List<int[]>()));
            if (!lists.Exists(l => l == doors || l != null && doors != null && l.SequenceEqual(doors))) lists.Add(doors);
        }
        Entry(room, null);
        var through = new List<NewRoom> { room };
        var path = new List<NewDoor>();
        void Step(NewRoom at)
        {
            foreach (var door in at.doors)
            {
                var next = door.Other(at);
                if (through.Contains(next)) continue;
                through.Add(next);
                path.Add(door);
                if (Sees(room, next, through))
                {
                    Entry(next, path.Select(d => d.id).ToArray());
                    foreach (var d in path) v.doors.Add(d.id);
                    if (path.Count == 1 && !v.sets[0].Contains(next)) v.sets[0].Add(next);
                    if (path.Count <= 2 && !v.sets[3].Contains(next)) v.sets[3].Add(next);
                    if (path.Count < MostDoors) Step(next);
                }
                through.RemoveAt(through.Count - 1);
                path.RemoveAt(path.Count - 1);
            }
        }
        Step(room);
        if (room.above != null) v.sets[1].Add(room.above);
        if (room.below != null) v.sets[2].Add(room.below);
        return v;
    }

    private static bool Sees(NewRoom from, NewRoom to, List<NewRoom> through)
    {
        foreach (var n in to.nodes)
        {
            float length = Vector3.Distance(from.position, n.position);
            if (length > ViewMetres) continue;
            int steps = (int)(length / RayStep) + 1;
            bool clear = true;
            for (int s = 1; s < steps && clear; s++)
            {
                float t = s / (float)steps;
                var p = new Vector3(from.position.x + (n.position.x - from.position.x) * t,
                    from.position.y + (n.position.y - from.position.y) * t, from.position.z + (n.position.z - from.position.z) * t);
                clear = through.Exists(r => r.Contains(p, 0.3f));
            }
            if (clear) return true;
        }
        return false;
    }
}

public class ObjectPoolingController : MonoBehaviour
{
    public static ObjectPoolingController Instance;
    public int roomsLoadedPerFrame = 2, roomStuffToLoad, loadNewObjectPerFrame = 6, loadPooledObjectPerFrame = 12;
    public bool allowGradualRoomLoading = true;
    public IL.List<NewRoom> roomStuffQueuedToLoad = new();
    internal long roomsLoaded;
    internal readonly List<LightController> lights = new();

    public ObjectPoolingController() => Instance = this;

    /// <summary>Every room seen from here whose contents are not loaded goes on the waiting list.</summary>
    internal void QueueAround(NewRoom room)
    {
        foreach (var kv in room.cullingTree)
        {
            var r = kv.Key;
            if (r.contentLoaded || r.queuedForContent) continue;
            r.queuedForContent = true;
            roomStuffQueuedToLoad.Add(r);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (!Game.InPlay) return;
        var queue = roomStuffQueuedToLoad;
        int n = allowGradualRoomLoading ? roomsLoadedPerFrame : queue.Count;
        for (int i = 0; i < n && queue.Count > 0; i++)
        {
            var room = queue[0];
            queue.RemoveAt(0);
            room.LoadRoomStuff();
        }
        roomStuffToLoad = queue.Count;
    }
}

public class LightController : Behaviour
{
    private readonly HDAdditionalLightData data = new();
    internal readonly Interactable lamp;

    public LightController(Interactable lamp) => this.lamp = lamp;

    public HDAdditionalLightData hdrpLightData => data;

    /// <summary>A lamp's shadows fade out further in bigger rooms.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup() => data.shadowFadeDistance = 10f + lamp.room.size.x + lamp.room.size.z;
}

public class AudioController : MonoBehaviour
{
    public static AudioController Instance;
    internal readonly List<Interactable> loops = new();
    internal long occlusionUpdates;

    public AudioController() => Instance = this;

    /// <summary>How many doors stand between the player and each looping sound, up to four.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAllLoopingSoundOcclusion()
    {
        occlusionUpdates++;
        var here = Player.Instance.currentRoom;
        if (here == null) return;
        var doors = new Dictionary<NewRoom, int> { [here] = 0 };
        var queue = new Queue<NewRoom>();
        queue.Enqueue(here);
        while (queue.Count > 0)
        {
            var r = queue.Dequeue();
            if (doors[r] == 4) continue;
            foreach (var d in r.doors)
                if (doors.TryAdd(d.Other(r), doors[r] + 1)) queue.Enqueue(d.Other(r));
        }
        foreach (var sound in loops) sound.occlusion = doors.TryGetValue(sound.room, out int n) ? n : 5;
    }
}

public class InteractionController : MonoBehaviour
{
    public enum InteractionMode { normal, menu }
    public static InteractionController Instance;
    public Interactable lockedInInteraction;
    public InteractionMode interactionMode;
    public bool dialogMode, activeInteractionAction, lookingAtInteractable;
    public InteractionController() => Instance = this;
}

public class InputController : MonoBehaviour
{
    public static InputController Instance;
    public bool enableInput = true;
    public InputController() => Instance = this;
}

public static class InterfaceControls
{
    public enum Icon { ZeroEvidence }
}

public class InterfaceController : MonoBehaviour
{
    public enum GameMessageType { Standard }
    public static InterfaceController Instance;
    public InterfaceController() => Instance = this;

    /// <summary>A message line on the screen; here, on the console.</summary>
    public void NewGameMessage(GameMessageType newType, int newNumerical, string newMessage, InterfaceControls.Icon newIcon,
        Interactable newTarget = null, bool colourOverride = false, Vector3 worldPosition = default, int newMergeType = -1,
        float newMessageDelay = 0f) => Console.WriteLine("[game message] " + newMessage);
}
