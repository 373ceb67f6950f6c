// Stand-in for Muck's item classes (InventoryItem, Powerup, LootDrop, ItemManager, Item, Fireball), written from how the mod calls them.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class InventoryItem : ScriptableObject
{
    public enum ItemType { Item, Sword, Axe, Pickaxe, Bow, Spear, Hoe, Melee, Wand, Weapon, Tool, Shield, Armor, Ore, Consumable, Buildable, Miscelaneous, RANGED, None }

    public enum ItemTag { None, Food, Tool, ArmorHelmet, ArmorChestplate, ArmorPants, ArmorBoots }

    public enum ItemRarity { Common, UNCOMMON, Rare, Epic, Ultra, Iron }

    public enum ProcessType { None, Smelt }

    public class CraftRequirement
    {
        public InventoryItem item;
        public int amount;
    }

    public int id;
    public string description;
    public int amount;
    public int max;
    public ItemType type;
    public ItemTag tag;
    public ItemRarity rarity;
    public Sprite sprite;
    public Material material;
    public Mesh mesh;
    public GameObject prefab;
    public CraftRequirement[] requirements;
    public int craftAmount;
    public bool craftable;
    public bool unlockWithFirstRequirementOnly;
    public InventoryItem stationRequirement;
    public bool processable;
    public ProcessType processType;
    public float processTime;
    public InventoryItem processedItem;
    public int attackDamage;
    public float attackSpeed;
    public float attackRange;
    public float sharpness;
    public MobType.Weakness[] attackTypes;
    public int resourceDamage;
    public int tier;
    public int armor;
    public ArmorComponent armorComponent;
    public BowComponent bowComponent;
    public float heal;
    public float hunger;
    public float stamina;
    public ScriptableObject fuel;
    public bool stackable;
    public bool buildable;
    public bool grid;
    public bool important;
    public bool swingFx;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public float scale = 1f;

    public void Copy(InventoryItem item, int amount)
    {
        foreach (FieldInfo field in typeof(InventoryItem).GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            field.SetValue(this, field.GetValue(item));
        }
        name = item.name;
        this.amount = amount;
    }

    public bool Compare(InventoryItem other)
    {
        return other != null && id == other.id;
    }

    public bool IsArmour()
    {
        return tag == ItemTag.ArmorHelmet || tag == ItemTag.ArmorChestplate || tag == ItemTag.ArmorPants || tag == ItemTag.ArmorBoots;
    }
}

public class ArmorComponent : ScriptableObject
{
    public string setBonus;
}

public class BowComponent : ScriptableObject
{
    public float projectileSpeed;
    public float colliderDisabledTime;
}

public class Powerup : ScriptableObject
{
    public enum PowerTier { White, Blue, Orange }

    public int id;
    public string description;
    public PowerTier tier;
    public Sprite sprite;
    public Material material;
    public Mesh mesh;

    public string GetColorName()
    {
        return tier == PowerTier.Orange ? "orange" : tier == PowerTier.Blue ? "blue" : "white";
    }

    public Color GetOutlineColor()
    {
        return tier == PowerTier.Orange ? new Color(1f, 0.5f, 0f) : tier == PowerTier.Blue ? Color.blue : Color.white;
    }
}

public class LootDrop : ScriptableObject
{
    public class LootItems
    {
        public InventoryItem item;
        public int amountMin;
        public int amountMax;
        public float dropChance;
    }

    public int id;
    public bool dropOne;
    public LootItems[] loot;
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager Instance;

    public InventoryItem[] allScriptableItems = new InventoryItem[0];
    public Powerup[] powerupsWhite = new Powerup[0];
    public Powerup[] powerupsBlue = new Powerup[0];
    public Powerup[] powerupsOrange = new Powerup[0];
    public LootDrop[] allScriptableDropTables = new LootDrop[0];
    public GameObject dropItem;

    public Dictionary<int, InventoryItem> allItems = new Dictionary<int, InventoryItem>();
    public Dictionary<int, Powerup> allPowerups = new Dictionary<int, Powerup>();
    public Dictionary<string, int> stringToPowerupId = new Dictionary<string, int>();
    public Dictionary<int, GameObject> list = new Dictionary<int, GameObject>();

    private int nextId;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void InitAllItems()
    {
        Instance = this;
        allItems.Clear();
        for (int i = 0; i < allScriptableItems.Length; i++)
        {
            allScriptableItems[i].id = i;
            allItems[i] = allScriptableItems[i];
        }

        allPowerups.Clear();
        stringToPowerupId.Clear();
        foreach (Powerup[] tier in new[] { powerupsWhite, powerupsBlue, powerupsOrange })
        {
            foreach (Powerup powerup in tier)
            {
                powerup.id = allPowerups.Count;
                allPowerups[powerup.id] = powerup;
                stringToPowerupId[powerup.name] = powerup.id;
            }
        }
    }

    public InventoryItem GetItemByName(string name)
    {
        foreach (InventoryItem item in allItems.Values)
        {
            if (item.name == name)
            {
                return item;
            }
        }
        return null;
    }

    public int GetNextId()
    {
        return nextId++;
    }

    public Powerup GetRandomPowerup(float whiteWeight, float blueWeight, float orangeWeight)
    {
        float roll = Random.Range(0f, whiteWeight + blueWeight + orangeWeight);
        Powerup[] tier = roll < whiteWeight ? powerupsWhite : roll < whiteWeight + blueWeight ? powerupsBlue : powerupsOrange;
        return tier.Length == 0 ? null : tier[Random.Range(0, tier.Length)];
    }

    public void DropItemAtPosition(int itemId, int amount, Vector3 pos, int objectID)
    {
        GameObject drop = new GameObject(allItems[itemId].name);
        drop.transform.position = pos;
        Item dropped = drop.AddComponent<Item>();
        dropped.item = ScriptableObject.CreateInstance<InventoryItem>();
        dropped.item.Copy(allItems[itemId], amount);
        list[objectID] = drop;
    }

    public void DropPowerupAtPosition(int powerupId, Vector3 pos, int objectID)
    {
        GameObject drop = new GameObject(allPowerups[powerupId].name);
        drop.transform.position = pos;
        list[objectID] = drop;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void PickupItem(int objectID)
    {
        Destroy(list[objectID]);
        list.Remove(objectID);
    }
}

public class Item : MonoBehaviour
{
    public InventoryItem item;
}

public class Fireball : MonoBehaviour
{
    public InventoryItem fireball;
}
