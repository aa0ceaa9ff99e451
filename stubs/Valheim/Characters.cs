// Stand-in for Valheim (the game): characters that walk over the terrain at a set speed, the local
// player, feet that fire the footstep RPC as they land, saddles on mounts, and carts whose wheels
// roll behind whoever pulls them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Characters, mounts and carts move here only by this code, with no physics. Character.Update
/// walks straight toward the MoveTo target at m_walkSpeed, sets the height from the Heightmap and
/// stops at the target. A Player whose Sadle has a mount is instead placed 1.5 above that mount and
/// takes its velocity. FootStep adds up horizontal distance walked on the heightmap and, after each
/// m_stride, calls RPC_Step for the two feet in turn, 0.15 to either side; RPC_Step here only
/// counts steps. A Vagon with m_attachedTo moves in one frame to m_followDistance behind its puller
/// and spins its wheel bodies at that speed divided by m_wheelRadius.
/// </summary>
public interface IDoodadController { }

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public ZNetView m_nview;
    public float m_radius = 0.5f;
    public float m_walkSpeed = 1.6f;
    public bool m_dead;
    /// <summary>How deep the water must be before the character swims.</summary>
    public float m_swimDepth = 1.5f;
    public Vector3 m_currentVel;
    private Vector3? _moveTarget;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsDead() => m_dead;
    public virtual bool IsAttached() => false;
    public bool IsSwimming() => Floating.GetLiquidLevel(transform.position) - transform.position.y > m_swimDepth;
    public bool IsOnHeightmap() => Heightmap.GetHeight(transform.position, out float h) && transform.position.y - h < 0.3f;
    public Vector3 GetVelocity() => m_currentVel;
    public float GetRadius() => m_radius;

    /// <summary>Walks toward a point at walking speed, frame by frame, until it is there.</summary>
    public void MoveTo(Vector3 target) => _moveTarget = target;
    public bool IsMoving() => _moveTarget.HasValue;

    protected virtual void Update()
    {
        if (!_moveTarget.HasValue || Time.deltaTime <= 0f) return;
        var pos = transform.position;
        var target = new Vector3(_moveTarget.Value.x, pos.y, _moveTarget.Value.z);
        var next = Vector3.MoveTowards(pos, target, m_walkSpeed * Time.deltaTime);
        if (Heightmap.GetHeight(next, out float h)) next.y = h;
        var step = next - pos;
        step.y = 0f;
        if (step.sqrMagnitude > 1e-8f) transform.forward = step.normalized;
        m_currentVel = (next - pos) / Time.deltaTime;
        transform.position = next;
        if ((target - next).sqrMagnitude < 1e-6f) { _moveTarget = null; m_currentVel = Vector3.zero; }
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public bool m_debugFly;
    public bool m_teleporting;
    public IDoodadController m_doodadController;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsAttached() => m_doodadController != null;
    public bool IsTeleporting() => m_teleporting;
    public bool IsDebugFlying() => m_debugFly;
    public IDoodadController GetDoodadController() => m_doodadController;

    protected override void Update()
    {
        // A rider sits on the mount and goes where it goes.
        if (m_doodadController is Sadle saddle && saddle.GetCharacter() != null)
        {
            transform.position = saddle.GetCharacter().transform.position + Vector3.up * 1.5f;
            m_currentVel = saddle.GetCharacter().GetVelocity();
            return;
        }
        base.Update();
    }
}

/// <summary>Fires RPC_Step each time a walking character's foot lands, left and right in turn.</summary>
public class FootStep : MonoBehaviour
{
    public float m_stride = 0.75f;
    public int m_steps;
    private Character _character;
    private Vector3 _last;
    private float _travelled;

    private void Awake()
    {
        _character = GetComponent<Character>();
        _last = transform.position;
    }

    private void Update()
    {
        var pos = transform.position;
        var d = pos - _last;
        d.y = 0f;
        _last = pos;
        if (_character == null || !_character.IsOnHeightmap()) return;
        _travelled += d.magnitude;
        if (_travelled < m_stride) return;
        _travelled -= m_stride;
        int foot = m_steps % 2;
        var side = Vector3.Cross(Vector3.up, transform.forward).normalized * (foot == 0 ? -0.15f : 0.15f);
        var point = pos + side;
        if (Heightmap.GetHeight(point, out float h)) point.y = h;
        RPC_Step(ZDOMan.GetSessionID(), foot, point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Step(long sender, int effectIndex, Vector3 point)
    {
        m_steps++;
    }
}

public class Sadle : MonoBehaviour, IDoodadController
{
    public Character m_character;
    public Player m_user;

    private void Awake() => m_character = GetComponentInParent<Character>();

    public Character GetCharacter() => m_character;
    public bool HaveValidUser() => m_user != null;
}

public class Vagon : MonoBehaviour
{
    public static readonly List<Vagon> m_instances = new List<Vagon>();
    public ZNetView m_nview;
    public Rigidbody[] m_wheels;
    public Character m_attachedTo;
    /// <summary>How far behind the puller the cart rolls.</summary>
    public float m_followDistance = 2.5f;
    public float m_wheelRadius = 0.5f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_instances.Add(this);
    }

    private void OnDestroy() => m_instances.Remove(this);

    public bool IsAttached(Character character) => m_attachedTo != null && m_attachedTo == character;

    private void Update()
    {
        if (m_attachedTo == null || Time.deltaTime <= 0f) return;
        var puller = m_attachedTo.transform.position;
        var pos = transform.position;
        var toPuller = puller - pos;
        toPuller.y = 0f;
        float gap = toPuller.magnitude;
        if (gap <= m_followDistance || gap < 1e-4f)
        {
            SpinWheels(0f);
            return;
        }
        var dir = toPuller / gap;
        var next = pos + dir * (gap - m_followDistance);
        if (Heightmap.GetHeight(next, out float h)) next.y = h;
        transform.forward = dir;
        transform.position = next;
        SpinWheels((gap - m_followDistance) / Time.deltaTime);
    }

    private void SpinWheels(float speed)
    {
        if (m_wheels == null) return;
        foreach (var wheel in m_wheels)
            if (wheel != null) wheel.angularVelocity = transform.right * (speed / m_wheelRadius);
    }
}
