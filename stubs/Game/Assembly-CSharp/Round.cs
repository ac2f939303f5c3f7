// Stand-in for the game: the round (ship, levels, scrap spawn, saving and loading the ship's items) and the network manager (leaving a session returns to the main menu).
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int minScrap = 8;
    public int maxScrap = 12;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public AllItemsList allItemsList;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int randomMapSeed;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool hangarDoorsClosed = true;
    public bool localPlayerUsingController;
    // The level's solid geometry: Default (0), Room (8) and Colliders (11); enemies (19) and players (3) are not in it.
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;
    public int playersMask = 1 << 3;
    public Transform elevatorTransform;
    public Collider shipInnerRoomBounds;
    public GameObject explosionPrefab;
    public GameObject playerBloodPrefab;
    public GameObject testRoom;
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];
    public int weightEventsSent;

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void Start()
    {
        if (elevatorTransform == null)
        {
            elevatorTransform = transform;
        }
        if (IsServer)
        {
            StartCoroutine(LoadShipAfterStart());
        }
    }

    // The host loads the saved ship items once the round has started, when the items added at its start are listed.
    private IEnumerator LoadShipAfterStart()
    {
        yield return null;
        LoadShipGrabbableItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void Update()
    {
        if (localPlayerController != null)
        {
            localPlayerController.isInHangarShipRoom = shipInnerRoomBounds != null && shipInnerRoomBounds.bounds.Contains(localPlayerController.transform.position);
            localPlayerController.isInElevator = localPlayerController.isInHangarShipRoom;
        }
    }

    public void StartGame()
    {
        if (!inShipPhase)
        {
            return;
        }
        inShipPhase = false;
        if (GameNetworkManager.Instance != null)
        {
            GameNetworkManager.Instance.gameHasStarted = true;
        }
        currentLevel = currentLevel != null ? currentLevel : levels.Length > 0 ? levels[0] : null;
        randomMapSeed = new System.Random().Next(1, 100000000);
        if (RoundManager.Instance != null)
        {
            RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
        }
        StartCoroutine(openingDoorsSequence());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public IEnumerator openingDoorsSequence()
    {
        yield return new WaitForSeconds(1f);
        shipHasLanded = true;
        hangarDoorsClosed = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void ShipLeave()
    {
        shipIsLeaving = true;
        hangarDoorsClosed = true;
        StartCoroutine(EndOfGame());
    }

    /// <summary>
    /// The three counts are never read here; the game's EndOfGame uses them for its end-of-round
    /// report.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]

    public IEnumerator EndOfGame(int bodiesInsured = 0, int connectedPlayersOnServer = 0, int scrapCollected = 0)
    {
        yield return null;
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
        if (RoundManager.Instance != null)
        {
            RoundManager.Instance.DespawnPropsAtEndOfRound();
        }
        if (IsServer && GameNetworkManager.Instance != null)
        {
            GameNetworkManager.Instance.SaveGame();
        }
        SetShipReadyToLand();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        shipHasLanded = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void ResetShip()
    {
        foreach (GrabbableObject item in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
        {
            if (!item.isHeld && item.IsServer && item.NetworkObject != null && item.NetworkObject.IsSpawned)
            {
                item.NetworkObject.Despawn(true);
            }
        }
        SetShipReadyToLand();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void LoadShipGrabbableItems()
    {
        string file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
        if (string.IsNullOrEmpty(file) || allItemsList == null || !ES3.KeyExists("shipGrabbableItemIDs", file))
        {
            return;
        }
        int[] ids = ES3.Load<int[]>("shipGrabbableItemIDs", file);
        Vector3[] positions = ES3.Load<Vector3[]>("shipGrabbableItemPos", file);
        int[] values = ES3.KeyExists("shipScrapValues", file) ? ES3.Load<int[]>("shipScrapValues", file) : new int[0];
        int[] data = ES3.KeyExists("shipItemSaveData", file) ? ES3.Load<int[]>("shipItemSaveData", file) : new int[0];
        int scrapIndex = 0;
        int dataIndex = 0;
        for (int i = 0; i < ids.Length && i < positions.Length; i++)
        {
            if (ids[i] < 0 || ids[i] >= allItemsList.itemsList.Count)
            {
                continue;
            }
            Item item = allItemsList.itemsList[ids[i]];
            if (item == null || item.spawnPrefab == null)
            {
                continue;
            }
            GameObject spawned = Object.Instantiate(item.spawnPrefab, positions[i], Quaternion.identity, elevatorTransform);
            GrabbableObject grabbable = spawned.GetComponent<GrabbableObject>();
            grabbable.itemProperties = item;
            grabbable.fallTime = 1f;
            grabbable.hasHitGround = true;
            grabbable.reachedFloorTarget = true;
            grabbable.isInElevator = true;
            grabbable.isInShipRoom = true;
            if (item.isScrap && scrapIndex < values.Length)
            {
                grabbable.scrapValue = values[scrapIndex++];
            }
            if (item.saveItemVariable && dataIndex < data.Length)
            {
                grabbable.LoadItemSaveData(data[dataIndex++]);
            }
            GameSession.SpawnOnNetwork(spawned);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        if (playerObjectNumber < 0 || playerObjectNumber >= allPlayerScripts.Length)
        {
            return;
        }
        PlayerControllerB player = allPlayerScripts[playerObjectNumber];
        player.isPlayerControlled = false;
        player.isPlayerDead = false;
        for (int i = 0; i < player.ItemSlots.Length; i++)
        {
            player.ItemSlots[i] = null;
        }
        player.currentlyHeldObjectServer = null;
        player.isHoldingObject = false;
        player.inAnimationWithEnemy = null;
    }

    public void SendChangedWeightEvent()
    {
        weightEventsSent++;
    }
}

public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip hitSurfaceSFX;
}

public class MineshaftElevatorController : NetworkBehaviour
{
    public Transform elevatorBottomPoint;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public GameObject mapPropsContainer;
    public RuntimeDungeon dungeonGenerator;
    public MineshaftElevatorController currentMineshaftElevator;
    public SteamValveHazard[] steamValves = new SteamValveHazard[0];
    public bool dungeonFinishedGeneratingForAllPlayers;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<Transform> scrapSpawnPositions = new List<Transform>();
    public List<GrabbableObject> spawnedScrap = new List<GrabbableObject>();
    public System.Random AnomalyRandom = new System.Random(0);
    public List<Vector3> audibleNoises = new List<Vector3>();

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void Awake()
    {
        Instance = this;
    }

    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        AnomalyRandom = new System.Random(randomSeed + 5);
        if (mapPropsContainer == null)
        {
            mapPropsContainer = new GameObject("mapPropsContainer");
        }
        dungeonFinishedGeneratingForAllPlayers = true;
        if (IsServer && currentLevel != null)
        {
            SpawnScrapInLevel();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void SpawnScrapInLevel()
    {
        if (currentLevel == null || currentLevel.spawnableScrap.Count == 0)
        {
            return;
        }
        int total = 0;
        foreach (SpawnableItemWithRarity entry in currentLevel.spawnableScrap)
        {
            total += entry != null && entry.spawnableItem != null ? Mathf.Max(0, entry.rarity) : 0;
        }
        if (total <= 0)
        {
            return;
        }
        int count = AnomalyRandom.Next(currentLevel.minScrap, currentLevel.maxScrap + 1);
        for (int n = 0; n < count; n++)
        {
            int roll = AnomalyRandom.Next(total);
            Item chosen = null;
            foreach (SpawnableItemWithRarity entry in currentLevel.spawnableScrap)
            {
                if (entry == null || entry.spawnableItem == null || entry.rarity <= 0)
                {
                    continue;
                }
                roll -= entry.rarity;
                if (roll < 0)
                {
                    chosen = entry.spawnableItem;
                    break;
                }
            }
            if (chosen == null || chosen.spawnPrefab == null)
            {
                continue;
            }
            Vector3 position = scrapSpawnPositions.Count > 0 && scrapSpawnPositions[n % scrapSpawnPositions.Count] != null
                ? scrapSpawnPositions[n % scrapSpawnPositions.Count].position
                : new Vector3((float)(AnomalyRandom.NextDouble() * 20.0 - 10.0), 0f, (float)(AnomalyRandom.NextDouble() * 20.0 - 10.0));
            // Scrap spawns at the scene root, in world space; the round keeps it in spawnedScrap.
            GameObject spawned = Object.Instantiate(chosen.spawnPrefab, position, Quaternion.identity);
            GrabbableObject grabbable = spawned.GetComponent<GrabbableObject>();
            if (grabbable == null)
            {
                Object.Destroy(spawned);
                continue;
            }
            grabbable.itemProperties = chosen;
            grabbable.scrapValue = chosen.maxValue > chosen.minValue ? AnomalyRandom.Next(chosen.minValue, chosen.maxValue) : chosen.minValue;
            GameSession.SpawnOnNetwork(spawned);
            spawnedScrap.Add(grabbable);
        }
    }

    public void DespawnPropsAtEndOfRound()
    {
        foreach (GrabbableObject item in spawnedScrap)
        {
            if (item != null && !item.isHeld && !item.isInShipRoom && item.NetworkObject != null && item.NetworkObject.IsSpawned)
            {
                item.NetworkObject.Despawn(true);
            }
        }
        spawnedScrap.Clear();
        dungeonFinishedGeneratingForAllPlayers = false;
    }

    /// <summary>
    /// Only the position is recorded in this stub, and range, loudness and the other arguments are
    /// ignored; the game's version looks for enemies within the range and tells them of the noise.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        audibleNoises.Add(noisePosition);
    }

    /// <summary>
    /// Only picks and plays a clip in this stub, ignoring audibleNoiseID, so no noise reaches
    /// PlayAudibleNoise; the game's version also raises an audible noise unless that ID is
    /// negative.
    /// </summary>
    public static int PlayRandomClip(AudioSource audioSource, AudioClip[] clipsArray, bool randomize = true, float oneShotVolume = 1f, int audibleNoiseID = 0, int maxIndex = 1000)
    {
        if (audioSource == null || clipsArray == null || clipsArray.Length == 0)
        {
            return -1;
        }
        int index = randomize ? new System.Random().Next(0, Mathf.Min(maxIndex, clipsArray.Length)) : 0;
        audioSource.PlayOneShot(clipsArray[index], oneShotVolume);
        return index;
    }

    /// <summary>
    /// Both flags are ignored and the dungeon generator's position stands in for the entrance; the
    /// game's version looks up the main entrance teleport and returns its inside or outside point.
    /// </summary>
    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsideEntrance = false)
    {
        return Instance != null && Instance.dungeonGenerator != null ? Instance.dungeonGenerator.transform.position : Vector3.zero;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public bool isHostingGame;
    public bool gameHasStarted;
    public int saveFileNum;
    public string currentSaveFileName = "LCSaveFile1";

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void Start()
    {
        currentSaveFileName = "LCSaveFile" + (saveFileNum + 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void SaveGame()
    {
        if (!isHostingGame || StartOfRound.Instance == null || StartOfRound.Instance.allItemsList == null)
        {
            return;
        }
        List<Item> all = StartOfRound.Instance.allItemsList.itemsList;
        var ids = new List<int>();
        var positions = new List<Vector3>();
        var values = new List<int>();
        var data = new List<int>();
        foreach (GrabbableObject item in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
        {
            if (!item.isInShipRoom || item.isHeld || item.deactivated || item.itemProperties == null)
            {
                continue;
            }
            int id = all.IndexOf(item.itemProperties);
            if (id < 0)
            {
                continue;
            }
            ids.Add(id);
            positions.Add(item.transform.position);
            if (item.itemProperties.isScrap)
            {
                values.Add(item.scrapValue);
            }
            if (item.itemProperties.saveItemVariable)
            {
                data.Add(item.GetItemDataToSave());
            }
        }
        ES3.Save("shipGrabbableItemIDs", ids.ToArray(), currentSaveFileName);
        ES3.Save("shipGrabbableItemPos", positions.ToArray(), currentSaveFileName);
        ES3.Save("shipScrapValues", values.ToArray(), currentSaveFileName);
        ES3.Save("shipItemSaveData", data.ToArray(), currentSaveFileName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void ResetSavedGameValues()
    {
        if (!isHostingGame)
        {
            return;
        }
        ES3.DeleteFile(currentSaveFileName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void Disconnect()
    {
        gameHasStarted = false;
        isHostingGame = false;
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
        {
            NetworkManager.Singleton.Shutdown();
        }
        localPlayerController = null;
        SceneManager.LoadScene("MainMenu");
    }
}

public class DeleteFileButton : MonoBehaviour
{
    public int fileToDelete;

    [MethodImpl(MethodImplOptions.NoInlining)]

    public void DeleteFile()
    {
        ES3.DeleteFile("LCSaveFile" + (fileToDelete + 1));
    }
}
