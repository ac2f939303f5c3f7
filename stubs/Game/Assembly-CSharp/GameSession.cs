// Stand-in for the game: the host's part opens a session as host or client with a local player.
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class GameSession
{
    public static PlayerControllerB StartHost(string username = "Host", int saveFileNum = 0)
    {
        return Open(true, 0, username, saveFileNum);
    }

    public static PlayerControllerB StartClient(ulong clientId, string username = "Client")
    {
        return Open(false, clientId, username, 0);
    }

    public static void Grab(PlayerControllerB player, GrabbableObject item)
    {
        player.currentlyGrabbingObject = item;
        player.isGrabbingObjectAnimation = true;
        player.StartCoroutine(player.GrabObject());
    }

    internal static void SpawnOnNetwork(GameObject spawned)
    {
        NetworkObject networkObject = spawned.GetComponent<NetworkObject>();
        if (networkObject != null && !networkObject.IsSpawned && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
        {
            networkObject.Spawn();
        }
    }

    private static PlayerControllerB Open(bool host, ulong clientId, string username, int saveFileNum)
    {
        NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        GameNetworkManager gameNetwork = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        gameNetwork.isHostingGame = host;
        gameNetwork.saveFileNum = saveFileNum;
        gameNetwork.currentSaveFileName = "LCSaveFile" + (saveFileNum + 1);

        GameObject systems = new GameObject("Systems");
        systems.SetActive(false);
        systems.AddComponent<NetworkObject>();
        StartOfRound round = systems.AddComponent<StartOfRound>();
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        VanillaItems.AddTo(round.allItemsList);
        SelectableLevel level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.PlanetName = "Level";
        VanillaEnemies.AddTo(level);
        round.levels = new[] { level };
        round.currentLevel = level;
        round.elevatorTransform = new GameObject("Ship").transform;
        round.explosionPrefab = ExplosionPrefab.Build();
        RoundManager roundManager = systems.AddComponent<RoundManager>();
        roundManager.mapPropsContainer = new GameObject("mapPropsContainer");
        HUDManager hud = systems.AddComponent<HUDManager>();
        for (int i = 0; i < hud.controlTipLines.Length; i++)
        {
            hud.controlTipLines[i] = new GameObject("ControlTip" + i).AddComponent<TextMeshProUGUI>();
            hud.itemSlotIcons[i] = new GameObject("ItemSlotIcon" + i).AddComponent<Image>();
        }
        hud.itemOnlySlotIcon = new GameObject("ItemOnlySlotIcon").AddComponent<Image>();
        Canvas hudCanvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
        hud.HUDContainer = new GameObject("IngamePlayerHUD", typeof(RectTransform));
        hud.HUDContainer.transform.SetParent(hudCanvas.transform, false);
        // The player's screen (the rendered view) sits under the HUD canvas; HUD overlays parent to its canvas.
        hud.playerScreenTexture = new GameObject("PlayerScreen", typeof(RectTransform)).AddComponent<RawImage>();
        hud.playerScreenTexture.transform.SetParent(hudCanvas.transform, false);
        hud.playerScreenTexture.rectTransform.sizeDelta = new Vector2(860f, 520f);
        hud.UIAudio = systems.AddComponent<AudioSource>();
        systems.AddComponent<SoundManager>();
        systems.AddComponent<Terminal>();
        IngamePlayerSettings settings = systems.AddComponent<IngamePlayerSettings>();
        InputActionAsset actions = ScriptableObject.CreateInstance<InputActionAsset>();
        InputActionMap movement = actions.AddActionMap("Movement");
        movement.AddAction("ActivateItem", InputActionType.Button, "<Mouse>/leftButton");
        movement.AddAction("ItemSecondaryUse", InputActionType.Button, "<Keyboard>/q");
        movement.AddAction("ItemTertiaryUse", InputActionType.Button, "<Keyboard>/e");
        movement.AddAction("Interact", InputActionType.Button, "<Keyboard>/e");
        movement.AddAction("DiscardHeldObject", InputActionType.Button, "<Keyboard>/g");
        foreach (string name in new[] { "ActivateItem", "ItemSecondaryUse", "ItemTertiaryUse", "Interact", "DiscardHeldObject" })
        {
            actions.FindAction(name).Enable();
        }
        settings.playerInput = systems.AddComponent<PlayerInput>();
        settings.playerInput.actions = actions;
        InputSystem.actions = actions;

        if (host)
        {
            network.StartHost();
        }
        else
        {
            network.SetClientId(clientId);
            network.StartClient();
        }
        systems.SetActive(true);
        SpawnOnNetwork(systems);

        // The game has four player objects. Here there are four, or more when needed so that the
        // client's own index fits; for example, clientId 5 gives six objects.
        int count = System.Math.Max(4, (int)clientId + 1);
        round.allPlayerScripts = new PlayerControllerB[count];
        for (int i = 0; i < count; i++)
        {
            round.allPlayerScripts[i] = CreatePlayer(i, i == 0);
        }
        round.allPlayerScripts[0].isPlayerControlled = true;
        PlayerControllerB local = round.allPlayerScripts[(int)clientId];
        local.playerUsername = username;
        local.ConnectClientToPlayerObject();
        if (host)
        {
            network.OnClientConnectedCallback += id => OnClientConnected(round, id);
            network.OnClientDisconnectCallback += id => OnClientDisconnected(round, id);
        }
        return local;
    }

    private static void OnClientConnected(StartOfRound round, ulong clientId)
    {
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (!player.isPlayerControlled && player != round.allPlayerScripts[0])
            {
                player.actualClientId = clientId;
                player.isPlayerControlled = true;
                player.NetworkObject.ChangeOwnership(clientId);
                return;
            }
        }
    }

    private static void OnClientDisconnected(StartOfRound round, ulong clientId)
    {
        for (int i = 1; i < round.allPlayerScripts.Length; i++)
        {
            if (round.allPlayerScripts[i].isPlayerControlled && round.allPlayerScripts[i].actualClientId == clientId)
            {
                round.OnPlayerDC(i, clientId);
                return;
            }
        }
    }

    // The player model's rig under its body animator: spine chain, shoulders, arms and hands (metres, standing pose,
    // arms hanging a little forward), so what is seated in the hands has bones to sit on.
    private static void AddBodyRig(Transform animatorRoot)
    {
        Transform Bone(Transform parent, string name, Vector3 local)
        {
            Transform bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = local;
            return bone;
        }
        Transform spine = Bone(animatorRoot, "spine", new Vector3(0f, 0.95f, 0f));
        Transform chest = Bone(Bone(Bone(spine, "spine.001", new Vector3(0f, 0.15f, 0f)), "spine.002", new Vector3(0f, 0.15f, 0f)), "spine.003", new Vector3(0f, 0.15f, 0f));
        foreach (string side in new[] { "L", "R" })
        {
            float x = side == "L" ? -1f : 1f;
            Transform shoulder = Bone(chest, "shoulder." + side, new Vector3(0.08f * x, 0.12f, 0f));
            Transform upper = Bone(shoulder, "arm." + side + "_upper", new Vector3(0.12f * x, 0f, 0f));
            Transform lower = Bone(upper, "arm." + side + "_lower", new Vector3(0f, -0.27f, 0.05f));
            Bone(lower, "hand." + side, new Vector3(0f, -0.05f, 0.25f));
        }
    }

    private static PlayerControllerB CreatePlayer(int index, bool hostObject)
    {
        GameObject body = new GameObject("Player" + index);
        body.layer = 3;                                  // the players' layer (StartOfRound.playersMask)
        body.AddComponent<NetworkObject>();
        PlayerControllerB player = body.AddComponent<PlayerControllerB>();
        player.playerClientId = (ulong)index;
        player.actualClientId = (ulong)index;
        player.isHostPlayerObject = hostObject;
        player.thisPlayerBody = body.transform;
        player.playerBodyAnimator = body.AddComponent<Animator>();
        AddBodyRig(body.transform);
        player.itemAudio = body.AddComponent<AudioSource>();
        player.playerCollider = body.AddComponent<CapsuleCollider>();
        player.thisController = body.AddComponent<CharacterController>();
        player.thisController.center = new Vector3(0f, 1f, 0f);   // feet at the body's origin, under the camera
        player.quickMenuManager = body.AddComponent<QuickMenuManager>();
        GameObject view = new GameObject("PlayerCamera");
        view.transform.SetParent(body.transform, false);
        view.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.gameplayCamera = view.AddComponent<Camera>();
        player.localItemHolder = new GameObject("LocalItemHolder").transform;
        player.localItemHolder.SetParent(view.transform, false);
        player.localItemHolder.localPosition = new Vector3(0.3f, -0.3f, 0.5f);
        player.localArmsTransform = view.transform;
        player.cursorTip = new GameObject("CursorTip").AddComponent<TextMeshProUGUI>();
        player.cursorIcon = new GameObject("CursorIcon").AddComponent<Image>();
        // The game's hand icon shown over a grabbable item.
        player.grabItemIcon = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        SpawnOnNetwork(body);
        return player;
    }
}
