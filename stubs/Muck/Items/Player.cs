// Stand-in for Muck's local and server player classes (PlayerStatus, PlayerMovement, Player, MoveCamera, OtherInput, combat helpers), written from how the mod calls them.
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

public class PlayerStatus : MonoBehaviour
{
    public static PlayerStatus Instance;

    public float hp = 100f;
    public int maxHp = 100;
    public float shield;
    public int maxShield;
    public float stamina = 100f;
    public float maxStamina = 100f;
    public float hunger = 100f;
    public float maxHunger = 100f;
    public int draculaStacks;
    public bool adrenalineBoost;
    public InventoryItem[] armor = new InventoryItem[4];
    public GameObject windParticles;
    private bool dead;
    private float staminaDrainRate = 10f;
    private float staminaRegenRate = 10f;
    private float jumpDrain = 10f;
    private float drownDamage = 5f;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (PlayerMovement.Instance != null)
        {
            Stamina();
        }
    }

    private void Start()
    {
        InvokeRepeating(nameof(SlowUpdate), 0.5f, 0.5f);
    }

    // Twice a second: a player under water with no stamina left drowns a little.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SlowUpdate()
    {
        if (PlayerMovement.Instance != null && PlayerMovement.Instance.IsUnderWater() && stamina <= 0f)
        {
            LoseHp(drownDamage);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Stamina()
    {
        PlayerMovement movement = PlayerMovement.Instance;
        if (movement.IsUnderWater())
        {
            stamina -= staminaDrainRate * Time.deltaTime;
        }
        else if (movement.grounded)
        {
            stamina += staminaRegenRate * Time.deltaTime;
        }
        stamina = Mathf.Clamp(stamina, 0f, maxStamina);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DealDamage(int damage, int damageType = 0, bool ignoreProtection = false)
    {
        LoseHp(damage);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Damage(int newHp, int damageType = 0, bool ignoreProtection = false)
    {
        LoseHp(hp + shield - newHp);
    }

    // A hit dealt here and a new hp set by the host are two ways in; the shield takes the loss first.
    private void LoseHp(float damage)
    {
        float absorbed = Mathf.Min(shield, damage);
        shield -= absorbed;
        hp -= damage - absorbed;
        if (hp <= 0f && !dead)
        {
            hp = 0f;
            PlayerDied();
        }
    }

    public void Heal(int amount)
    {
        hp = Mathf.Min(hp + amount, maxHp);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PlayerDied()
    {
        dead = true;
        foreach (InventoryCell cell in InventoryUI.Instance.allCells)
        {
            cell.RemoveItem();
        }
        for (int i = 0; i < armor.Length; i++)
        {
            armor[i] = null;
        }
    }

    public void Respawn()
    {
        dead = false;
        hp = maxHp;
        stamina = maxStamina;
        hunger = maxHunger;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateArmor(int armorSlot, int itemId)
    {
        armor[armorSlot] = itemId < 0 ? null : ItemManager.Instance.allItems[itemId];
    }

    public void UpdateStats()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetArmorRatio()
    {
        int total = 0;
        foreach (InventoryItem item in armor)
        {
            if (item != null)
            {
                total += item.armor;
            }
        }
        return total / 100f;
    }

    public void EnterOcean()
    {
    }
}

public class PlayerMovement : MonoBehaviour
{
    public static PlayerMovement Instance;

    public Transform playerCam;
    public Transform orientation;
    public bool grounded;
    public bool dead;
    private float maxWalkSpeed = 6.5f;
    private float maxRunSpeed = 13f;
    private float fallSpeed;
    private float swimUpSpeed = 4f;
    private Rigidbody rb;
    private Collider playerCollider;

    private void Awake()
    {
        Instance = this;
        rb = GetComponent<Rigidbody>();
        playerCollider = GetComponent<Collider>();
    }

    public bool IsUnderWater()
    {
        return transform.position.y < 0f;
    }

    private void FixedUpdate()
    {
        if (IsUnderWater())
        {
            WaterMovement();
        }
        else
        {
            Movement();
        }
    }

    // Walks along the movement axes (relative to orientation when set) at the walking speed.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Movement()
    {
        Vector3 input = Vector3.ClampMagnitude(new Vector3(Input.GetAxisRaw("Horizontal"), 0f, Input.GetAxisRaw("Vertical")), 1f);
        Transform basis = orientation != null ? orientation : transform;
        transform.position += (basis.right * input.x + basis.forward * input.z) * maxWalkSpeed * Time.fixedDeltaTime;
    }

    // Swims along the movement axes, and up with the jump key (space) while there is stamina.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void WaterMovement()
    {
        Movement();
        if (Input.GetKey(KeyCode.Space) && PlayerStatus.Instance != null && PlayerStatus.Instance.stamina > 0f)
        {
            transform.position += Vector3.up * swimUpSpeed * Time.fixedDeltaTime;
        }
    }

    /// <summary>
    /// Always zero in this stub, while the game's movement reports the player's actual velocity.
    /// </summary>
    public Vector3 GetVelocity()
    {
        return Vector3.zero;
    }

    public Rigidbody GetRb()
    {
        return rb;
    }

    public Collider GetPlayerCollider()
    {
        return playerCollider;
    }
}

public class Player
{
    public int id;
    public string username;
    public SteamId steamId;
    public bool joined;
    public bool ready;
    public bool loading;
    public bool dead;
    public int currentHp = 100;
    public int totalArmor;
    // One count per powerup the item tables hold.
    public int[] powerups = new int[ItemManager.Instance != null ? ItemManager.Instance.allPowerups.Count : 0];
    public int[] armor = { -1, -1, -1, -1 };
    public Dictionary<string, int> stats = new Dictionary<string, int>();
    public Vector3 pos;
    public Color color;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public int Damage(int damageDone)
    {
        currentHp -= damageDone;
        return currentHp;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateArmor(int armorSlot, int itemId)
    {
        armor[armorSlot] = itemId;
        totalArmor = 0;
        foreach (int id in armor)
        {
            if (id >= 0 && ItemManager.Instance.allItems.ContainsKey(id))
            {
                totalArmor += ItemManager.Instance.allItems[id].armor;
            }
        }
    }
}

public class MoveCamera : MonoBehaviour
{
    public enum CameraState { Player }

    public static MoveCamera Instance;

    public CameraState state;
    public Camera mainCam;
    public Camera gunCamera;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Empty here, so the camera never follows or turns with the player as it does in the game.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
    }
}

public class OtherInput : MonoBehaviour
{
    public enum CraftingState { Inventory, Workbench, Anvil, Chest, BlastFurnace }

    public static OtherInput Instance;

    public CraftingState craftingState;
    public Chest currentChest;
    public InventoryExtensions chest;
    public CraftingUI workbench;
    public CraftingUI handcrafts;

    private void Awake()
    {
        Instance = this;
    }

    public bool IsAnyMenuOpen()
    {
        return InventoryUI.Instance.gameObject.activeSelf;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ToggleInventory(CraftingState state)
    {
        craftingState = state;
        InventoryUI.Instance.gameObject.SetActive(!InventoryUI.Instance.gameObject.activeSelf);
    }
}

public class HitBox : MonoBehaviour
{
    public LayerMask whatIsHittable;
    public Transform playerCam;

    /// <summary>
    /// Empty in this stub, so a swing hits nothing, whereas in the game the hitbox finds and
    /// damages what it touches.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UseHitbox()
    {
    }
}

public class Arrow : MonoBehaviour
{
    public int damage;

    // The arrow hits the mob it collides with: its damage times the shooter's strength, sent to the server.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision other)
    {
        HitableMob mob = other.gameObject != null ? other.gameObject.GetComponentInParent<HitableMob>() : null;
        if (mob == null || PowerupInventory.Instance == null)
        {
            return;
        }
        int hit = Mathf.RoundToInt(damage * PowerupInventory.Instance.GetStrengthMultiplier(null));
        ClientSend.PlayerDamageMob(mob.GetId(), hit, 1f, 0, transform.position, (int)InventoryItem.ItemType.Bow);
    }
}

public class ImpactDamage : MonoBehaviour
{
    public int baseDamage;
    public float radius;
    public bool decreaseWithDistance;

    public void SetDamage(int damage)
    {
        baseDamage = damage;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
    }
}

public class DetectInteractables : MonoBehaviour
{
    public Interactable currentInteractable;
    private Transform interactUi;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class RotateNeck : MonoBehaviour
{
    public Mob mob;
    public Transform neck;
    public Transform neckForward;
    public Transform head;
    public Transform realHead;
    private Transform currentBreath;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
    }
}
