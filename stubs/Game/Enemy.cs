// Stand-in for the game's EnemyAI base class and EnemyType asset (the game, not available here).
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum EnemySize { Tiny, Medium, Giant }

/// <summary>What kind of enemy it is: the game's asset that every enemy of a kind shares.</summary>
public class EnemyType : ScriptableObject
{
    public string enemyName;
    public bool canBeStunned = true;
    public bool canDie = true;
    public EnemySize EnemySize;
    /// <summary>An inactive template that RoundManager.SpawnEnemyGameObject clones.</summary>
    public GameObject enemyPrefab;
}

/// <summary>
/// An enemy as the commands place it: it doesn't hunt by itself. What the base keeps up each frame
/// is the stun: the stun timer counts down, then a short post-stun invincibility (at or above 0)
/// during which it can't be stunned again; below 0 it can.
/// </summary>
public class EnemyAI : NetworkBehaviour
{
    public const float PostStunInvincibility = 0.5f;

    public EnemyType enemyType;
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public float stunNormalizedTimer;
    public float postStunInvincibilityTimer = -1f;
    public NavMeshAgent agent;
    /// <summary>Where the owner last put it; clients would lerp to it.</summary>
    public Vector3 serverPosition;
    private Vector3[] _way;
    private int _next;
    private Vector3 _goal;
    private float _near;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer > 0f)
        {
            stunNormalizedTimer -= Time.deltaTime;
            if (stunNormalizedTimer <= 0f) { stunNormalizedTimer = 0f; postStunInvincibilityTimer = PostStunInvincibility; }
        }
        else if (postStunInvincibilityTimer >= 0f) postStunInvincibilityTimer -= Time.deltaTime;
        if (IsOwner) serverPosition = transform.position;
    }

    /// <summary>The seconds are the stun's own; refused while dead, unstunnable or still invincible.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || enemyType == null || !enemyType.canBeStunned) return;
        if (!setToStunned) { stunNormalizedTimer = 0f; return; }
        if (postStunInvincibilityTimer >= 0f) return;
        stunNormalizedTimer = setToStunTime;
    }

    /// <summary>
    /// Sets its agent walking the navmesh path to goal (again only if the goal moved a metre, or if
    /// anew), stopping near metres short; it walks after the frame's updates at agent.speed, as an agent does.
    /// </summary>
    protected void GoTo(Vector3 goal, float near = 0f, bool anew = false)
    {
        if (_way != null && !anew && (goal - _goal).sqrMagnitude < 1f) return;
        var path = new NavMeshPath();
        NavMesh.CalculatePath(transform.position, goal, -1, path);
        _goal = goal; _near = near; _way = path.corners; _next = 1;
    }

    protected void StopWalking() => _way = null;
    protected bool Walking => _way != null;

    private void LateUpdate()
    {
        if (_way == null || isEnemyDead || agent == null || !agent.enabled || !agent.updatePosition) return;
        var step = agent.speed * Time.deltaTime;
        while (step > 0f && _next < _way.Length)
        {
            var to = _way[_next];
            var flat = to - transform.position; flat.y = 0f;
            if (flat.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(flat);
            var left = Vector3.Distance(transform.position, _way[_way.Length - 1]);
            if (_next == _way.Length - 1 && left <= _near) { _next = _way.Length; break; }
            var d = Vector3.Distance(transform.position, to);
            if (d <= step) { transform.position = to; step -= d; _next++; }
            else { transform.position = Vector3.MoveTowards(transform.position, to, step); step = 0f; }
        }
        if (_next >= _way.Length) _way = null;
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (IsOwner) KillEnemy(overrideDestroy);
    }

    /// <summary>It dies where it is (a body stays unless destroy); ones that can't die are untouched.</summary>
    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead || enemyType == null || !enemyType.canDie) return;
        isEnemyDead = true;
        if (agent != null) agent.enabled = false;
        Console.WriteLine($"enemy: the {enemyType.enemyName} dies");
        if (destroy && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
    }
}
