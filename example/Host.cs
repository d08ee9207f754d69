/*
 * Runs a one-process game session from text commands. Start points BepInEx at the config folder,
 * adds the plugin, loads the game's prefabs, makes the session object and steps a frame before
 * spawning the local player. Run splits a line, executes it through Command and steps another
 * frame while the session lives. Creatures spawned by command are kept in a list and addressed by
 * their 1-based place in it. Start must come before Run, because Command reads the player's
 * inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RenneNex;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// Plays the host's part: loads the plugin as BepInEx does, lets the game load its prefabs, starts
/// a session (as the server unless told otherwise) with a local player, and runs a player's
/// commands.
/// </summary>
public sealed class Host
{
    public const string Usage = "usage: spawn <prefab> [level] | hit <number> <damage> | give <item> [amount] | use <item> | inventory | ground | quit";
    private readonly List<Character> creatures = new List<Character>();
    private GameObject pluginObject;
    private GameObject session;

    public Player Player { get; private set; }
    /// <summary>
    /// Unity's object test makes this false before Start and once the session object is gone, which
    /// ends Program's loop.
    /// </summary>
    public bool Running => session;

    public void Start(string configPath, bool server = true)
    {
        Paths.ConfigPath = configPath;
        // Cleared so that the numbers hit takes restart at 1 in each new session.
        creatures.Clear();
        pluginObject = new GameObject("BepInEx_Manager");
        pluginObject.AddComponent<Plugin>();
        GameContent.Load();
        session = new GameObject("_ZNet");
        session.AddComponent<ZNet>().m_isServer = server;
        // The frame step lets ZNet start and set up ZDOMan, so the player spawned next gets a ZDO
        // in its ZNetView for Player's Awake to mark.
        Frame.Step();
        Player = Spawn("Player", default).GetComponent<Player>();
    }

    /// <summary>
    /// Runs one command and steps one frame; what it prints, if anything, is returned.
    /// </summary>
    public string Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string result = words.Length == 0 ? null : Command(words[0], words.Skip(1).ToArray());
        if (Running)
            Frame.Step();
        return result;
    }

    private string Command(string name, string[] args)
    {
        var inventory = Player.GetInventory();
        int number = 0;
        float damage = 0f;
        switch (name)
        {
            // With one argument, number stays 0 and the level becomes 1. Since && binds tighter
            // than ||, a second argument that is not an integer fails the guard: spawn Troll 3
            // gives level 3, while spawn Troll x gives the usage text.
            case "spawn" when args.Length == 1 || args.Length == 2 && int.TryParse(args[1], out number):
                var prefab = ZNetScene.instance.GetPrefab(args[0]);
                // Rejects unknown names, item prefabs with no Character, and Player, so the local
                // player stays the only one.
                if (!prefab || !prefab.GetComponent<Character>() || prefab.GetComponent<Player>())
                    return Usage;
                var creature = Spawn(args[0], Player.transform.position + new Vector3(2f, 0f, 0f));
                creature.GetComponent<ZNetView>().GetZDO().Set("level", Math.Max(1, number));
                // Entries are never removed, so a creature's number is the count at its spawn and
                // stays valid after others die.
                creatures.Add(creature.GetComponent<Character>());
                return "spawned " + args[0] + " as " + creatures.Count;
            // The last test uses Unity's null check, so a number whose creature has been destroyed
            // falls through to the usage text.
            case "hit" when args.Length == 2 && int.TryParse(args[0], out number) && float.TryParse(args[1], out damage)
                && number >= 1 && number <= creatures.Count && creatures[number - 1]:
                var target = creatures[number - 1];
                target.Damage(new HitData { m_damage = damage, m_attacker = Player });
                return target ? $"{target.gameObject.name} {number} has {target.GetHealth()} health" : $"{target.gameObject.name} {number} died";
            case "give" when args.Length == 1 || args.Length == 2 && int.TryParse(args[1], out number):
                var item = ObjectDB.instance.GetItemPrefab(args[0]);
                if (!item)
                    return Usage;
                // A copy is needed because AddItem lowers m_stack on the object it is given, which
                // would otherwise change the prefab's own data for later gives.
                var data = item.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_stack = Math.Max(1, number);
                // On failure m_stack holds what was left over. For example, give chest_hildir1 33
                // fills all 32 slots with stacks of 1 and reports "1 chest_hildir1 did not fit";
                // the part that fit stays in the inventory.
                return inventory.AddItem(data) ? null : $"{data.m_stack} {data.m_shared.m_name} did not fit";
            case "use" when args.Length == 1:
                // Matched by the drop prefab's name, the same name give takes, not the item's
                // display name; the first such stack is used.
                var stack = inventory.GetAllItems().FirstOrDefault(other => other.m_dropPrefab && other.m_dropPrefab.name == args[0]);
                if (stack == null)
                    return Usage;
                Player.ConsumeItem(inventory, stack, false);
                return null;
            case "inventory" when args.Length == 0:
                return string.Join(Environment.NewLine, inventory.GetAllItems().Select(other => $"{other.m_shared.m_name} x{other.m_stack}"));
            case "ground" when args.Length == 0:
                return string.Join(Environment.NewLine, ItemDrop.s_instances.Select(drop => $"{drop.m_itemData.m_shared.m_name} x{drop.m_itemData.m_stack} at {drop.transform.position}"));
            case "quit" when args.Length == 0:
                Quit();
                return null;
            default:
                return Usage;
        }
    }

    /// <summary>
    /// Ends the session through ZNet's OnDestroy, then destroys the plugin.
    /// </summary>
    public void Quit()
    {
        Object.Destroy(session);
        Object.Destroy(pluginObject);
    }

    /// <summary>
    /// Prefabs are inactive, so the copy is activated to run its Awake methods, which give it a ZDO
    /// and, for Player, make it the local player.
    /// </summary>
    public static GameObject Spawn(string prefab, Vector3 position)
    {
        var gameObject = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
        gameObject.SetActive(true);
        return gameObject;
    }
}
