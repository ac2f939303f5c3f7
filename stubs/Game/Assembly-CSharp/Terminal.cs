// Stand-in for the game: the ship terminal (shop listing, the listed items' info pages and purchases delivered to the ship).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
}

public class Terminal : NetworkBehaviour
{
    public List<Item> buyableItemsList = new List<Item>();
    public int groupCredits = 60;
    public List<GrabbableObject> deliveredItems = new List<GrabbableObject>();
    public Dictionary<Item, TerminalNode> itemInfoNodes = new Dictionary<Item, TerminalNode>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string ListShopItems()
    {
        var text = new StringBuilder();
        foreach (Item item in buyableItemsList)
        {
            if (item != null)
            {
                text.Append("* ").Append(item.itemName).Append("  //  Price: $").Append(item.creditsWorth).Append('\n');
            }
        }
        return text.ToString();
    }

    // What "info <item>" shows: the info page of the listed item of that name, or null when it has none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string ItemInfo(string itemName)
    {
        Item item = buyableItemsList.Find(i => i != null && string.Equals(i.itemName, itemName, System.StringComparison.OrdinalIgnoreCase));
        return item != null && itemInfoNodes.TryGetValue(item, out TerminalNode node) && node != null ? node.displayText : null;
    }

    /// <summary>
    /// Takes the credits and spawns the item at once inside the ship; the game's terminal queues
    /// the order and brings the items down by dropship.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GrabbableObject BuyItem(int index)
    {
        if (index < 0 || index >= buyableItemsList.Count)
        {
            return null;
        }
        Item item = buyableItemsList[index];
        if (item == null || item.spawnPrefab == null || groupCredits < item.creditsWorth)
        {
            return null;
        }
        groupCredits -= item.creditsWorth;
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        Vector3 drop = ship != null ? ship.position : Vector3.zero;
        GameObject spawned = Object.Instantiate(item.spawnPrefab, drop, Quaternion.identity, ship);
        GrabbableObject grabbable = spawned.GetComponent<GrabbableObject>();
        grabbable.itemProperties = item;
        grabbable.isInShipRoom = true;
        grabbable.isInElevator = true;
        GameSession.SpawnOnNetwork(spawned);
        deliveredItems.Add(grabbable);
        return grabbable;
    }
}
