// Stand-in for the game's classes (Assembly-CSharp): the fields the plug-in reads, the methods it
// calls or patches (kept from inlining so a patch always takes), and the desk's sale. Plain data
// otherwise; the host (stubs/Host) builds the scene and drives these from the player's actions.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public bool IsServer = true;
    public readonly List<string> ChatLog = new List<string>();

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    // The scan right-click.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PingScan_performed() { }

    // This player's own chat.
    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "")
    {
        ChatLog.Add(chatMessage);
        Console.WriteLine("[chat, own] " + chatMessage);
    }

    // A message every player sees.
    public void AddTextMessageServerRpc(string chatMessage, int playerId = -1)
    {
        ChatLog.Add(chatMessage);
        Console.WriteLine("[chat, everyone] " + chatMessage);
    }
}

public class SelectableLevel
{
    public string PlanetName = string.Empty;
    public string sceneName = string.Empty;
    public int levelID;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public SelectableLevel currentLevel;
    public int randomMapSeed;
    public float companyBuyingRate = 1f;

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    // The doors open once the ship is down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void openingDoorsSequence() { shipHasLanded = true; }

    // The day ends: the ship is back in orbit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndOfGame()
    {
        shipIsLeaving = false;
        shipHasLanded = false;
        inShipPhase = true;
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public float currentDayTime;
    public float totalTime = 1080f;
    public int numberOfHours = 18;
    public int profitQuota = 130;
    public int quotaFulfilled;
    public int daysUntilDeadline = 3;
    public float globalTimeAtEndOfDay;
    public float timeUntilDeadline = 3240f;

    private void Awake() { Instance = this; }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public bool dungeonCompletedGenerating;

    private void Awake() { Instance = this; }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDisconnect() { }
}

public class Item
{
    public string itemName = string.Empty;
    public bool isScrap;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public bool itemUsedUp;
    public bool isInShipRoom;
    public bool isInFactory;
    public bool deactivated;
    public int scrapValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabItem() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DiscardItem() { }
}

// A player's body.
public class RagdollGrabbableObject : GrabbableObject { }

public class DepositItemsDesk : MonoBehaviour
{
    public List<GrabbableObject> itemsOnCounter = new List<GrabbableObject>();
    public Component lastObjectAddedToDesk;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddObjectToDeskClientRpc(GrabbableObject item)
    {
        item.transform.SetParent(transform, false);
        itemsOnCounter.Add(item);
        lastObjectAddedToDesk = item;
    }

    // Pays the scrap on the desk at the buying rate into the quota; the items are gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItemsClientRpc()
    {
        int value = 0;
        foreach (GrabbableObject g in itemsOnCounter)
        {
            if (g.itemProperties != null && g.itemProperties.isScrap) value += g.scrapValue;
            Destroy(g.gameObject);
        }
        itemsOnCounter.Clear();
        TimeOfDay.Instance.quotaFulfilled += (int)(value * StartOfRound.Instance.companyBuyingRate);
    }
}

public class EntranceTeleport : MonoBehaviour
{
    public bool isEntranceToBuilding;
    public Transform exitPoint;
}

// The Cruiser. Loot in it is parented to it.
public class VehicleController : MonoBehaviour
{
    public bool magnetedToShip;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool isInsideFactory;
        public bool isInHangarShipRoom = true;
        public bool isPlayerDead;
        public GrabbableObject currentlyHeldObjectServer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject()
        {
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.DiscardItem();
            currentlyHeldObjectServer = null;
        }
    }
}
