// Stand-in for the game's city: tiles, buildings, floors, addresses, rooms with nodes and doors,
// objects, and the city's directories. Plain parts, each doing the small thing the game does.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using IL = Il2CppSystem.Collections.Generic;

public class CityData : MonoBehaviour
{
    public static CityData Instance;
    public IL.List<NewRoom> roomDirectory = new();
    public IL.List<Citizen> citizenDirectory = new();
    public IL.List<Interactable> interactableDirectory = new();
    public IL.List<Actor> visibleActors = new();
    public IL.List<CityTile> cityTiles = new();
    internal readonly List<NewAddress> addresses = new();
    internal readonly List<NewFloor> floors = new();
    internal readonly List<NewBuilding> buildings = new();
    internal readonly List<Citizen> posters = new();
    internal int doorCount;

    public CityData() => Instance = this;

    /// <summary>How densely the city is peopled; read per tile while density is decided, and by the population display.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float PopulationMultiplier() => 1f;

    private void Update()
    {
        // The population display reads the multiplier every frame once a city exists.
        if (cityTiles.Count > 0) PopulationMultiplier();
    }

    /// <summary>A breaker with no object yet is searched for by its id; what is found is kept.</summary>
    internal Interactable Breaker(ref Interactable kept, int id) => kept ??= FindInteractable(id);

    /// <summary>The game's search for an object by id: a walk through the whole directory.</summary>
    private Interactable FindInteractable(int id)
    {
        var list = interactableDirectory;
        for (int i = 0; i < list.Count; i++)
        {
            var o = list[i];
            if (o != null && o.id == id) return o;
        }
        return null;
    }
}

public class CityTile : Il2CppSystem.Object
{
    public int x, z;
    public float baseDensity, density;
    internal NewRoom street;
}

public class NewBuilding : Il2CppSystem.Object
{
    internal CityTile tile;
    internal readonly List<NewFloor> floors = new();
    internal NewAddress lobby;
}

public class NewGameLocation : UnityEngine.Object
{
    public IL.List<NewRoom> rooms = new();
    public IL.List<ObjectPlace> objectsToPlace = new();
    internal int index;
    internal Random rng;
    internal int nextId;
    internal Evidence evidence;
    internal readonly List<Interactable> spawned = new();

    /// <summary>Ids are handed out per location, so a city gets the same ids whatever the order of its threads.</summary>
    internal int NextId() => index * 1000 + nextId++;

    public class ObjectPlace : Il2CppSystem.Object
    {
        public Human belongsTo, writer, receiver;
        public Interactable passedObject;
        public IL.List<int> passedVars;
        public int priority, security;
        internal string kind;
        internal NewRoom room;
        internal int id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddToPlacementPool(ObjectPlace place) => objectsToPlace.Add(place);

    /// <summary>Puts every object waiting to be placed into its room, or a room of this location.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceObjects()
    {
        var list = objectsToPlace;
        for (int i = 0; i < list.Count; i++)
        {
            var p = list[i];
            var room = p.room ?? rooms[rng.Next(rooms.Count)];
            InteractableCreator.Instance.CreateWorldInteractable(p.kind, room, p.belongsTo, p.id != 0 ? p.id : NextId());
        }
        list.Clear();
    }
}

public class Company : Il2CppSystem.Object
{
    internal NewAddress address;
    internal readonly List<Human> employees = new();
}

public class NewAddress : NewGameLocation
{
    public IL.List<Human> inhabitants = new();
    public IL.List<Human> owners = new();
    public Company company;
    public bool isOutsideAddress, isLobbyAddress;
    public Interactable breakerSecurity, breakerLights, breakerDoors;
    public int breakerSecurityID, breakerLightsID, breakerDoorsID;
    internal NewFloor floor;
    internal NewDoor frontDoor;
    internal readonly List<NewRoom> jobPath = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Interactable GetBreakerSecurity() => CityData.Instance.Breaker(ref breakerSecurity, breakerSecurityID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Interactable GetBreakerLights() => CityData.Instance.Breaker(ref breakerLights, breakerLightsID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Interactable GetBreakerDoors() => CityData.Instance.Breaker(ref breakerDoors, breakerDoorsID);

    /// <summary>A company's way from its front room to each of its rooms, for its workers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateJobPathingData()
    {
        jobPath.Clear();
        for (int i = 0; i < rooms.Count; i++)
            if (PathFinder.Walk(rooms[0], rooms[i], r => r.address == this) is { } way) jobPath.AddRange(way);
    }
}

public class NewFloor : Il2CppSystem.Object
{
    public Interactable breakerSecurity, breakerLights, breakerDoors;
    public int breakerSecurityID, breakerLightsID, breakerDoorsID;
    internal NewBuilding building;
    internal int floor, index;
    internal NewRoom hall;
    internal readonly List<NewAddress> addresses = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Interactable GetBreakerSecurity() => CityData.Instance.Breaker(ref breakerSecurity, breakerSecurityID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Interactable GetBreakerLights() => CityData.Instance.Breaker(ref breakerLights, breakerLightsID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Interactable GetBreakerDoors() => CityData.Instance.Breaker(ref breakerDoors, breakerDoorsID);
}

public class NewRoom : UnityEngine.Object
{
    public int roomID;
    public bool completedTreeCull, loadedCullTreeFromSave;
    public IL.Dictionary<NewRoom, IL.List<CullTreeEntry>> cullingTree;
    public IL.HashSet<int> doorCheckSet;
    public IL.HashSet<NewRoom> adjacentRooms = new(), aboveRooms = new(), belowRooms = new(), nonAudioOccludedRooms = new();
    /// <summary>The middle of the room, in metres.</summary>
    public Vector3 position;
    internal Vector3 size;
    internal int index;
    internal NewAddress address;
    internal NewFloor floor;
    internal NewRoom above, below;
    internal readonly List<NewNode> nodes = new();
    internal readonly List<NewDoor> doors = new();
    internal readonly List<Interactable> contents = new();
    internal readonly HashSet<Citizen> occupants = new();
    internal bool contentLoaded, queuedForContent, shown;

    public class CullTreeEntry : Il2CppSystem.Object
    {
        public IL.List<int> requiredOpenDoors;
        public CullTreeEntry(IL.List<int> requiredOpenDoors) => this.requiredOpenDoors = requiredOpenDoors;
    }

    public class LightZoneData : Il2CppSystem.Object
    {
        internal NewRoom room;
        public LightZoneData(NewRoom room) => this.room = room;

        /// <summary>The zone's main lamp, placed in its room with the location's objects.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateMainLight() =>
            room.address.AddToPlacementPool(new NewGameLocation.ObjectPlace { kind = "lamp", room = room, priority = 1 });
    }

    internal bool Contains(Vector3 p, float margin) =>
        Math.Abs(p.x - position.x) <= size.x / 2 + margin && Math.Abs(p.y - position.y) <= size.y / 2 + margin
        && Math.Abs(p.z - position.z) <= size.z / 2 + margin;

    /// <summary>Loads what is in the room: its geometry, its objects and its lamps.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadRoomStuff()
    {
        queuedForContent = false;
        if (contentLoaded) return;
        contentLoaded = true;
        GenerationController.Instance.LoadGeometryRoom(this);
        var pool = ObjectPoolingController.Instance;
        foreach (var o in contents)
        {
            // Each object is put on the free node nearest its spot.
            NewNode best = null;
            float bestDistance = float.MaxValue;
            foreach (var n in nodes)
            {
                float d = Vector3.Distance(n.position, o.spot);
                if (d < bestDistance) { bestDistance = d; best = n; }
            }
            o.node = best;
            if (o.kind == "lamp")
            {
                var light = new LightController(o);
                light.Setup();
                pool.lights.Add(light);
            }
            if (o.kind == "radio") AudioController.Instance.loops.Add(o);
        }
        // A floor's breaker box that was never placed is put in its hall when the hall is first loaded.
        if (floor != null && floor.hall == this && !contents.Exists(o => o.kind == "breaker box"))
            InteractableCreator.Instance.CreateWorldInteractable("breaker box", this, null, floor.breakerLightsID).node = nodes[0];
        pool.roomsLoaded++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisible(bool visible) => shown = visible;
}

public class NewNode : Il2CppSystem.Object
{
    public Vector3Int nodeCoord;
    internal Vector3 position;
    internal NewRoom room;
    internal bool used, edge;
    internal readonly List<NodeAccess> accesses = new();

    /// <summary>A way from a node to a neighbouring node.</summary>
    public class NodeAccess : Il2CppSystem.Object
    {
        internal NewNode from, to;
        internal float weight;

        /// <summary>How much a way is worth to walkers heading for the room's doors.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreComputeEntranceWeights()
        {
            weight = Vector3.Distance(from.position, to.position);
            foreach (var d in to.room.doors)
                weight += 1f / (1f + Vector3.Distance(to.position, d.position));
        }
    }
}

public class NewDoor : Il2CppSystem.Object
{
    internal int id;
    internal NewRoom a, b;
    internal Vector3 position;

    internal NewRoom Other(NewRoom r) => r == a ? b : a;

    /// <summary>Each inhabitant's key to their front door, placed somewhere in the address.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceKeys()
    {
        var address = b.address;
        for (int i = 0; i < address.inhabitants.Count; i++)
            address.AddToPlacementPool(new NewGameLocation.ObjectPlace { kind = "key", belongsTo = address.inhabitants[i], priority = 1 });
    }
}

public class Interactable : Il2CppSystem.Object
{
    private const int IdAt = 16;
    public string name;
    internal string kind;
    internal NewRoom room;
    internal Human owner;
    internal Vector3 spot;
    internal NewNode node;
    internal int occlusion;

    public int id { get => Marshal.ReadInt32(Pointer, IdAt); set => Marshal.WriteInt32(Pointer, IdAt, value); }
}

public class FurnitureLocation : Il2CppSystem.Object
{
    internal NewRoom room;
    internal NewNode anchor;
    internal string[] pieces;

    /// <summary>Makes an object for each piece of the furniture cluster around its anchor node.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateInteractables()
    {
        foreach (var piece in pieces)
            anchor.used = InteractableCreator.Instance.CreateFurnitureSpawnedInteractableThreadSafe(piece, room, anchor) != null;
    }
}

public class SceneRecorder : Il2CppSystem.Object
{
    public Interactable interactable;
    public IL.Dictionary<NewNode, IL.List<int>> coveredNodes;

    /// <summary>The nodes this camera sees, each with the doors that must be open, from its room's visibility.</summary>
    internal void Cover()
    {
        coveredNodes = new IL.Dictionary<NewNode, IL.List<int>>();
        var tree = interactable.room.cullingTree;
        if (tree == null) return;
        foreach (var kv in tree)
        {
            IL.List<int> fewest = null;
            bool found = false;
            foreach (var entry in kv.Value)
            {
                var doors = entry.requiredOpenDoors;
                if (found && (doors?.Count ?? 0) >= (fewest?.Count ?? 0)) continue;
                fewest = doors;
                found = true;
            }
            foreach (var n in kv.Key.nodes)
            {
                var copy = new IL.List<int>();
                if (fewest != null) foreach (var d in fewest) copy.Add(d);
                coveredNodes[n] = copy;
            }
        }
    }
}
