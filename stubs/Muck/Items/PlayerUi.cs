// Stand-in for Muck's player-side helpers (PowerupCalculations, PowerupUI, ItemInfo, InventoryStats, CameraShaker, CooldownBar, InputManager, RandomSfx), written from how the mod calls them.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class PowerupCalculations : MonoBehaviour
{
    public static PowerupCalculations Instance;

    public GameObject[] onHitEffects = new GameObject[0];
    public AudioClip sniperSfx;

    private void Awake()
    {
        Instance = this;
    }

    public void SpawnOnHitEffect(int id, bool owner, Vector3 pos, int damage)
    {
        Instantiate(onHitEffects[id], pos, Quaternion.identity);
    }

    public void HitEffect(AudioClip clip)
    {
    }
}

public class PowerupUI : MonoBehaviour
{
    public static PowerupUI Instance;

    private Dictionary<int, GameObject> powerups = new Dictionary<int, GameObject>();

    private void Awake()
    {
        Instance = this;
    }

    public void AddPowerup(int powerupId)
    {
        if (!powerups.ContainsKey(powerupId))
        {
            powerups[powerupId] = new GameObject(ItemManager.Instance.allPowerups[powerupId].name);
        }
    }
}

public class ItemInfo : MonoBehaviour
{
    public static ItemInfo Instance;

    public TextMeshProUGUI text;

    private void Awake()
    {
        Instance = this;
    }

    public void SetText(string t, bool powerup)
    {
        text.text = t;
    }
}

public class InventoryStats : MonoBehaviour
{
    private void UpdateStats()
    {
    }
}

public class CameraShaker : MonoBehaviour
{
    public static CameraShaker Instance;

    public float shake;

    private void Awake()
    {
        Instance = this;
    }

    public void StepShake(float strength)
    {
        shake += strength;
    }

    public void DamageShake(float strength)
    {
        shake += strength;
    }
}

public class CooldownBar : MonoBehaviour
{
    public static CooldownBar Instance;

    public float cooldownTime;

    private void Awake()
    {
        Instance = this;
    }

    public void ResetCooldownTime(float time, bool hide)
    {
        cooldownTime = time;
    }
}

public static class InputManager
{
    public static KeyCode interact;
    public static KeyCode leftClick;
    public static KeyCode rightClick;
}

public class RandomSfx : MonoBehaviour
{
    public AudioClip[] sounds = new AudioClip[0];
    public float pitch = 1f;

    public void Randomize(float pitchVariation)
    {
        pitch = 1f + pitchVariation;
    }
}
