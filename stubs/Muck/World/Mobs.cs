// Stand-in for Muck's mob classes (Mob, MobType, MobServer*, BobMob, Dragon, Titan, MobManager, MobSpawner, GameLoop, mob zones, MobHpBar), written from how the mod calls them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class MobType : ScriptableObject
{
    public enum MobBehaviour { invalid, Passive, Enemy, Defensive, Flying, GroundedDragon }

    public enum Weakness { Fire }

    public int id;
    public GameObject mobPrefab;
    public MobBehaviour behaviour;
    public bool boss;
    public bool ranged;
    public float speed;
    public float spawnTime;
    public float rangedCooldown;
    public float startAttackDistance;
    public float startRangedAttackDistance;
    public float maxAttackDistance;
    public float defense;
    public float sharpDefense;
    public float knockbackThreshold;
    public Weakness[] weaknesses;
}

public class Mob : MonoBehaviour
{
    public enum BossType { None, Dragon, Actual }

    public int id;
    public MobType mobType;
    public float multiplier = 1f;
    public float bossMultiplier = 1f;
    public HitableMob hitable;
    public NavMeshAgent agent;
    public Animator animator;
    public Transform target;
    public int targetPlayerId = -1;
    public bool ready;
    public bool knocked;
    public bool stopOnAttack;
    public AnimationClip[] attackAnimations;
    public float[] attackTimes;
    public int nRangedAttacks;
    private bool attacking;

    public int GetId()
    {
        return id;
    }

    public bool IsBuff()
    {
        return bossMultiplier > 1f;
    }

    public bool IsAttacking()
    {
        return attacking;
    }

    public void SetDestination(Vector3 destination)
    {
        // Navigation is not simulated by the stand-in.
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(int targetId)
    {
        targetPlayerId = targetId;
        PlayerManager player;
        target = GameManager.players != null && GameManager.players.TryGetValue(targetId, out player) && player != null ? player.transform : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack(int targetPlayerId, int attackAnimationIndex)
    {
        SetTarget(targetPlayerId);
        attacking = true;
        float duration = attackTimes != null && attackAnimationIndex >= 0 && attackAnimationIndex < attackTimes.Length ? attackTimes[attackAnimationIndex] : 0f;
        Invoke("FinishAttack", duration);
    }

    private void FinishAttack()
    {
        attacking = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Knockback(Vector3 dir)
    {
        transform.position += dir;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FootSteps()
    {
        // Footstep sound: no sound output in the stand-in.
    }
}

public class BobMob : Mob
{
    public enum DragonState { Alive, Flying, LandingApproach, Grounded }

    public DragonState state;
    public Vector3 desiredPos;
    public ProjectileAttackNoGravity projectileController;

    private void Update()
    {
        ExtraUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ExtraUpdate()
    {
        DragonUpdate(state);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DragonUpdate(DragonState state)
    {
        if (state == DragonState.LandingApproach)
        {
            StartLanding();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartLanding()
    {
        state = DragonState.Grounded;
    }
}

public class Dragon : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        // Unity destroy callback; the stand-in keeps no dragon state to release.
    }
}

public class Titan : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StompFx()
    {
        // Visual effect only: nothing visible in the stand-in.
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void JumpFx()
    {
        // Visual effect only: nothing visible in the stand-in.
    }
}

public class MobServer : MonoBehaviour
{
    protected Mob mob;

    private void Awake()
    {
        mob = GetComponent<Mob>();
    }

    private void Update()
    {
        if (mob != null && mob.ready)
        {
            Behaviour();
        }
    }

    protected virtual void Behaviour()
    {
    }

    protected virtual Vector3 FindNextPosition()
    {
        return transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SyncFindNextPosition()
    {
        if (mob != null)
        {
            mob.SetDestination(FindNextPosition());
        }
    }
}

public class MobServerEnemy : MobServer
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Behaviour()
    {
        if (mob.target != null)
        {
            mob.SetDestination(mob.target.position);
        }
    }
}

public class MobServerDragon : MobServer
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Behaviour()
    {
        BobMob bob = mob as BobMob;
        if (bob != null && bob.state == BobMob.DragonState.Grounded)
        {
            GroundedBehaviour();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GroundedBehaviour()
    {
        if (mob.target != null)
        {
            mob.SetDestination(mob.target.position);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override Vector3 FindNextPosition()
    {
        BobMob bob = mob as BobMob;
        return bob != null ? bob.desiredPos : transform.position;
    }
}

public class MobManager : MonoBehaviour
{
    public static MobManager Instance;

    public Dictionary<int, Mob> mobs = new Dictionary<int, Mob>();
    public LayerMask whatIsRaycastable;
    private int nextId;

    private void Awake()
    {
        Instance = this;
    }

    public int GetNextId()
    {
        return nextId++;
    }

    public int GetActiveEnemies()
    {
        return mobs.Count;
    }
}

public class MobSpawner : MonoBehaviour
{
    public static MobSpawner Instance;

    public MobType[] allMobs;

    private void Awake()
    {
        Instance = this;
    }

    public void ServerSpawnNewMob(int mobId, int typeId, Vector3 pos, float multiplier, float bossMultiplier, Mob.BossType bossType, int guardianType)
    {
        SpawnMob(mobId, typeId, pos, multiplier, bossMultiplier, bossType, guardianType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnMob(int mobId, int typeId, Vector3 pos, float multiplier, float bossMultiplier, Mob.BossType bossType, int guardianType)
    {
        MobType type = Array.Find(allMobs, t => t != null && t.id == typeId);
        GameObject mobObject;
        if (type.mobPrefab != null)
        {
            mobObject = Instantiate(type.mobPrefab, pos, Quaternion.identity);
        }
        else
        {
            mobObject = new GameObject(type.name);
            mobObject.transform.position = pos;
        }
        Mob mob = mobObject.GetComponent<Mob>();
        if (mob == null)
        {
            mob = mobObject.AddComponent<Mob>();
        }
        HitableMob hitable = mobObject.GetComponent<HitableMob>();
        if (hitable == null)
        {
            hitable = mobObject.AddComponent<HitableMob>();
        }
        mob.id = mobId;
        mob.mobType = type;
        mob.multiplier = multiplier;
        mob.bossMultiplier = bossMultiplier;
        mob.hitable = hitable;
        hitable.mob = mob;
        hitable.SetId(mobId);
        hitable.hp = hitable.maxHp;
        mob.ready = true;
        if (MobManager.Instance != null)
        {
            MobManager.Instance.mobs[mobId] = mob;
        }
    }
}

public class GameLoop : MonoBehaviour
{
    public class MobSpawn
    {
        public MobType mob;
        public int dayStart;
        public int dayPeak;
        public float maxWeight;
        public float currentWeight;
    }

    public static GameLoop Instance;
    public static int currentMobCap;

    public MobSpawn[] mobs;
    public MobType[] bosses;
    public int currentDay;
    private readonly System.Random random = new System.Random();

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MobType SelectMobToSpawn(bool shrine)
    {
        float total = 0f;
        foreach (MobSpawn spawn in mobs)
        {
            total += spawn.currentWeight;
        }
        float roll = (float)random.NextDouble() * total;
        foreach (MobSpawn spawn in mobs)
        {
            if (spawn.currentWeight <= 0f)
            {
                continue;
            }
            roll -= spawn.currentWeight;
            if (roll <= 0f)
            {
                return spawn.mob;
            }
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DayLoop()
    {
        foreach (MobSpawn spawn in mobs)
        {
            if (currentDay < spawn.dayStart)
            {
                spawn.currentWeight = 0f;
            }
            else if (currentDay >= spawn.dayPeak || spawn.dayPeak <= spawn.dayStart)
            {
                spawn.currentWeight = spawn.maxWeight;
            }
            else
            {
                spawn.currentWeight = spawn.maxWeight * (currentDay - spawn.dayStart) / (spawn.dayPeak - spawn.dayStart);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartNight()
    {
        CheckMobSpawns();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckMobSpawns()
    {
        if (MobManager.Instance == null || MobSpawner.Instance == null || MobManager.Instance.mobs.Count >= currentMobCap)
        {
            return;
        }
        MobType type = SelectMobToSpawn(false);
        if (type != null)
        {
            MobSpawner.Instance.ServerSpawnNewMob(MobManager.Instance.GetNextId(), type.id, transform.position, 1f, 1f, Mob.BossType.None, -1);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartBoss()
    {
        if (MobManager.Instance == null || MobSpawner.Instance == null || bosses == null || bosses.Length == 0)
        {
            return;
        }
        MobType boss = bosses[random.Next(bosses.Length)];
        MobSpawner.Instance.ServerSpawnNewMob(MobManager.Instance.GetNextId(), boss.id, transform.position, 1f, 1f, Mob.BossType.Actual, -1);
    }
}

public class SpawnZone : MonoBehaviour
{
    public List<GameObject> entities = new List<GameObject>();
    public float roamDistance;
    public float renderDistance;
    public int entityCap;
    public float respawnTime;
    public bool despawn;
    public LayerMask whatIsGround;
    private int id;

    public void SetId(int id)
    {
        this.id = id;
    }
}

public class MobZone : SpawnZone
{
    public MobType mobType;
}

public class MobZoneManager : MonoBehaviour
{
    public static MobZoneManager Instance;

    public Dictionary<int, SpawnZone> zones = new Dictionary<int, SpawnZone>();
    private int nextId;

    private void Awake()
    {
        Instance = this;
    }

    public int GetNextId()
    {
        return nextId++;
    }

    public void AddZone(SpawnZone zone, int id)
    {
        zones[id] = zone;
    }
}

public class MobHpBar : MonoBehaviour
{
    private GameObject currentMob;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMob(GameObject mob)
    {
        currentMob = mob;
    }

    public void RemoveMob()
    {
        currentMob = null;
    }
}
