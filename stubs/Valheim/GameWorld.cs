// Stand-in for Valheim (the game): its own start, shared by the example and the tests. Start builds
// the world a plug-in finds when it loads: the network clock and this peer's session id, the zone
// system with flat Meadows terrain around the local player, the environment's days, one instanced
// grass type that grows on uncleared ground, a camera at the player, and the console.
using UnityEngine;

public static partial class GameWorld
{
    public static Terminal Console { get; private set; }

    public static Player Start(long sessionId = 1000, float x = 0f, float z = 0f)
    {
        PlayerLoop.Reset();
        TerrainComp.s_zdos.Clear();
        Terminal.commands.Clear();
        ZDOMan.s_sessionID = sessionId;
        WorldGenerator.s_deepNorthZ = 8000f;
        WorldGenerator.s_biomeAt = (px, pz) => Heightmap.Biome.Meadows;

        new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(EnvMan));
        var grass = new GameObject("grass");
        grass.SetActive(false);
        var template = grass.AddComponent<InstanceRenderer>();
        template.m_mesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.3f, 1f, 0.3f)) };
        var clutter = new GameObject("_Clutter").AddComponent<ClutterSystem>();
        clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "grass", m_prefab = grass });
        Console = new GameObject("Console").AddComponent<Terminal>();

        var player = SpawnPlayer(x, z, sessionId);
        Player.m_localPlayer = player;
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.SetParent(player.transform, false);
        camera.transform.localPosition = new Vector3(0f, 2f, 0f);
        ZoneSystem.instance.LoadAround(player.transform.position);
        Ground(player);
        return player;
    }

    public static Player SpawnPlayer(float x, float z, long owner)
    {
        ZNetView.m_initZDO = new ZDO(owner);
        var go = new GameObject("Player", typeof(ZNetView));
        go.transform.position = new Vector3(x, 0f, z);
        var player = go.AddComponent<Player>();
        go.AddComponent<FootStep>();
        Ground(player);
        return player;
    }

    /// <summary>A mount of the given radius with a saddle; the rider, if any, sits on it.</summary>
    public static Sadle SpawnMount(float x, float z, float radius, Player rider = null)
    {
        var go = new GameObject("Lox", typeof(ZNetView));
        go.transform.position = new Vector3(x, 0f, z);
        var mount = go.AddComponent<Character>();
        mount.m_radius = radius;
        Ground(mount);
        var saddleObject = new GameObject("Saddle");
        saddleObject.transform.SetParent(go.transform, false);
        var saddle = saddleObject.AddComponent<Sadle>();
        if (rider != null)
        {
            saddle.m_user = rider;
            rider.m_doodadController = saddle;
        }
        return saddle;
    }

    /// <summary>A two-wheeled cart behind a character, its ZDO owned by the given peer.</summary>
    public static Vagon SpawnCart(Character puller, long owner)
    {
        ZNetView.m_initZDO = new ZDO(owner);
        var go = new GameObject("Cart", typeof(ZNetView));
        go.transform.position = puller.transform.position - puller.transform.forward * 2.5f;
        go.transform.forward = puller.transform.forward;
        var cart = go.AddComponent<Vagon>();
        cart.m_wheels = new Rigidbody[2];
        for (int i = 0; i < 2; i++)
        {
            var wheel = new GameObject("Wheel");
            wheel.transform.SetParent(go.transform, false);
            wheel.transform.localPosition = new Vector3(i == 0 ? -0.8f : 0.8f, cart.m_wheelRadius, 0f);
            cart.m_wheels[i] = wheel.AddComponent<Rigidbody>();
        }
        cart.m_attachedTo = puller;
        return cart;
    }

    /// <summary>Walks a character to (x, z) at walking speed, frame by frame.</summary>
    public static void Walk(Character character, float x, float z)
    {
        character.MoveTo(new Vector3(x, 0f, z));
        for (int frame = 0; character.IsMoving() && frame < 100000; frame++) PlayerLoop.Step(1f / 30f);
    }

    public static void Wait(float seconds) => PlayerLoop.Run(seconds);

    /// <summary>Moves the game clock on without frames passing, as sleeping does.</summary>
    public static void Skip(double seconds) => ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + seconds);

    private static void Ground(Character character)
    {
        var p = character.transform.position;
        if (Heightmap.GetHeight(p, out float h)) character.transform.position = new Vector3(p.x, h, p.z);
    }
}
