// Stand-in for the game's enemy classes that src/ names by type or by class name (the game, not available here).
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

// States, as src/ reads them: Coil-head 1 moving; Bracken 0 stalking, 1 evading, 2 angry; Thumper 1
// charging; Forest Keeper 0 roaming, 1 chasing; Nutcracker 1 watching, 2 attacking; Jester 1 winding
// up, 2 loose; hoarding bug 2 angry; Ghost Girl 1 chasing. A snare flea or tulip snake with a target
// clings to that player's head (state 2).

/// <summary>Thumper: charging (state 1), it runs at its target, its speed building while it isn't stunned.</summary>
public class CrawlerAI : EnemyAI
{
    public float agentSpeedWithNegative;

    public override void Update()
    {
        base.Update();
        if (isEnemyDead || agent == null) return;
        if (stunNormalizedTimer > 0f) { agent.speed = 0f; return; }
        var top = currentBehaviourStateIndex == 1 ? 14f : 4f;
        agentSpeedWithNegative = Mathf.MoveTowards(agentSpeedWithNegative, top, 3f * Time.deltaTime);
        agent.speed = Mathf.Max(0f, agentSpeedWithNegative);
        if (currentBehaviourStateIndex == 1 && targetPlayer != null && !targetPlayer.isPlayerDead)
            GoTo(targetPlayer.transform.position, 1.5f);
        else StopWalking();
    }
}

/// <summary>
/// Forest Keeper: sets its own speed each frame (src caps it after this Update); sent to investigate
/// (roaming), it walks to investigatePosition.
/// </summary>
public class ForestGiantAI : EnemyAI
{
    public const float RoamSpeed = 5f, ChaseSpeed = 7f;
    public PlayerControllerB chasingPlayer;
    public bool investigating;
    public bool hasBegunInvestigating;
    public Vector3 investigatePosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (isEnemyDead || agent == null) return;
        agent.speed = stunNormalizedTimer > 0f || inSpecialAnimationWithPlayer != null ? 0f
            : currentBehaviourStateIndex == 1 ? ChaseSpeed : RoamSpeed;
        if (currentBehaviourStateIndex != 0 && investigating) { investigating = false; StopWalking(); }
        if (!investigating) return;
        if (!hasBegunInvestigating) { hasBegunInvestigating = true; GoTo(investigatePosition, 0f, true); }
        else if (!Walking) investigating = false;
    }
}

/// <summary>Bracken.</summary>
public class FlowermanAI : EnemyAI
{
    public float angerMeter;
    public float evadeStealthTimer;
}

/// <summary>Nutcracker: attacking (state 2), it aims while not stunned, and fires at its target after 1.5 s of aim.</summary>
public class NutcrackerEnemyAI : EnemyAI
{
    public const float AimTime = 1.5f;
    public bool aimingGun;
    private float _aimed;

    public override void Update()
    {
        base.Update();
        aimingGun = !isEnemyDead && currentBehaviourStateIndex == 2 && stunNormalizedTimer <= 0f;
        _aimed = aimingGun ? _aimed + Time.deltaTime : 0f;
        if (_aimed < AimTime) return;
        _aimed = 0f;
        Console.WriteLine("enemy: the Nutcracker fires");
        if (targetPlayer != null && Vector3.Distance(targetPlayer.transform.position, transform.position) < 30f)
            KillLocalPlayer.Kill(targetPlayer);
    }
}

/// <summary>Snare flea: given a target it clings to their head; a stun makes it let go and drop.</summary>
public class CentipedeAI : ClingingEnemy { }

/// <summary>Tulip snake: clings as the snare flea does.</summary>
public class FlowerSnakeEnemy : ClingingEnemy { }

/// <summary>What the snare flea and the tulip snake share (a stand-in base, not the game's): they ride
/// their target's head, and a stun makes them let go and drop to the floor (state 1).</summary>
public abstract class ClingingEnemy : EnemyAI
{
    public PlayerControllerB clingingToPlayer;

    public override void Update()
    {
        base.Update();
        var p = targetPlayer;
        if (isEnemyDead || stunNormalizedTimer > 0f || p == null || p.isPlayerDead) { clingingToPlayer = null; return; }
        currentBehaviourStateIndex = 2;
        transform.position = p.transform.position + Vector3.up * 1.7f;
        clingingToPlayer = p;
    }

    public override void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        base.SetEnemyStunned(setToStunned, setToStunTime, setStunnedByPlayer);
        if (stunNormalizedTimer <= 0f || clingingToPlayer == null) return;
        clingingToPlayer = null;
        SwitchToBehaviourState(1);
        targetPlayer = null;
        if (NavMesh.SamplePosition(transform.position, out var hit, 3f, -1)) transform.position = hit.position;
        if (agent != null && agent.enabled) agent.Warp(transform.position);
    }
}

/// <summary>Ghost Girl: haunts one player; chasing (state 1) until StopChasing.</summary>
public class DressGirlAI : EnemyAI
{
    public PlayerControllerB hauntingPlayer;

    private void StopChasing()
    {
        SwitchToBehaviourState(0);
        Console.WriteLine("enemy: the Ghost Girl stops chasing");
    }
}

public class SpringManAI : EnemyAI { }
public class HoarderBugAI : EnemyAI { }
public class PufferAI : EnemyAI { }
public class MouthDogAI : EnemyAI { }
public class ButlerEnemyAI : EnemyAI { }
public class JesterAI : EnemyAI { }
// Named only by class name in src/ (its warning, fending and grabbing lists).
public class BlobAI : EnemyAI { }
public class RadMechAI : EnemyAI { }
public class ClaySurgeonAI : EnemyAI { }
public class SandWormAI : EnemyAI { }
public class RedLocustBees : EnemyAI { }
public class DoublewingAI : EnemyAI { }
public class DocileLocustBeesAI : EnemyAI { }
public class MaskedPlayerEnemy : EnemyAI { }
public class LassoManAI : EnemyAI { }
public class ButlerBeesEnemyAI : EnemyAI { }
