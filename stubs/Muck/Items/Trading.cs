// Stand-in for Muck's Woodman trader classes (WoodmanTrades, WoodmanBehaviour, TraderInteract, TraderUI, TradeUi, hahahayes), written from how the mod calls them.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WoodmanTrades : MonoBehaviour
{
    public class Trade
    {
        public InventoryItem item;
        public int amount;
        public int price;
    }

    public static WoodmanTrades Instance;

    public Trade[] trades = new Trade[0];

    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public List<Trade> GetTrades(float priceMultiplier)
    {
        List<Trade> result = new List<Trade>();
        foreach (Trade trade in trades)
        {
            result.Add(new Trade { item = trade.item, amount = trade.amount, price = Mathf.RoundToInt(trade.price * priceMultiplier) });
        }
        return result;
    }
}

public class WoodmanBehaviour : MonoBehaviour
{
    public enum WoodmanType { Trader }

    public GameObject interactObject;
    public int mobZoneId;
}

public class hahahayes : MonoBehaviour
{
    public GameObject helmet;
    public GameObject pants;
    public GameObject shoes;
    public MeshFilter hatFilter;
    public MeshRenderer hatRender;
    public SkinnedMeshRenderer rend;
}

public class TraderInteract : MonoBehaviour, Interactable, SharedObject
{
    private int id;
    private WoodmanBehaviour.WoodmanType type;
    private List<WoodmanTrades.Trade> buy = new List<WoodmanTrades.Trade>();
    private List<WoodmanTrades.Trade> sell = new List<WoodmanTrades.Trade>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetType(WoodmanBehaviour.WoodmanType type, ConsistentRandom rand)
    {
        this.type = type;
        buy = WoodmanTrades.Instance.GetTrades(1f);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Interact()
    {
        TraderUI.Instance.SetTrades(buy, sell, type);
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
        return "Trade with " + type;
    }

    public bool IsStarted()
    {
        return false;
    }

    public void SetId(int id)
    {
        this.id = id;
    }

    public int GetId()
    {
        return id;
    }
}

public class TraderUI : MonoBehaviour
{
    public static TraderUI Instance;

    public GameObject root;
    public TextMeshProUGUI title;
    public Transform listParent;
    public GameObject tradePrefab;
    private List<WoodmanTrades.Trade> buy = new List<WoodmanTrades.Trade>();
    private List<WoodmanTrades.Trade> sell = new List<WoodmanTrades.Trade>();

    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetTrades(List<WoodmanTrades.Trade> buy, List<WoodmanTrades.Trade> sell, WoodmanBehaviour.WoodmanType type)
    {
        this.buy = buy;
        this.sell = sell;
        root.SetActive(true);
        OpenBuy();
    }

    public void OpenBuy()
    {
        FillTrades(buy, true);
    }

    public void OpenSell()
    {
        FillTrades(sell, false);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void FillTrades(List<WoodmanTrades.Trade> trades, bool buy)
    {
        foreach (TradeUi row in listParent.GetComponentsInChildren<TradeUi>(true))
        {
            Destroy(row.gameObject);
        }
        foreach (WoodmanTrades.Trade trade in trades)
        {
            Instantiate(tradePrefab, listParent).GetComponent<TradeUi>().SetTrade(trade, buy);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Hide()
    {
        root.SetActive(false);
    }
}

public class TradeUi : MonoBehaviour
{
    public new TextMeshProUGUI name;
    public TextMeshProUGUI price;
    public TextMeshProUGUI buyText;
    public RawImage itemIcon;
    public GameObject button;
    public GameObject overlay;
    private WoodmanTrades.Trade trade;
    private bool buy;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetTrade(WoodmanTrades.Trade t, bool buy)
    {
        trade = t;
        this.buy = buy;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void BuySell()
    {
        InventoryItem item = ScriptableObject.CreateInstance<InventoryItem>();
        item.Copy(trade.item, trade.amount);
        if (buy)
        {
            if (InventoryUI.Instance.GetMoney() < trade.price)
            {
                return;
            }
            InventoryUI.Instance.UseMoney(trade.price);
            InventoryUI.Instance.AddItemToInventory(item);
        }
        else
        {
            InventoryUI.Instance.RemoveItem(item);
            InventoryItem coins = ScriptableObject.CreateInstance<InventoryItem>();
            coins.Copy(ItemManager.Instance.GetItemByName("Coin"), trade.price);
            InventoryUI.Instance.AddItemToInventory(coins);
        }
    }
}
