// Stand-in for Muck's chest and station classes (Chest, ChestManager, ChestUI, CauldronSync, FurnaceSync, CraftingInteract, BuildManager, ...), written from how the mod calls them.
using System.Collections.Generic;
using UnityEngine;

public class Chest : MonoBehaviour
{
    public int id;
    public InventoryItem[] cells = new InventoryItem[0];
    public bool[] locked = new bool[0];

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void InitChest(List<InventoryItem> items)
    {
        for (int i = 0; i < items.Count && i < cells.Length; i++)
        {
            cells[i] = items[i];
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool IsUsed()
    {
        return OtherInput.Instance.currentChest == this;
    }
}

public class ChestManager : MonoBehaviour
{
    public static ChestManager Instance;

    public Dictionary<int, Chest> chests = new Dictionary<int, Chest>();

    private void Awake()
    {
        Instance = this;
    }

    public void AddChest(Chest chest, int id)
    {
        chest.id = id;
        chests[id] = chest;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateChest(int chestId, int cellId, int itemId, int amount)
    {
        Chest chest = chests[chestId];
        if (itemId < 0 || amount <= 0)
        {
            chest.cells[cellId] = null;
            return;
        }
        InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
        item.Copy(ItemManager.Instance.allItems[itemId], amount);
        chest.cells[cellId] = item;
    }
}

public class ChestUI : InventoryExtensions
{
    public InventoryCell[] cells = new InventoryCell[0];

    public void CopyChest(Chest chest, bool firstOpen)
    {
        for (int i = 0; i < cells.Length && i < chest.cells.Length; i++)
        {
            cells[i].currentItem = chest.cells[i];
            cells[i].UpdateCell();
        }
    }
}

public class ChestSfx : MonoBehaviour
{
    public bool open;

    public void OpenChest()
    {
        open = true;
    }

    public void CloseChest()
    {
        open = false;
    }
}

public class ChestInteract : MonoBehaviour, Interactable
{
    public OtherInput.CraftingState state = OtherInput.CraftingState.Chest;

    public void Interact()
    {
        OtherInput.Instance.currentChest = GetComponent<Chest>();
        OtherInput.Instance.ToggleInventory(state);
    }

    public void LocalExecute()
    {
    }

    public void AllExecute()
    {
    }

    public void ServerExecute(int fromClient)
    {
    }

    public void RemoveObject()
    {
        Destroy(gameObject);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetName()
    {
        return "Open chest";
    }

    public bool IsStarted()
    {
        return false;
    }
}

public class CauldronSync : Chest
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ProcessItem()
    {
    }
}

public class CauldronUI : MonoBehaviour
{
    public static CauldronUI Instance;

    public InventoryItem[] processableFood = new InventoryItem[0];
    public InventoryCell[] cells = new InventoryCell[0];

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
    }

    public void CopyChest(Chest chest)
    {
        for (int i = 0; i < cells.Length && i < chest.cells.Length; i++)
        {
            cells[i].currentItem = chest.cells[i];
            cells[i].UpdateCell();
        }
    }
}

public class FurnaceSync : Chest
{
    private bool processing;
    private float timeToProcess;
    private float currentProcessTime;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool CanProcess()
    {
        return cells.Length > 1 && cells[1] != null && cells[1].processable;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void StartProcessing()
    {
        processing = true;
        currentProcessTime = 0f;
        timeToProcess = cells[1].processTime;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!processing)
        {
            return;
        }
        currentProcessTime += Time.deltaTime;
        // When the timer runs out this stub only clears the flag, while Muck's furnace also turns
        // the input into its processed item.
        if (currentProcessTime >= timeToProcess)
        {
            processing = false;
        }
    }
}

public class CraftingInteract : MonoBehaviour, Interactable
{
    public OtherInput.CraftingState state;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Interact()
    {
        OtherInput.Instance.ToggleInventory(state);
    }

    public void LocalExecute()
    {
    }

    public void AllExecute()
    {
    }

    public void ServerExecute(int fromClient)
    {
    }

    public void RemoveObject()
    {
        Destroy(gameObject);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetName()
    {
        return state.ToString();
    }

    public bool IsStarted()
    {
        return false;
    }
}

public class BuildManager : MonoBehaviour
{
    public static BuildManager Instance;

    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public GameObject BuildItem(int itemID, int objectId, Vector3 position)
    {
        InventoryItem item = ItemManager.Instance.allItems[itemID];
        GameObject built = item.prefab != null ? Instantiate(item.prefab, position, Quaternion.identity) : new GameObject(item.name);
        built.transform.position = position;
        ResourceManager.Instance.AddObject(objectId, built);
        return built;
    }
}
