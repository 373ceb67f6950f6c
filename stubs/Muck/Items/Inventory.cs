// Stand-in for Muck's inventory classes (InventoryCell, InventoryUI, CraftingUI, UiEvents, UnlockedAlert, Hotbar, UseInventory, PowerupInventory), written from how the mod calls them.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InventoryCell : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler
{
    public enum CellType { Inventory, Crafting, Chest }

    public CellType cellType;
    public int cellId;
    public InventoryItem currentItem;
    public InventoryItem spawnItem;
    public InventoryItem.ItemTag[] tags = new InventoryItem.ItemTag[0];
    public Image itemImage;
    private float overlayAlpha;

    public void SetOverlayAlpha(float alpha)
    {
        overlayAlpha = alpha;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ForceAddItem(InventoryItem item, int amount)
    {
        currentItem = ScriptableObject.CreateInstance<InventoryItem>();
        currentItem.Copy(item, amount);
        UpdateCell();
    }

    public void RemoveItem()
    {
        currentItem = null;
        UpdateCell();
    }

    /// <summary>
    /// This stub leaves the method empty, so a cell never redraws after a change. Muck's version
    /// refreshes the cell's icon and amount display.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateCell()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsItemCompatibleWithCell(InventoryItem item)
    {
        if (tags.Length == 0)
        {
            return true;
        }
        return System.Array.IndexOf(tags, item.tag) >= 0;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnPointerDown(PointerEventData eventData)
    {
        InventoryItem held = InventoryUI.Instance.currentMouseItem;
        if (held != null && !IsItemCompatibleWithCell(held))
        {
            return;
        }
        InventoryUI.Instance.currentMouseItem = currentItem;
        currentItem = held;
        UpdateCell();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (currentItem != null)
        {
            ItemInfo.Instance.SetText(currentItem.name, false);
        }
    }
}

public class InventoryUI : MonoBehaviour
{
    public static InventoryUI Instance;

    public List<InventoryCell> cells = new List<InventoryCell>();
    public InventoryCell[] hotkeyCells = new InventoryCell[0];
    public InventoryCell[] armorCells = new InventoryCell[0];
    public InventoryCell[] allCells = new InventoryCell[0];
    public InventoryCell leftHand;
    public InventoryCell arrows;
    public InventoryItem currentMouseItem;
    public Transform inventoryParent;
    public Transform hotkeysTransform;
    public Transform armorTransform;
    public Transform leftTransform;
    public InventoryExtensions CraftingUi;

    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void FillCellList()
    {
        cells.Clear();
        cells.AddRange(inventoryParent.GetComponentsInChildren<InventoryCell>());
        cells.AddRange(hotkeysTransform.GetComponentsInChildren<InventoryCell>());
    }

    public bool CanPickup(InventoryItem item)
    {
        foreach (InventoryCell cell in cells)
        {
            if (cell.currentItem == null || cell.currentItem.id == item.id)
            {
                return true;
            }
        }
        return false;
    }

    public int AddItemToInventory(InventoryItem item)
    {
        foreach (InventoryCell cell in cells)
        {
            if (cell.currentItem != null && cell.currentItem.id == item.id)
            {
                cell.currentItem.amount += item.amount;
                cell.UpdateCell();
                return 0;
            }
        }
        foreach (InventoryCell cell in cells)
        {
            if (cell.currentItem == null)
            {
                cell.ForceAddItem(item, item.amount);
                return 0;
            }
        }
        return item.amount;
    }

    public bool HasItem(InventoryItem item)
    {
        int total = 0;
        foreach (InventoryCell cell in cells)
        {
            if (cell.currentItem != null && cell.currentItem.id == item.id)
            {
                total += cell.currentItem.amount;
            }
        }
        return total >= item.amount;
    }

    public void RemoveItem(InventoryItem item)
    {
        int left = item.amount;
        foreach (InventoryCell cell in cells)
        {
            if (left <= 0)
            {
                return;
            }
            if (cell.currentItem != null && cell.currentItem.id == item.id)
            {
                int taken = Mathf.Min(left, cell.currentItem.amount);
                cell.currentItem.amount -= taken;
                left -= taken;
                if (cell.currentItem.amount <= 0)
                {
                    cell.RemoveItem();
                }
                else
                {
                    cell.UpdateCell();
                }
            }
        }
    }

    public int GetMoney()
    {
        int money = 0;
        foreach (InventoryCell cell in cells)
        {
            if (cell.currentItem != null && cell.currentItem.name == "Coin")
            {
                money += cell.currentItem.amount;
            }
        }
        return money;
    }

    public void UseMoney(int amount)
    {
        InventoryItem coin = ScriptableObject.CreateInstance<InventoryItem>();
        coin.Copy(ItemManager.Instance.GetItemByName("Coin"), amount);
        RemoveItem(coin);
    }

    public bool HoldingItem()
    {
        return currentMouseItem != null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CraftItem(InventoryItem item)
    {
        foreach (InventoryItem.CraftRequirement requirement in item.requirements)
        {
            InventoryItem needed = ScriptableObject.CreateInstance<InventoryItem>();
            needed.Copy(requirement.item, requirement.amount);
            RemoveItem(needed);
        }
        InventoryItem crafted = ScriptableObject.CreateInstance<InventoryItem>();
        crafted.Copy(item, item.craftAmount);
        AddItemToInventory(crafted);
    }
}

public class InventoryExtensions : MonoBehaviour
{
}

public class CraftingUI : InventoryExtensions
{
    public class Tab
    {
        public InventoryItem[] items = new InventoryItem[0];
    }

    public Tab[] tabs = new Tab[0];
    public Transform tabParent;
    public RectTransform cellsParent;
    public RectTransform cellsParentParent;
    public RectTransform cellsParentParentParent;
    public GameObject cellPrefab;
    private List<InventoryCell> cells = new List<InventoryCell>();
    private int tabSelected;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateCraftables()
    {
        InventoryItem[] items = tabs[tabSelected].items;
        for (int i = 0; i < cells.Count; i++)
        {
            cells[i].currentItem = i < items.Length ? items[i] : null;
            cells[i].UpdateCell();
        }
    }

    private void UpdateTabs()
    {
        UpdateCraftables();
    }
}

public class UnlockedAlert : MonoBehaviour
{
}

public class UiEvents : MonoBehaviour
{
    public static UiEvents Instance;

    public bool[] alertCleared = new bool[0];
    private bool[] unlockedHard = new bool[0];
    private bool[] unlockedSoft = new bool[0];
    private bool[] stationsUnlocked = new bool[0];
    private Queue<int> idsToUnlock = new Queue<int>();

    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start()
    {
        int count = ItemManager.Instance.allItems.Count;
        unlockedHard = new bool[count];
        unlockedSoft = new bool[count];
        stationsUnlocked = new bool[count];
        alertCleared = new bool[count];
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void AddPickup(InventoryItem item)
    {
        unlockedHard[item.id] = true;
        CheckNewUnlocks(item.id);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PlaceInInventory(InventoryItem item)
    {
        unlockedHard[item.id] = true;
        CheckNewUnlocks(item.id);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CheckProcessedItem(int itemId)
    {
        unlockedHard[itemId] = true;
        CheckNewUnlocks(itemId);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void StationUnlock(int stationId)
    {
        stationsUnlocked[stationId] = true;
        CheckNewUnlocks(stationId);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CheckNewUnlocks(int itemId)
    {
        foreach (InventoryItem item in ItemManager.Instance.allItems.Values)
        {
            if (unlockedSoft[item.id] || !item.craftable || item.requirements == null)
            {
                continue;
            }
            bool stationOk = item.stationRequirement == null || stationsUnlocked[item.stationRequirement.id];
            bool usesItem = false;
            foreach (InventoryItem.CraftRequirement requirement in item.requirements)
            {
                usesItem |= requirement.item.id == itemId;
            }
            if (stationOk && usesItem)
            {
                unlockedSoft[item.id] = true;
                idsToUnlock.Enqueue(item.id);
            }
        }
        Unlock();
    }

    private void Unlock()
    {
        while (idsToUnlock.Count > 0)
        {
            idsToUnlock.Dequeue();
        }
    }

    public void AddPowerup(Powerup powerup)
    {
    }
}

public class Hotbar : MonoBehaviour
{
    public static Hotbar Instance;

    public InventoryItem currentItem;
    public int currentActive;

    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateHotbar()
    {
        InventoryCell cell = InventoryUI.Instance.hotkeyCells.Length > currentActive ? InventoryUI.Instance.hotkeyCells[currentActive] : null;
        currentItem = cell == null ? null : cell.currentItem;
        UseInventory.Instance.SetWeapon(currentItem);
    }
}

public class UseInventory : MonoBehaviour
{
    public static UseInventory Instance;

    public Animator animator;
    public Transform renderTransform;
    public MeshFilter meshFilter;
    public MeshRenderer meshRenderer;
    public HitBox hitBox;
    public RandomSfx swingSfx;
    public InventoryItem currentItem;

    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetWeapon(InventoryItem item)
    {
        currentItem = item;
        if (item != null && renderTransform != null)
        {
            // The held weapon takes the item's own pose (the mod mirrors this for the left hand in MuckPackDualWieldState).
            renderTransform.localPosition = item.positionOffset;
            renderTransform.localRotation = Quaternion.Euler(item.rotationOffset);
            renderTransform.localScale = Vector3.one * item.scale;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Use()
    {
    }
}

public class PowerupInventory : MonoBehaviour
{
    public static PowerupInventory Instance;

    public GameObject powerupFx;
    public AudioClip goodPowerupSfx;
    private int[] powerups = new int[0];
    private float juiceSpeed = 1f;

    private void Awake()
    {
        Instance = this;
        powerups = new int[ItemManager.Instance.allPowerups.Count];
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void AddPowerup(int powerupId)
    {
        powerups[powerupId]++;
    }

    public void StartJuice()
    {
        juiceSpeed = 1f;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetStrengthMultiplier(int[] playerPowerups)
    {
        // Each Dumbbell adds 0.1 (the pack's rebalanced postfix takes exactly that off again).
        int[] stacks = playerPowerups ?? powerups;
        int dumbbell;
        return ItemManager.Instance.stringToPowerupId.TryGetValue("Dumbbell", out dumbbell) && dumbbell < stacks.Length
            ? 1f + 0.1f * stacks[dumbbell]
            : 1f;
    }

    /// <summary>
    /// From here to the end, this stub returns fixed neutral values and ignores the powerup array:
    /// 1 for the multipliers, and 0 for crit chance, extra HP and shield. Muck's versions scale
    /// these with the player's powerup stacks.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetSpeedMultiplier(int[] playerPowerups) { return 1f; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetAttackSpeedMultiplier(int[] playerPowerups) { return 1f; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetSniperScopeMultiplier(int[] playerPowerups) { return 1f; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetSniperScopeDamageMultiplier(int[] playerPowerups) { return 1f; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetEnforcerMultiplier(int[] playerPowerups, float speed) { return 1f; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetCritChance(int[] playerPowerups) { return 0f; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetDefenseMultiplier(int[] playerPowerups) { return 1f; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetFallWingsMultiplier(int[] playerPowerups) { return 1f; }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public float GetKnockbackMultiplier(int[] playerPowerups) { return 1f; }

    public float GetAdrenalineBoost(int[] playerPowerups) { return 1f; }

    public int GetHpMultiplier(int[] playerPowerups) { return 0; }

    public int GetShield(int[] playerPowerups) { return 0; }
}
