// Stand-in for Muck's combat objects (Hitable, HitableMob, HitableResource, HitableActor, projectiles, attack effects, hitboxes), written from how the mod calls them.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Hitable : MonoBehaviour
{
    public int hp;
    public int maxHp;
    public string entityName;
    public bool canHitMoreThanOnce;
    protected int id;

    public int GetId()
    {
        return id;
    }

    public void SetId(int id)
    {
        this.id = id;
    }
}

public class HitableMob : Hitable
{
    public Mob mob;
    public float maxFractionHit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(int damage, float sharpness, int hitEffect, Vector3 pos, int fromPlayer)
    {
        ExecuteHit(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExecuteHit(int damage)
    {
        if (hp <= 0)
        {
            return;
        }
        hp -= damage;
        if (hp <= 0)
        {
            hp = 0;
            OnKill();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnKill()
    {
        if (MobManager.Instance != null)
        {
            MobManager.Instance.mobs.Remove(id);
        }
        Destroy(gameObject);
    }
}

public class HitableResource : Hitable
{
    public InventoryItem dropItem;
    public InventoryItem[] dropExtra;
    public float[] dropChance;
    public LootDrop dropTable;
    public int amount;
    public InventoryItem.ItemType compatibleItem;
    public int minTier;
    private Vector3 defaultScale = Vector3.one;

    public void Hit(int damage, float sharpness, int hitEffect, Vector3 pos, int fromPlayer)
    {
        if (hp <= 0)
        {
            return;
        }
        hp -= damage;
        if (hp <= 0)
        {
            hp = 0;
            OnKill();
        }
    }

    public void OnKill()
    {
        if (ResourceManager.Instance != null)
        {
            ResourceManager.Instance.list.Remove(id);
        }
        Destroy(gameObject);
    }

    public void SetDefaultScale(Vector3 scale)
    {
        defaultScale = scale;
    }

    public void PopIn()
    {
        transform.localScale = defaultScale;
    }
}

public class HitableActor : Hitable
{
    public enum ActorType { Player }

    public ActorType actorType;
}

public class HitboxDamage : MonoBehaviour
{
    public int baseDamage;
}

public class SpawnAttackFx : MonoBehaviour
{
    public Transform spawnPos;
    public GameObject[] attackFx;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnFx(int n)
    {
        Instantiate(attackFx[n], spawnPos.position, spawnPos.rotation);
    }
}

public class SpawnEffect : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        // Cosmetic burst: nothing visible in the stand-in.
    }
}

public class AreaEffect : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        // Physics triggers are not simulated by the stand-in.
    }
}

public class EnemyProjectile : MonoBehaviour
{
    public int damage;
    public bool collideWithPlayerAndBuildOnly;
    public bool ignoreGround;
    public float hideFxDistance;
    public GameObject hitFx;
    public Transform spawnPos;
    private float colliderEnabledAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisableCollider(float time)
    {
        colliderEnabledAt = Time.time + time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision other)
    {
        if (Time.time < colliderEnabledAt)
        {
            return;
        }
        if (hitFx != null)
        {
            Instantiate(hitFx, transform.position, Quaternion.identity);
        }
        Destroy(gameObject);
    }
}

public class ProjectileController : MonoBehaviour
{
    public static ProjectileController Instance;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnMobProjectile(Vector3 spawnPos, Vector3 direction, float force, int itemId, int mobObjectId)
    {
        InventoryItem item;
        if (ItemManager.Instance == null || !ItemManager.Instance.allItems.TryGetValue(itemId, out item) || item.prefab == null)
        {
            return;
        }
        Quaternion rotation = direction.sqrMagnitude > 0f ? Quaternion.LookRotation(direction) : Quaternion.identity;
        GameObject projectile = Instantiate(item.prefab, spawnPos, rotation);
        EnemyProjectile enemyProjectile = projectile.GetComponent<EnemyProjectile>();
        Mob mob;
        if (enemyProjectile != null)
        {
            float multiplier = MobManager.Instance != null && MobManager.Instance.mobs.TryGetValue(mobObjectId, out mob) ? mob.multiplier : 1f;
            enemyProjectile.damage = (int)(item.attackDamage * multiplier);
        }
    }
}

public class ProjectileAttackNoGravity : MonoBehaviour
{
    public InventoryItem projectile;
    public float attackForce;

    public void SpawnProjectilePredictNextPosition()
    {
        Mob mob = GetComponent<Mob>();
        Vector3 origin = transform.position;
        Vector3 aim = mob.target != null ? mob.target.position : origin + transform.forward;
        ProjectileController.Instance.SpawnMobProjectile(origin, (aim - origin).normalized, attackForce, projectile.id, mob.id);
    }
}
