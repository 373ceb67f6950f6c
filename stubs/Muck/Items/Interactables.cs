// Stand-in for Muck's interactable world objects (Interactable, SharedObject, loot containers, pickups, graves, pings, shrines, Boat, Map), written from how the mod calls them.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public interface Interactable
{
    void Interact();
    void LocalExecute();
    void AllExecute();
    void ServerExecute(int fromClient);
    void RemoveObject();
    string GetName();
    bool IsStarted();
}

public interface SharedObject
{
    void SetId(int id);
    int GetId();
}

public class LootContainerInteract : MonoBehaviour, Interactable, SharedObject
{
    public int price;
    public float white;
    public float blue;
    public float gold;
    private int id;
    private bool opened;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Interact()
    {
        InventoryUI.Instance.UseMoney(price);
    }

    public void LocalExecute()
    {
    }

    public void AllExecute()
    {
        opened = true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ServerExecute(int fromClient)
    {
        Powerup powerup = ItemManager.Instance.GetRandomPowerup(white, blue, gold);
        ItemManager.Instance.DropPowerupAtPosition(powerup.id, transform.position, ItemManager.Instance.GetNextId());
    }

    public void RemoveObject()
    {
        Destroy(gameObject);
    }

    public string GetName()
    {
        return "Open chest (" + price + " gold)";
    }

    public bool IsStarted()
    {
        return opened;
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

public class PickupInteract : MonoBehaviour, Interactable, SharedObject
{
    public InventoryItem item;
    public int amount = 1;
    private int id;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Interact()
    {
        InventoryItem picked = ScriptableObject.CreateInstance<InventoryItem>();
        picked.Copy(item, amount);
        InventoryUI.Instance.AddItemToInventory(picked);
        RemoveObject();
    }

    public void LocalExecute()
    {
    }

    public void AllExecute()
    {
    }

    public void ServerExecute(int fromClient)
    {
        ServerSend.PickupInteract(fromClient, id);
    }

    public void RemoveObject()
    {
        Destroy(gameObject);
    }

    public string GetName()
    {
        return item.name;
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

public class AddToResources : MonoBehaviour
{
    public bool chest;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class GraveInteract : MonoBehaviour, Interactable
{
    public string username;
    public float timeLeft;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetTime(float time)
    {
        timeLeft = time;
    }

    public void Interact()
    {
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

    public string GetName()
    {
        return "Revive";
    }

    public bool IsStarted()
    {
        return false;
    }
}

public class GravePing : MonoBehaviour
{
    public TextMeshProUGUI pingText;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class ObjectivePing : MonoBehaviour
{
    public string label;

    public void SetText(string text)
    {
        label = text;
    }
}

public class FinishGameInteract : MonoBehaviour, Interactable, SharedObject
{
    private int id;

    public void SetId(int id)
    {
        this.id = id;
    }

    public int GetId()
    {
        return id;
    }

    public void Interact()
    {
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

    public string GetName()
    {
        return "Leave island";
    }

    public bool IsStarted()
    {
        return false;
    }
}

public class ShrineInteractable : MonoBehaviour, Interactable, SharedObject
{
    public LayerMask whatIsGround;
    private int id;
    private bool started;

    public void Interact()
    {
    }

    public void LocalExecute()
    {
    }

    public void AllExecute()
    {
        started = true;
    }

    public void ServerExecute(int fromClient)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DropPowerup()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RemoveObject()
    {
        Destroy(gameObject);
    }

    public string GetName()
    {
        return "Start shrine";
    }

    public bool IsStarted()
    {
        return started;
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

public class Boat : MonoBehaviour
{
    public enum BoatStatus { Hidden, Found, LeftIsland, Sinking }

    public static Boat Instance;

    public BoatStatus status;
    public GameObject wheel;
    public Transform rbTransform;
    public GameObject objectivePing;
    public ObjectivePing boatPing;
    public ObjectivePing wheelPing;
    public Map.MapMarker boatMapMarker;
    public MobType dragonBoss;
    public Transform dragonLandingPosition;
    public Transform dragonSpawnPos;
    public Transform[] landingNodes = new Transform[0];
    private FinishGameInteract wheelInteract;
    private bool sinking;

    private void Awake()
    {
        Instance = this;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void LeaveIsland()
    {
        status = BoatStatus.LeftIsland;
    }

    private void CheckFound()
    {
        if (status == BoatStatus.Hidden)
        {
            status = BoatStatus.Found;
        }
    }
}

public class Map : MonoBehaviour
{
    public enum MarkerType { Player, Hostile }

    public class MapMarker
    {
        public Transform worldObject;
        public MarkerType type;
        public GameObject marker;
    }

    public static Map Instance;

    public bool active;
    public RectTransform map;
    public RawImage mapRender;
    public Transform playerIcon;
    public List<MapMarker> mapMarkers = new List<MapMarker>();
    private float mapRatio = 1f;
    private float mapSize = 1f;
    private Vector3 maxPos;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// This stub leaves the method empty, so no map image is ever built. Muck's Map draws its
    /// picture of the island here.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void GenerateMap()
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ToggleMap()
    {
        active = !active;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (active)
        {
            ShowPlayers();
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public Vector3 WorldPositionToMap(Vector3 worldPos)
    {
        return new Vector3(worldPos.x * mapRatio, worldPos.z * mapRatio, 0f);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void ShowPlayers()
    {
        if (playerIcon != null && PlayerMovement.Instance != null)
        {
            playerIcon.localPosition = WorldPositionToMap(PlayerMovement.Instance.transform.position);
        }
    }

    public MapMarker AddMarker(Transform worldObject, MarkerType type, Texture2D icon, Color color, string text, float scale)
    {
        MapMarker marker = new MapMarker { worldObject = worldObject, type = type, marker = new GameObject(text) };
        if (map != null)
        {
            marker.marker.transform.SetParent(map, false);
        }
        RawImage image = marker.marker.AddComponent<RawImage>();
        image.texture = icon;
        image.color = color;
        marker.marker.transform.localScale = Vector3.one * scale;
        TMPro.TextMeshProUGUI label = new GameObject("Text").AddComponent<TMPro.TextMeshProUGUI>();
        label.transform.SetParent(marker.marker.transform, false);
        label.text = text;
        mapMarkers.Add(marker);
        return marker;
    }

    public void RemoveMarker(MapMarker marker)
    {
        mapMarkers.Remove(marker);
        Destroy(marker.marker);
    }
}
