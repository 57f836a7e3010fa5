// Stand-in for the game's world: GameMain, GameData, GalaxyData, StarData, PlanetData with its
// factory and raw data, PlanetModelingManager (loads planets one stage per ModelingStep call, which
// the host runs each frame), UniverseSimulator/PlanetSimulator, the Player with its controller,
// package and animator, GameCamera and Maths. State is plain; the host builds the world.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static UniverseSimulator universeSimulator;
    public static bool sandboxToolsEnabled;
    public static GalaxyData galaxy => data != null ? data.galaxy : null;
    public static GameHistoryData history => data != null ? data.history : null;
    public static Player mainPlayer => data != null ? data.mainPlayer : null;
    public static PlanetData localPlanet => data != null ? data.localPlanet : null;
    public static StarData localStar => data != null ? data.localStar : null;
}

public class GameData
{
    public GalaxyData galaxy;
    public GameHistoryData history = new GameHistoryData();
    public Player mainPlayer;
    public PlanetData localPlanet;
    public StarData localStar;

    public void ArriveStar(StarData star) { localStar = star; }
    public void ArrivePlanet(PlanetData planet) { localPlanet = planet; }
    /// <summary>Picks the planet the player stands on as the local one, by distance in universe space.</summary>
    public void DetermineRelative()
    {
        if (localStar == null || mainPlayer == null) return;
        foreach (PlanetData p in localStar.planets)
            if (p != null && (p.uPosition - mainPlayer.uPosition).magnitude < p.realRadius * 1.5) localPlanet = p;
    }
}

public class GalaxyData
{
    public StarData[] stars = new StarData[0];
    public PlanetData PlanetById(int id)
    {
        foreach (StarData s in stars)
            foreach (PlanetData p in s.planets)
                if (p != null && p.id == id) return p;
        return null;
    }
}

public class StarData
{
    public int id;
    public string displayName;
    public PlanetData[] planets = new PlanetData[0];
    public int planetCount => planets.Length;
    public bool loaded
    {
        get { foreach (PlanetData p in planets) if (p != null && !p.loaded) return false; return true; }
    }
}

public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }

public class PlanetData
{
    public int id, index;
    public string displayName;
    public StarData star;
    public EPlanetType type;
    public float realRadius = 200f;
    public VectorLF3 uPosition;
    public Quaternion runtimeRotation = Quaternion.identity;
    public bool loaded, loading, factoryLoaded, factoryLoading;
    public PlanetRawData data;
    public PlanetFactory factory;
    public GameObject gameObject, bodyObject;

    public void Load() { PlanetModelingManager.RequestLoadPlanet(this); }

    public void Unload()
    {
        loaded = false;
        loading = false;
        data = null;
        if (gameObject != null) Object.Destroy(gameObject);
        gameObject = null;
        bodyObject = null;
    }
}

public class PlanetRawData
{
    /// <summary>Terrain height, the same in every direction of this flat stand-in.</summary>
    public float surfaceHeight;
    public float QueryModifiedHeight(Vector3 vpos) => surfaceHeight;
}

public class PlanetFactory
{
    public EntityData[] entityPool = new EntityData[1];
}

public struct EntityData
{
    public int id, stationId;
    public Vector3 pos;
}

public static class PlanetModelingManager
{
    private static readonly Queue<PlanetData> LoadQueue = new Queue<PlanetData>();
    private static PlanetData currentModelingPlanet;
    private static int currentModelingStage;

    public static void RequestLoadStar(StarData star)
    {
        foreach (PlanetData p in star.planets) if (p != null && !p.loaded) RequestLoadPlanet(p);
    }

    public static void RequestLoadPlanet(PlanetData planet)
    {
        if (planet.loaded || planet.loading) return;
        planet.loading = true;
        LoadQueue.Enqueue(planet);
    }

    /// <summary>One frame of the game's modelling thread: stages 0..4 per planet, then the planet is live.</summary>
    public static void ModelingStep()
    {
        if (currentModelingPlanet == null)
        {
            if (LoadQueue.Count == 0) return;
            currentModelingPlanet = LoadQueue.Dequeue();
            currentModelingStage = 0;
            return;
        }
        PlanetData p = currentModelingPlanet;
        if (currentModelingStage == 1) p.data = new PlanetRawData { surfaceHeight = p.realRadius };
        if (++currentModelingStage < 5) return;
        p.gameObject = new GameObject(p.displayName);
        p.bodyObject = new GameObject(p.displayName + " body");
        p.bodyObject.transform.SetParent(p.gameObject.transform, false);
        PlanetSimulator sim = p.gameObject.AddComponent<PlanetSimulator>();
        sim.planetData = p;
        p.loading = false;
        p.loaded = true;
        currentModelingPlanet = null;
        if (GameMain.universeSimulator != null) GameMain.universeSimulator.SetPlanetSimulator(sim, p);
    }
}

public class UniverseSimulator : MonoBehaviour
{
    public PlanetSimulator[] planetSimulators;

    public void SetLocalStar(StarData star)
    {
        planetSimulators = new PlanetSimulator[star.planetCount];
        for (int i = 0; i < star.planetCount; i++)
            if (star.planets[i] != null && star.planets[i].gameObject != null)
                planetSimulators[i] = star.planets[i].gameObject.GetComponent<PlanetSimulator>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlanetSimulator(PlanetSimulator sim, PlanetData planet)
    {
        if (planetSimulators != null && planet.star == GameMain.localStar && planet.index < planetSimulators.Length)
            planetSimulators[planet.index] = sim;
    }
}

public class PlanetSimulator : MonoBehaviour
{
    public PlanetData planetData;

    /// <summary>Places the planet relative to the player, who stays near the scene origin.</summary>
    public void UpdateUniversalPosition(VectorLF3 playerUPos, Vector3 playerLPos)
    {
        transform.position = (Vector3)(planetData.uPosition - playerUPos) + playerLPos;
    }
}

public struct VectorLF3
{
    public double x, y, z;
    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static VectorLF3 zero => new VectorLF3(0, 0, 0);
    public double magnitude => System.Math.Sqrt(x * x + y * y + z * z);
    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static explicit operator VectorLF3(Vector3 v) => new VectorLF3(v.x, v.y, v.z);
    public static explicit operator Vector3(VectorLF3 v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public override string ToString() => $"[{x:0.00}, {y:0.00}, {z:0.00}]";
}

public static class Maths
{
    /// <summary>Rotation that turns local up to the surface normal at pos, then spins by angle about it.</summary>
    public static Quaternion SphericalRotation(Vector3 pos, float angle)
    {
        Vector3 n = pos.normalized;
        Vector3 axis = Vector3.Cross(Vector3.up, n);
        float dot = Mathf.Clamp(Vector3.Dot(Vector3.up, n), -1f, 1f);
        Quaternion tilt = axis.sqrMagnitude < 1e-10f
            ? (dot > 0f ? Quaternion.identity : Quaternion.AngleAxis(180f, Vector3.right))
            : Quaternion.AngleAxis((float)System.Math.Acos(dot) * Mathf.Rad2Deg, axis);
        return tilt * Quaternion.AngleAxis(angle, Vector3.up);
    }
}

public enum EMovementState { Walk, Drift, Fly, Sail }

public class StorageComponent
{
    private readonly Dictionary<int, int> _counts = new Dictionary<int, int>();
    public int GetItemCount(int itemId) => _counts.TryGetValue(itemId, out int n) ? n : 0;

    /// <summary>
    /// The stub has no capacity limit and always adds and returns the full count. The game's
    /// package has a fixed number of grids and returns how many items actually fit.
    /// </summary>
    public int AddItem(int itemId, int count, int inc, out int remainInc)
    {
        remainInc = 0;
        _counts[itemId] = GetItemCount(itemId) + count;
        return count;
    }

    public int TakeItem(int itemId, int count, out int inc)
    {
        inc = 0;
        int taken = Mathf.Min(count, GetItemCount(itemId));
        _counts[itemId] = GetItemCount(itemId) - taken;
        return taken;
    }
}

public class Player
{
    public bool isAlive = true, warping, fastTravelling, warpCommand;
    public StorageComponent package = new StorageComponent();
    public PlayerController controller = new PlayerController();
    public PlayerAnimator animator;
    public GameObject gameObject = new GameObject("Player");
    public Transform transform => gameObject.transform;
    public Transform cameraTarget;
    public Vector3 forward => transform.forward;
    public VectorLF3 uPosition, uVelocity;
    public Quaternion uRotation = Quaternion.identity;
    public EMovementState movementState;
    public int orderCount;

    public Player()
    {
        animator = new PlayerAnimator { player = this };
        cameraTarget = new GameObject("Camera Target").transform;
        cameraTarget.SetParent(transform, false);
    }

    public void ClearOrders() { orderCount = 0; }
}

public class PlayerController
{
    public Vector3 velocity;
    public Rigidbody rigid = new GameObject("Player Rigidbody").AddComponent<Rigidbody>();
    public Vector3 force;
    public EMovementState movementStateInFrame;
    public PlayerAction_Inspect actionInspect = new PlayerAction_Inspect();
    public PlayerAction_Sail actionSail = new PlayerAction_Sail();
    public void ClearForce() { force = Vector3.zero; }
}

public class PlayerAction_Inspect
{
    public int inspectId;
    public void InspectNothing() { inspectId = 0; }
}

public class PlayerAction_Sail
{
    public bool sailing;
    public void ResetSailState() { sailing = false; }
}

public class PlayerAnimator
{
    public Player player;
    public float miningWeight;
    public Transform skillLeftTurretBone = new GameObject("turret-l").transform;
    public Transform skillRightTurretBone = new GameObject("turret-r").transform;

    /// <summary>The game's own weights: the mech is not mining, so the mining pose eases out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CalculateSkillWeights()
    {
        miningWeight = Mathf.MoveTowards(miningWeight, 0f, Time.deltaTime * 4f);
    }
}

public class CameraPoser
{
    public bool atWanted;
    public void ToWanted() { atWanted = true; }
    public void ResetVars() { atWanted = false; }
}

public class CameraBlender { public int immediateBlendFrames; }

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public static Camera main;
    public CameraPoser sailPoser = new CameraPoser(), rtsPoser = new CameraPoser(), buildPoser = new CameraPoser(), planetPoser = new CameraPoser();
    public CameraBlender gameBlender = new CameraBlender();
    public void ResetAll3rdPersonCameraPoses() { planetPoser.ResetVars(); buildPoser.ResetVars(); rtsPoser.ResetVars(); }
}
