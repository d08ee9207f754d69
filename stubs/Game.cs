// Stand-in for the game itself (plain): characters, items, inventories, HUD messages and the
// content the game loads. What the local player would see is printed and kept in MessageHud.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public readonly List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(item => item.name.GetStableHashCode() == hash);
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;

    public virtual bool IsPlayer() => false;
    public bool IsOwner() => GetComponent<ZNetView>()?.IsOwner() == true;
    public bool IsDead() => m_health <= 0f;
    public float GetHealth() => m_health;
    public ZDOID GetZDOID() => GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;

    /// <summary>
    /// Shown on the HUD when this is the local player.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer)
            MessageHud.Show(type, msg);
    }

    /// <summary>
    /// Applies the hit, then dies once health has reached zero.
    /// </summary>
    public void Damage(HitData hit)
    {
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
        if (IsDead())
            OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        m_health = Math.Max(0f, m_health - hit.m_damage);
    }

    /// <summary>
    /// Puts the character's own drops on the ground, then destroys it with its ZDO.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        var drop = GetComponent<CharacterDrop>();
        if (drop)
            foreach (var pair in drop.GenerateDropList())
                ItemDrop.DropItem(pair.Key.GetComponent<ItemDrop>().m_itemData, pair.Value, transform.position, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    private Inventory inventory;

    public Inventory GetInventory() => inventory ??= new Inventory("Inventory", null, 8, 4);
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;

    public override bool IsPlayer() => true;

    /// <summary>
    /// A player woken here is this peer's own.
    /// </summary>
    private void Awake()
    {
        GetComponent<ZNetView>().GetZDO()?.Set("playerID", ZNet.GetUID());
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        return inventory.RemoveOneItem(item);
    }
}

public sealed class HitData
{
    public enum DamageModifier
    {
        Normal
    }

    public float m_damage;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    private readonly int slots;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        slots = w * h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => items;
    public bool ContainsItem(ItemDrop.ItemData item) => items.Contains(item);

    /// <summary>
    /// Whether stack of the item (all of it when stack is below 1) fits into partial stacks and
    /// empty slots.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int max = item.m_shared.m_maxStackSize;
        long room = (long)(slots - items.Count) * max + items.Where(other => Same(other, item)).Sum(other => (long)Math.Max(0, max - other.m_stack));
        return room >= (stack < 1 ? item.m_stack : stack);
    }

    /// <summary>
    /// Fills stacks of the same item, then empty slots. When not all fits, returns false and
    /// leaves what could not be inserted in the item's m_stack.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (var other in items.Where(other => Same(other, item) && other.m_stack < max))
        {
            int moved = Math.Min(item.m_stack, max - other.m_stack);
            other.m_stack += moved;
            item.m_stack -= moved;
        }
        while (item.m_stack > 0 && items.Count < slots)
        {
            if (item.m_stack <= max)
            {
                items.Add(item);
                return true;
            }
            var part = item.Clone();
            part.m_stack = max;
            items.Add(part);
            item.m_stack -= max;
        }
        return item.m_stack <= 0;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!items.Contains(item))
            return false;
        if (--item.m_stack <= 0)
            items.Remove(item);
        return true;
    }

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;
}

public sealed class ItemDrop : MonoBehaviour
{
    /// <summary>
    /// The items lying on the ground.
    /// </summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>
    /// A copied item drop has its own item data and shared data.
    /// </summary>
    internal override Component Copy()
    {
        var copy = (ItemDrop)base.Copy();
        copy.m_itemData = m_itemData.Clone();
        copy.m_itemData.m_shared = m_itemData.m_shared.Copy();
        return copy;
    }

    /// <summary>
    /// Puts amount of the item on the ground at the position.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var gameObject = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        var drop = gameObject.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        gameObject.SetActive(true);
        return drop;
    }

    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            Material = 1,
            Consumable = 2
        }

        public sealed class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public bool m_questItem;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_attackStatusEffect;

            internal SharedData Copy() => (SharedData)MemberwiseClone();
        }
    }
}

public sealed class CharacterDrop : MonoBehaviour
{
    public sealed class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    /// <summary>
    /// The character's own drops, rolled: each prefab with its amount.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        foreach (var drop in m_drops)
            if (UnityEngine.Random.value < drop.m_chance)
                result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1)));
        return result;
    }
}

public sealed class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    /// <summary>
    /// Every message shown to the local player, as the line printed for it.
    /// </summary>
    public static readonly List<string> m_shown = new List<string>();

    internal static void Show(MessageType type, string text)
    {
        string line = type + ": " + text;
        m_shown.Add(line);
        Console.WriteLine(line);
    }
}

public sealed class Localization
{
    public static Localization instance;

    public string Localize(string text) => text;
}

public class StatusEffect : UnityEngine.Object
{
}

/// <summary>
/// The game loading its content: a fresh ZNetScene and ObjectDB with the item, monster and player
/// prefabs; what Jotunn registered for an earlier load is forgotten. Prefabs are inactive, so only
/// their instances wake.
/// </summary>
public static class GameContent
{
    public static void Load()
    {
        if (ZNetScene.instance)
            UnityEngine.Object.Destroy(ZNetScene.instance.gameObject);
        var main = new GameObject("_GameMain");
        var scene = main.AddComponent<ZNetScene>();
        var database = main.AddComponent<ObjectDB>();
        foreach (var (name, stack) in new[] { ("Coins", 999), ("Resin", 50), ("Amber", 20), ("Ruby", 20), ("HardAntler", 50), ("chest_hildir1", 1) })
        {
            var item = Prefab(name).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = name;
            item.m_itemData.m_shared.m_maxStackSize = stack;
            item.m_itemData.m_dropPrefab = item.gameObject;
            scene.m_prefabs.Add(item.gameObject);
            database.m_items.Add(item.gameObject);
        }
        foreach (var (name, health, drop) in new[] { ("Greydwarf", 40f, "Resin"), ("Troll", 600f, "Coins"), ("Eikthyr", 500f, "HardAntler") })
        {
            var monster = Prefab(name);
            monster.AddComponent<Character>().m_health = health;
            monster.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = database.GetItemPrefab(drop), m_amountMin = 1, m_amountMax = 3 });
            scene.m_prefabs.Add(monster);
        }
        var player = Prefab("Player");
        player.AddComponent<Player>();
        scene.m_prefabs.Add(player);
        ItemManager.Instance.Clear();
        PrefabManager.PrefabsRegistered();
    }

    private static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>();
        return prefab;
    }
}
