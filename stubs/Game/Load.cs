// Stand-in for the game's scene and city loading: the managers, the main menu, and CityConstructor,
// which goes through its load states one step a frame. A new city is generated from its name and
// citizen count with a seeded Random, furnished over Game.maxThreads worker threads, and written to
// Cities/NAME.cit; loading that file builds the same city and skips generation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using IL = Il2CppSystem.Collections.Generic;

public class Game : MonoBehaviour
{
    public static Game Instance;
    public string buildID = "stand-in 1";
    public int maxThreads = Math.Max(1, Environment.ProcessorCount / 2);

    public Game() => Instance = this;

    internal static bool InPlay => SessionData.Instance.startedGame && SessionData.Instance.play;

    /// <summary>The game's scene: every manager, each joining the frame loop.</summary>
    public static void Boot()
    {
        new Game(); new SessionData(); new Toolbox(); new CityData(); new GameplayController(); new EvidenceCreator();
        new CasePanelController(); new InteractableCreator(); new CitizenCreator(); new GenerationController();
        new RestartSafeController(); new CityConstructor(); new CitizenBehaviour(); new ObjectPoolingController();
        new GeometryCullingController(); new AudioController(); new PathFinder(); new SideJobController(); new Player();
        new InteractionController(); new InputController(); new InterfaceController(); new MainMenuController();
    }
}

public class RestartSafeController : MonoBehaviour
{
    public static RestartSafeController Instance;
    public FileInfo loadCityFileInfo;
    public RestartSafeController() => Instance = this;
}

/// <summary>The player's way into a city and out of it.</summary>
public class MainMenuController : MonoBehaviour
{
    public static MainMenuController Instance;
    public MainMenuController() => Instance = this;

    public static string CityFile(string name) => Path.Combine(Application.dataPath, "Cities", name + ".cit");

    public void NewCity(string name, int citizens)
    {
        Leave();
        RestartSafeController.Instance.loadCityFileInfo = null;
        CityConstructor.Instance.Begin(name, citizens, true);
    }

    public bool LoadCity(string name)
    {
        var file = new FileInfo(CityFile(name));
        if (!file.Exists) return false;
        Leave();
        RestartSafeController.Instance.loadCityFileInfo = file;
        CityConstructor.Instance.Begin(name, 0, false);
        return true;
    }

    /// <summary>Ends the session: says what the city did, and takes it down.</summary>
    public void Leave()
    {
        var session = SessionData.Instance;
        if (!session.startedGame) return;
        var cd = CityData.Instance;
        var cb = CitizenBehaviour.Instance;
        var pool = ObjectPoolingController.Instance;
        var jobs = SideJobController.Instance;
        int citizens = Math.Max(1, cd.citizenDirectory.Count);
        Debug.Log($"Session ended: {cb.rounds} movement rounds, {cb.updates} movement updates " +
            $"({(double)cb.updates / Math.Max(1, cb.rounds) / citizens:0.0000} per citizen a round), {cb.decisions} decisions; " +
            $"{pool.roomsLoaded} rooms' contents loaded, {pool.roomStuffQueuedToLoad.Count} waiting; " +
            $"{pool.lights.Count} lamps lit, shadows fade at {(pool.lights.Count > 0 ? pool.lights.Average(l => l.hdrpLightData.shadowFadeDistance) : 0):0.0} m on average; " +
            $"{AudioController.Instance.occlusionUpdates} sound occlusion updates; {jobs.passes} side job checks, {jobs.motivesWorkedOut} motive checks worked out; " +
            $"{CityConstructor.BreakersFound()} breakers found; {GameplayController.Instance.factList.Count} facts");
        session.startedGame = session.play = false;
        CityConstructor.Instance.TakeDown();
        CityConstructor.Instance.enabled = false;
    }
}

public class CityConstructor : MonoBehaviour
{
    public enum LoadState
    {
        setupCity, loadCityFile, generateTiles, generateDensity, generateStreets, generateBuildings, generateFloors,
        generateAddresses, generateRooms, generateDoors, generateCitizens, generateEvidence, generateInteriors,
        generateFacts, connectBreakers, saveCityFile, prepareCitizens, placePlayer, setupCameras, prepareCulling,
        finalizing, startGame, loaded
    }

    public static CityConstructor Instance;
    private const float RoomHeight = 4f, TileMetres = 50f, NodeMetres = 2.5f;
    public bool generateNew;
    public LoadState loadState = LoadState.loaded;
    private string cityName;
    private int citizens, seed, interiorsDone;
    private Random rng;
    private CitySave save;

    public CityConstructor()
    {
        Instance = this;
        enabled = false;
    }

    internal void Begin(string name, int citizenCount, bool generate)
    {
        cityName = name;
        citizens = citizenCount;
        generateNew = generate;
        loadState = LoadState.setupCity;
        enabled = true;
    }

    /// <summary>One load step a frame; the interiors take as many frames as they need.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (loadState == LoadState.loaded) return;
        if (Step(loadState)) loadState++;
    }

    private bool Step(LoadState state)
    {
        var cd = CityData.Instance;
        switch (state)
        {
            case LoadState.setupCity: TakeDown(); Setup(); break;
            case LoadState.loadCityFile:
                if (generateNew) break;
                save = CitySave.Read(RestartSafeController.Instance.loadCityFileInfo.FullName);
                cityName = save.name;
                citizens = save.citizens;
                break;
            case LoadState.generateTiles:
                seed = Seed(cityName, citizens);
                rng = new Random(seed);
                int side = (int)Math.Ceiling(Math.Sqrt(Math.Ceiling(citizens * 0.625) / 4.0));
                for (int z = 0; z < side; z++)
                    for (int x = 0; x < side; x++)
                        cd.cityTiles.Add(new CityTile { x = x, z = z, baseDensity = 0.5f + (float)rng.NextDouble() });
                break;
            case LoadState.generateDensity:
                for (int i = 0; i < cd.cityTiles.Count; i++)
                    cd.cityTiles[i].density = generateNew ? cd.cityTiles[i].baseDensity * cd.PopulationMultiplier() : save.densities[i];
                break;
            case LoadState.generateStreets: Streets(cd); break;
            case LoadState.generateBuildings: Buildings(cd); break;
            case LoadState.generateFloors: Floors(cd); break;
            case LoadState.generateAddresses: Addresses(cd); break;
            case LoadState.generateRooms: Rooms(cd); break;
            case LoadState.generateDoors: Doors(cd); break;
            case LoadState.generateCitizens: Citizens(cd); break;
            case LoadState.generateEvidence:
                foreach (var c in cd.citizenDirectory) c.evidence = new Evidence { name = c.name };
                foreach (var a in cd.addresses) a.evidence = new Evidence { name = a.name };
                Player.Instance.evidence = new Evidence { name = "player" };
                break;
            case LoadState.generateInteriors: return generateNew ? Interiors(cd) : FromSave(cd);
            case LoadState.generateFacts: Facts(cd); break;
            case LoadState.connectBreakers:
                foreach (var f in cd.floors) { f.GetBreakerSecurity(); f.GetBreakerLights(); f.GetBreakerDoors(); }
                foreach (var a in cd.addresses)
                    if (!a.isOutsideAddress) { a.GetBreakerSecurity(); a.GetBreakerLights(); a.GetBreakerDoors(); }
                break;
            case LoadState.saveCityFile: if (generateNew) CitySave.Write(MainMenuController.CityFile(cityName), cityName, citizens, cd); break;
            case LoadState.prepareCitizens:
                foreach (var c in cd.citizenDirectory)
                {
                    c.MoveTo(c.home.rooms[0]);
                    if (c.job != null && cd.posters.Count < 10) cd.posters.Add(c);
                }
                break;
            case LoadState.placePlayer:
                var homes = cd.addresses.Where(a => a.inhabitants.Count > 0).ToList();
                Player.Instance.Place(homes[rng.Next(homes.Count)].rooms[0], seed);
                break;
            case LoadState.setupCameras:
                foreach (var o in cd.interactableDirectory)
                    if (o.kind == "camera") CitizenBehaviour.Instance.sceneRecorders.Add(new SceneRecorder { interactable = o });
                break;
            case LoadState.prepareCulling: GeometryCullingController.Instance.Stop(); break;
            case LoadState.finalizing: Finalized(); break;
            case LoadState.startGame:
                loadState = LoadState.loaded;
                TriggerStartEvent();
                return false;
        }
        return true;
    }

    private static int Seed(string name, int citizens)
    {
        int h = citizens;
        foreach (char c in name) h = h * 31 + c;
        return h & int.MaxValue;
    }

    /// <summary>Takes the last city down: its objects are destroyed and every list starts empty.</summary>
    internal void TakeDown()
    {
        var cd = CityData.Instance;
        foreach (var r in cd.roomDirectory) Destroy(r);
        foreach (var c in cd.citizenDirectory) Destroy(c);
        foreach (var l in ObjectPoolingController.Instance.lights) Destroy(l);
        GeometryCullingController.Instance.Stop();
    }

    private void Setup()
    {
        var cd = CityData.Instance;
        cd.roomDirectory = new IL.List<NewRoom>();
        cd.citizenDirectory = new IL.List<Citizen>();
        cd.interactableDirectory = new IL.List<Interactable>();
        cd.visibleActors = new IL.List<Actor>();
        cd.cityTiles = new IL.List<CityTile>();
        cd.addresses.Clear(); cd.floors.Clear(); cd.buildings.Clear(); cd.posters.Clear();
        cd.doorCount = 0;
        GameplayController.Instance.factList = new IL.List<Fact>();
        var cb = CitizenBehaviour.Instance;
        cb.updateList = new IL.List<NewAIController>();
        cb.sceneRecorders = new IL.List<SceneRecorder>();
        cb.frequentTickCounter = 0;
        cb.rounds = cb.updates = cb.decisions = 0;
        var pool = ObjectPoolingController.Instance;
        pool.roomStuffQueuedToLoad = new IL.List<NewRoom>();
        pool.roomsLoaded = 0;
        pool.lights.Clear();
        AudioController.Instance.loops.Clear();
        AudioController.Instance.occlusionUpdates = 0;
        var pf = PathFinder.Instance;
        pf.gameLocationRoutes = new(); pf.internalRoutes = new();
        pf.totalPathCalls = pf.calculatedRoomRoutes = pf.returnedCachedRoomRoutes = pf.calculatedInternalRoutes = 0;
        SideJobController.Instance.passes = SideJobController.Instance.motivesWorkedOut = 0;
        CasePanelController.Instance.customFact = null;
        Player.Instance.currentRoom = null;
        interiorsDone = 0;
        save = null;
    }

    // ---------------------------------------------------------------- the city's structure

    private static NewAddress Address(CityData cd, string name, NewFloor floor)
    {
        var a = new NewAddress { name = name, index = cd.addresses.Count, floor = floor };
        cd.addresses.Add(a);
        return a;
    }

    private static NewRoom Room(CityData cd, NewAddress address, NewFloor floor, string name, Vector3 middle, Vector3 size)
    {
        var r = new NewRoom { name = name, roomID = cd.roomDirectory.Count + 1, index = cd.roomDirectory.Count, address = address,
            floor = floor, position = middle, size = size };
        cd.roomDirectory.Add(r);
        address.rooms.Add(r);
        int nx = Math.Max(1, (int)(size.x / NodeMetres)), nz = Math.Max(1, (int)(size.z / NodeMetres));
        var grid = new NewNode[nx, nz];
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)
            {
                var p = new Vector3(middle.x - size.x / 2 + (i + 0.5f) * size.x / nx, middle.y, middle.z - size.z / 2 + (j + 0.5f) * size.z / nz);
                var n = grid[i, j] = new NewNode { room = r, position = p,
                    nodeCoord = new Vector3Int((int)Math.Floor(p.x / NodeMetres), (int)Math.Floor(p.y / RoomHeight), (int)Math.Floor(p.z / NodeMetres)) };
                r.nodes.Add(n);
                if (i > 0) n.accesses.Add(new NewNode.NodeAccess { from = n, to = grid[i - 1, j] });
                if (j > 0) n.accesses.Add(new NewNode.NodeAccess { from = n, to = grid[i, j - 1] });
            }
        return r;
    }

    private static void Door(CityData cd, NewRoom a, NewRoom b, Vector3 at)
    {
        var d = new NewDoor { id = ++cd.doorCount, a = a, b = b, position = at };
        a.doors.Add(d);
        b.doors.Add(d);
    }

    private static void Streets(CityData cd)
    {
        var street = Address(cd, "Street", null);
        street.isOutsideAddress = true;
        int side = (int)Math.Round(Math.Sqrt(cd.cityTiles.Count));
        foreach (var t in cd.cityTiles)
        {
            t.street = Room(cd, street, null, $"street {t.x},{t.z}",
                new Vector3(t.x * TileMetres + 25, RoomHeight / 2, t.z * TileMetres + 37), new Vector3(TileMetres, RoomHeight, 10));
            if (t.x > 0) Door(cd, cd.cityTiles[t.z * side + t.x - 1].street, t.street, new Vector3(t.x * TileMetres, 0, t.z * TileMetres + 37));
            if (t.z > 0) Door(cd, cd.cityTiles[(t.z - 1) * side + t.x].street, t.street, new Vector3(t.x * TileMetres + 25, 0, t.z * TileMetres));
        }
    }

    // Buildings go up tile by tile until there are homes enough, a quarter more than the citizens need.
    private void Buildings(CityData cd)
    {
        int wanted = (int)Math.Ceiling(citizens * 0.625), homes = 0;
        foreach (var t in cd.cityTiles)
        {
            if (homes >= wanted) break;
            var b = new NewBuilding { tile = t };
            int floors = Math.Clamp((int)Math.Round(1 + t.density * 3), 2, 8);
            for (int f = 0; f < floors; f++) b.floors.Add(new NewFloor { building = b, floor = f });
            cd.buildings.Add(b);
            homes += (floors - 1) * 4;
        }
    }

    private static void Floors(CityData cd)
    {
        foreach (var b in cd.buildings)
        {
            b.lobby = Address(cd, $"Building {b.tile.x},{b.tile.z} lobby", b.floors[0]);
            b.lobby.isLobbyAddress = true;
            foreach (var f in b.floors)
            {
                f.index = cd.floors.Count;
                cd.floors.Add(f);
                f.breakerSecurityID = f.breakerLightsID = f.breakerDoorsID = 5_000_000 + f.index;
                f.hall = Room(cd, b.lobby, f, $"{b.lobby.name} hall {f.floor}",
                    new Vector3(b.tile.x * TileMetres + 25, f.floor * RoomHeight + RoomHeight / 2, b.tile.z * TileMetres + 30), new Vector3(40, RoomHeight, 4));
                if (f.floor == 0) Door(cd, b.tile.street, f.hall, new Vector3(f.hall.position.x, 0, b.tile.z * TileMetres + 32));
                else Door(cd, b.floors[f.floor - 1].hall, f.hall, new Vector3(f.hall.position.x, f.floor * RoomHeight, f.hall.position.z));
            }
            b.lobby.breakerSecurityID = b.lobby.breakerLightsID = b.lobby.breakerDoorsID = b.floors[0].breakerLightsID;
        }
    }

    // Shops and offices on the ground floor, homes above.
    private static void Addresses(CityData cd)
    {
        foreach (var b in cd.buildings)
            foreach (var f in b.floors)
                for (int i = 0; i < 4; i++)
                {
                    var a = Address(cd, $"{b.tile.x},{b.tile.z} {f.floor}{i:00}", f);
                    f.addresses.Add(a);
                    a.breakerSecurityID = a.breakerLightsID = a.breakerDoorsID = f.breakerLightsID;
                    if (f.floor > 0) continue;
                    a.company = new Company { address = a };
                    a.breakerSecurityID = a.index * 1000 + 999;
                }
    }

    private void Rooms(CityData cd)
    {
        foreach (var b in cd.buildings)
            foreach (var f in b.floors)
                for (int i = 0; i < f.addresses.Count; i++)
                {
                    var a = f.addresses[i];
                    int count = 2 + rng.Next(a.company != null ? 2 : 3);
                    float depth = 23f / count, x = b.tile.x * TileMetres + 10 + i * 10, y = f.floor * RoomHeight + RoomHeight / 2;
                    for (int k = 0; k < count; k++)
                    {
                        var r = Room(cd, a, f, $"{a.name} room {k}", new Vector3(x, y, b.tile.z * TileMetres + 28 - (k + 0.5f) * depth), new Vector3(10, RoomHeight, depth));
                        if (f.floor == 0) continue;
                        var under = b.floors[f.floor - 1].addresses[i].rooms;
                        if (k >= under.Count) continue;
                        r.below = under[k];
                        under[k].above = r;
                    }
                }
    }

    private static void Doors(CityData cd)
    {
        foreach (var f in cd.floors)
            foreach (var a in f.addresses)
            {
                Door(cd, f.hall, a.rooms[0], new Vector3(a.rooms[0].position.x, f.hall.position.y, f.hall.position.z - 2));
                a.frontDoor = f.hall.doors[^1];
                for (int k = 1; k < a.rooms.Count; k++)
                    Door(cd, a.rooms[k - 1], a.rooms[k], new Vector3(a.rooms[k].position.x, a.rooms[k].position.y,
                        a.rooms[k].position.z + a.rooms[k].size.z / 2));
            }
    }

    // One to three citizens a home, in the order the homes were built; the rest of the homes stay empty.
    private void Citizens(CityData cd)
    {
        var homes = cd.addresses.Where(a => a.floor != null && a.floor.floor > 0 && !a.isLobbyAddress).GetEnumerator();
        int left = 0;
        for (int i = 0; i < citizens; i++)
        {
            if (left == 0) { homes.MoveNext(); left = 1 + rng.Next(3); }
            left--;
            var c = new Citizen { humanID = i + 1, name = "Citizen " + (i + 1), home = homes.Current, traits = new int[6] };
            for (int t = 0; t < 6; t++) c.traits[t] = rng.Next(5);
            int group = rng.Next(100);
            c.ai = new NewAIController { human = c, tickRate = group < 30 ? NewAIController.AITickRate.veryLow
                : group < 60 ? NewAIController.AITickRate.low : group < 80 ? NewAIController.AITickRate.medium
                : group < 95 ? NewAIController.AITickRate.high : NewAIController.AITickRate.veryHigh };
            homes.Current.inhabitants.Add(c);
            cd.citizenDirectory.Add(c);
        }
    }

    // ---------------------------------------------------------------- interiors

    // A batch of addresses a frame, spread over the game's worker threads; what they made joins the
    // city's directory in address order, and their loose objects are placed.
    private bool Interiors(CityData cd)
    {
        if (interiorsDone == 0)
        {
            CreateSelfEmployed();
            CitizenCreator.Instance.CreateUnemployed();
        }
        int threads = Math.Max(1, Game.Instance.maxThreads);
        var batch = cd.addresses.GetRange(interiorsDone, Math.Min(threads * 8, cd.addresses.Count - interiorsDone));
        Parallel.ForEach(batch, new ParallelOptions { MaxDegreeOfParallelism = threads }, Furnish);
        foreach (var a in batch)
        {
            foreach (var o in a.spawned) cd.interactableDirectory.Add(o);
            a.spawned.Clear();
            a.PlaceObjects();
        }
        interiorsDone += batch.Count;
        return interiorsDone >= cd.addresses.Count;
    }

    private void Furnish(NewAddress a)
    {
        var g = GenerationController.Instance;
        a.rng = new Random(seed * 31 + a.index);
        g.GenerateGeometry(a);
        g.GenerateLightZones(a);
        g.GenerateAddressDecor(a);
        if (a.company != null) a.GenerateJobPathingData();
        foreach (var r in a.rooms)
            foreach (var n in r.nodes)
                foreach (var access in n.accesses) access.PreComputeEntranceWeights();
    }

    /// <summary>Every company gets its owner, and a few workers, from the citizens.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateSelfEmployed()
    {
        var cd = CityData.Instance;
        var pick = new Random(seed + 5);
        var free = cd.citizenDirectory.Count == 0 ? new List<Citizen>() : Enumerable.Range(0, cd.citizenDirectory.Count)
            .Select(i => cd.citizenDirectory[i]).OrderBy(_ => pick.Next()).ToList();
        int next = 0;
        foreach (var a in cd.addresses)
        {
            if (a.company == null) continue;
            int staff = 2 + pick.Next(3);
            for (int k = 0; k < staff && next < free.Count; k++)
            {
                var c = free[next++];
                c.SetJob(a.company);
                if (k == 0) a.owners.Add(c);
            }
        }
    }

    private bool FromSave(CityData cd)
    {
        for (int i = 0; i < save.jobs.Length; i++)
            if (save.jobs[i] >= 0) cd.citizenDirectory[i].SetJob(cd.addresses[save.jobs[i]].company);
        foreach (var (id, room, kind, owner) in save.objects)
            InteractableCreator.Instance.CreateWorldInteractable(kind, cd.roomDirectory[room], owner > 0 ? cd.citizenDirectory[owner - 1] : null, id);
        return true;
    }

    // ---------------------------------------------------------------- facts

    private void Facts(CityData cd)
    {
        var ec = EvidenceCreator.Instance;
        var pick = new Random(seed + 13);
        var all = cd.citizenDirectory;
        for (int i = 0; i < all.Count; i++)
        {
            var c = all[i];
            ec.CreateFact("LivesAt", c.evidence, c.home.evidence);
            if (c.job != null) ec.CreateFact("WorksAt", c.evidence, c.job.address.evidence);
            foreach (var o in c.home.inhabitants)
                if (o != c) ec.CreateFact("Neighbour", c.evidence, o.evidence);
            var friend = all[pick.Next(all.Count)];
            ec.CreateFact("Knows", c.evidence, friend.evidence);
            ec.CreateFact("Knows", friend.evidence, c.evidence);
            ec.CreateFact("Saw", c.evidence, all[pick.Next(all.Count)].evidence);
        }
        // Each home's list of who lives there asks for the same facts again.
        foreach (var a in cd.addresses)
            foreach (var h in a.inhabitants) ec.CreateFact("LivesAt", h.evidence, a.evidence);
    }

    internal static int BreakersFound()
    {
        int n = 0;
        foreach (var f in CityData.Instance.floors) n += Found(f.breakerSecurity, f.breakerLights, f.breakerDoors);
        foreach (var a in CityData.Instance.addresses) n += Found(a.breakerSecurity, a.breakerLights, a.breakerDoors);
        return n;
    }

    private static int Found(params Interactable[] breakers) => breakers.Count(b => b != null);

    // ---------------------------------------------------------------- arrival

    /// <summary>
    /// Works out what can be seen from the rooms needed at arrival (the player's building, the rooms
    /// with cameras, the street outside), skipping rooms already done, and queues the rest.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Finalized()
    {
        var cd = CityData.Instance;
        var building = Player.Instance.currentRoom.floor.building;
        var needed = new HashSet<NewRoom> { building.tile.street };
        foreach (var rec in CitizenBehaviour.Instance.sceneRecorders) needed.Add(rec.interactable.room);
        var gcc = GeometryCullingController.Instance;
        foreach (var room in cd.roomDirectory)
        {
            if (room.completedTreeCull) continue;
            if (needed.Contains(room) || room.floor?.building == building) GeometryCullingController.Apply(GeometryCullingController.Walk(room));
            else gcc.toCalculateList.Add(room);
        }
        foreach (var rec in CitizenBehaviour.Instance.sceneRecorders) rec.Cover();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerStartEvent()
    {
        SessionData.Instance.startedGame = SessionData.Instance.play = true;
        var cd = CityData.Instance;
        int done = 0;
        foreach (var r in cd.roomDirectory) if (r.completedTreeCull) done++;
        Debug.Log($"City {cityName} ready: {cd.citizenDirectory.Count} citizens, {cd.roomDirectory.Count} rooms, " +
            $"{cd.interactableDirectory.Count} objects, {GameplayController.Instance.factList.Count} facts, " +
            $"{BreakersFound()} breakers found, {done} rooms worked out, {CitizenBehaviour.Instance.sceneRecorders.Count} cameras");
    }
}

public class GenerationController : MonoBehaviour
{
    public static GenerationController Instance;
    private static readonly string[][] Clusters =
    {
        new[] { "sofa", "table" }, new[] { "bed", "lamp stand" }, new[] { "desk", "chair", "radio" },
        new[] { "shelf" }, new[] { "fridge", "radio" }
    };
    private static readonly string[] Loose = { "book", "cup", "paper", "plant", "clothes", "bottle", "letter" };

    public GenerationController() => Instance = this;

    /// <summary>Which nodes of each room stand against a wall.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateGeometry(NewAddress address)
    {
        foreach (var r in address.rooms)
            foreach (var n in r.nodes)
                n.edge = !r.Contains(n.position, -NodeMetres);
    }

    private const float NodeMetres = 2.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateLightZones(NewAddress address)
    {
        foreach (var r in address.rooms) new NewRoom.LightZoneData(r).CreateMainLight();
    }

    /// <summary>Furniture in each room, then the loose objects, keys and fixtures for the placement pool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateAddressDecor(NewAddress address)
    {
        var rng = address.rng;
        foreach (var r in address.rooms) FurnishRoom(r);
        if (address.isLobbyAddress)
        {
            var halls = address.rooms;
            address.AddToPlacementPool(new NewGameLocation.ObjectPlace { kind = "camera", room = halls[0], priority = 1 });
            // Breaker boxes stand on every other floor; the others come later.
            for (int i = 0; i < halls.Count; i += 2)
                address.AddToPlacementPool(new NewGameLocation.ObjectPlace { kind = "breaker box", room = halls[i], id = halls[i].floor.breakerLightsID, priority = 1 });
            return;
        }
        if (address.isOutsideAddress) return;
        if (address.company != null)
        {
            address.AddToPlacementPool(new NewGameLocation.ObjectPlace { kind = "camera", room = address.rooms[0], priority = 1 });
            address.AddToPlacementPool(new NewGameLocation.ObjectPlace { kind = "security box", room = address.rooms[^1], id = address.breakerSecurityID, priority = 1 });
        }
        int loose = 6 + rng.Next(7);
        for (int i = 0; i < loose; i++)
        {
            var place = new NewGameLocation.ObjectPlace { kind = Loose[rng.Next(Loose.Length)], priority = rng.Next(10) == 0 ? 1 : 0 };
            var people = address.inhabitants;
            if (people.Count > 0 && rng.Next(3) == 0) place.belongsTo = people[rng.Next(people.Count)];
            if (place.kind == "letter" && people.Count > 0) place.receiver = people[0];
            address.AddToPlacementPool(place);
        }
        address.frontDoor?.PlaceKeys();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FurnishRoom(NewRoom room)
    {
        var rng = room.address.rng;
        int clusters = room.address.isOutsideAddress ? 1 : 2;
        for (int c = 0; c < clusters; c++)
        {
            var pieces = Clusters[rng.Next(Clusters.Length)];
            var spot = GetBestFurnitureClusterLocation(room, pieces.Length);
            if (spot == null) return;
            spot.pieces = pieces;
            spot.CreateInteractables();
        }
    }

    /// <summary>The free node that stands best for a cluster: against a wall, clear of doors and other furniture.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public FurnitureLocation GetBestFurnitureClusterLocation(NewRoom room, int pieces)
    {
        NewNode best = null;
        float bestScore = float.MinValue;
        foreach (var n in room.nodes)
        {
            if (n.used) continue;
            float score = n.edge ? pieces : 0;
            foreach (var m in room.nodes)
                if (m != n) score += (m.used ? -3f : 0.1f) / (1 + Vector3.Distance(n.position, m.position));
            foreach (var d in room.doors) score += Math.Min(3f, Vector3.Distance(n.position, d.position));
            if (score > bestScore) { bestScore = score; best = n; }
        }
        return best == null ? null : new FurnitureLocation { room = room, anchor = best };
    }

    /// <summary>A room's walls, built when its contents are loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGeometryRoom(NewRoom room)
    {
        foreach (var n in room.nodes) n.edge = !room.Contains(n.position, -NodeMetres);
    }
}

public class InteractableCreator : MonoBehaviour
{
    public static InteractableCreator Instance;
    public InteractableCreator() => Instance = this;

    /// <summary>An object in the world, straight into the city's directory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Interactable CreateWorldInteractable(string kind, NewRoom room, Human owner, int id)
    {
        var o = Make(kind, room, owner, id);
        CityData.Instance.interactableDirectory.Add(o);
        return o;
    }

    /// <summary>An object of a piece of furniture, kept with its address until the address is done.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Interactable CreateFurnitureSpawnedInteractableThreadSafe(string kind, NewRoom room, NewNode node)
    {
        var o = Make(kind, room, null, room.address.NextId());
        o.node = node;
        room.address.spawned.Add(o);
        return o;
    }

    private static Interactable Make(string kind, NewRoom room, Human owner, int id)
    {
        // Where in the room it stands follows from its id, so a loaded city has it in the same spot.
        uint h = (uint)id * 2654435761u;
        var o = new Interactable { id = id, kind = kind, name = kind, room = room, owner = owner,
            spot = new Vector3(room.position.x + ((h & 255) / 255f - 0.5f) * room.size.x, room.position.y,
                room.position.z + ((h >> 8 & 255) / 255f - 0.5f) * room.size.z) };
        room.contents.Add(o);
        return o;
    }
}

public class CitizenCreator : MonoBehaviour
{
    public static CitizenCreator Instance;
    internal int unemployed;
    public CitizenCreator() => Instance = this;

    /// <summary>Those left without a job stay unemployed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateUnemployed()
    {
        unemployed = 0;
        foreach (var c in CityData.Instance.citizenDirectory) if (c.job == null) unemployed++;
    }
}

/// <summary>The city file: what was decided and made when the city was generated.</summary>
internal sealed class CitySave
{
    public string name;
    public int citizens;
    public float[] densities;
    public int[] jobs;
    public List<(int id, int room, string kind, int owner)> objects = new();

    public static void Write(string path, string name, int citizens, CityData cd)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var w = new BinaryWriter(File.Create(path));
        w.Write("CITY1");
        w.Write(name);
        w.Write(citizens);
        w.Write(cd.cityTiles.Count);
        foreach (var t in cd.cityTiles) w.Write(t.density);
        w.Write(cd.citizenDirectory.Count);
        foreach (var c in cd.citizenDirectory) w.Write(c.job?.address.index ?? -1);
        w.Write(cd.interactableDirectory.Count);
        foreach (var o in cd.interactableDirectory)
        {
            w.Write(o.id);
            w.Write(o.room.index);
            w.Write(o.kind);
            w.Write(o.owner?.humanID ?? 0);
        }
    }

    public static CitySave Read(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        if (r.ReadString() != "CITY1") throw new InvalidDataException(path + " is not a city file");
        var s = new CitySave { name = r.ReadString(), citizens = r.ReadInt32() };
        s.densities = new float[r.ReadInt32()];
        for (int i = 0; i < s.densities.Length; i++) s.densities[i] = r.ReadSingle();
        s.jobs = new int[r.ReadInt32()];
        for (int i = 0; i < s.jobs.Length; i++) s.jobs[i] = r.ReadInt32();
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++) s.objects.Add((r.ReadInt32(), r.ReadInt32(), r.ReadString(), r.ReadInt32()));
        return s;
    }
}
