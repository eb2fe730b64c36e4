/*
 * Sets up a scripted game session for the plug-in and drives it from text lines. Start resets the
 * engine, Steam and network layers, builds the manager objects and HUD, spawns the host avatar (in
 * client mode) and the local avatar, subscribes to delivered network messages, attaches the
 * plug-in and runs a few frames. Execute then turns each input line into chat input, key or GUI
 * events, or other players joining, talking, leaving and being banned, and most lines end with
 * frames. _players holds every spawned avatar, the local one included, and remote Steam ids come
 * from a counter that starts one past the local id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using PurrNet;
using PurrNet.Packing;
using Steamworks;
using TMPro;
using UnityEngine;

namespace GalsaVia.QoLTweaks.Example
{
    /// <summary>
    /// Start reads these once; Program fills them from the command-line flags.
    /// </summary>
    public sealed class GameSceneOptions
    {
        /// <summary>
        /// The default is a "game" folder under the process's current directory; Start roots every
        /// path and the PlayerPrefs file there.
        /// </summary>
        public string GameFolder = Path.Combine(Directory.GetCurrentDirectory(), "game");
        public string Name = "Galsa";
        public ulong SteamId = 76561198000000001UL;
        /// <summary>The lobby's join code, which in the game is its Steam lobby id; 0 lets Steam pick one.</summary>
        public ulong LobbyCode;
        /// <summary>
        /// When true, a remote player named "Host" owns the lobby and the local player connects to
        /// it as a client instead of hosting.
        /// </summary>
        public bool Client;
        /// <summary>Where web requests go instead of the internet (a server on this machine); null: offline.</summary>
        public string WebBaseAddress;
    }

    /// <summary>
    /// The host's part: the stand-in game scene (managers, local player, player panel), the plug-in
    /// attached as BepInEx's chainloader does, and the player's input lines driving the frame loop.
    /// </summary>
    public sealed class GameScene
    {
        /// <summary>
        /// Frames run after startup and after almost every input line, so components get to update
        /// before the next line.
        /// </summary>
        private const int FramesPerLine = 3;
        private const string RemoteHostName = "Host";

        public sealed class Player
        {
            public string Name;
            public ulong SteamId;
            public PlayerID Id;
            public PlayerController Controller;
        }

        /// <summary>
        /// Holds every spawned player, the local one too; Find and OnDelivered skip Local
        /// explicitly.
        /// </summary>
        private readonly List<Player> _players = new List<Player>();
        /// <summary>
        /// Next id handed to a remote player that has no explicit Steam id; only ever incremented.
        /// </summary>
        private ulong _nextRemoteSteamId;

        public Plugin Plugin { get; private set; }
        public Player Local { get; private set; }
        /// <summary>
        /// Valid only after Start has spawned the local player.
        /// </summary>
        public PlayerController LocalPlayer => Local.Controller;
        public TextChannelManager Chat => NetworkSingleton<TextChannelManager>.I;
        public PlayerPanelController Panel => NetworkSingleton<PlayerPanelController>.I;
        public IReadOnlyList<Player> Players => _players;

        /// <summary>The chat rows as the game's chat shows them (global, then local channel).</summary>
        public IReadOnlyList<string> ChatRows()
        {
            // With no UIManager both transforms are null and get filtered out, giving an empty
            // list; inactive labels are included, global rows before local ones.
            UIManager ui = MonoSingleton<UIManager>.I;
            return new[] { ui?.TextContentGlobalTransform, ui?.TextContentLocalTransform }
                .Where(content => content != null)
                .SelectMany(content => content.GetComponentsInChildren<TMP_Text>(true))
                .Select(label => label.text)
                .ToList();
        }

        /// <summary>Resets every stand-in, builds the scene and attaches the plug-in, then runs a few frames.</summary>
        public static GameScene Start(GameSceneOptions options)
        {
            // Every layer is reset before anything is built, so each Start begins from fresh
            // engine, Steam and network state.
            EngineHost.Reset();
            SteamStandIn.Reset();
            NetworkStandIn.Reset();
            Chainloader.PluginInfos.Clear();
            // Must come before BuildManagers, which places the save folder under
            // Paths.GameRootPath.
            Paths.SetRoot(options.GameFolder);
            EngineHost.WebBaseAddress = options.WebBaseAddress;
            EngineHost.KeepPlayerPrefsIn(Path.Combine(options.GameFolder, "PlayerPrefs.json"));
            // Each start is a new game process to the plug-in: its once-per-process shutdown latch opens again.
            object shutdown = typeof(PluginShutdownController).GetField("Policy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // Every non-public instance field of the Policy object is set to the int 0, so each of
            // them must be able to hold an int.
            foreach (System.Reflection.FieldInfo latch in shutdown.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                latch.SetValue(shutdown, 0);

            // With local id 100, a client's host gets 101 and the first ":join" without an id gets
            // 102.
            var scene = new GameScene { _nextRemoteSteamId = options.SteamId + 1 };
            SteamStandIn.Start(options.SteamId, options.Name);
            // Only in client mode is there a remote host; it takes the next counter id and the
            // fixed name "Host".
            Player host = options.Client ? new Player { Name = RemoteHostName, SteamId = scene._nextRemoteSteamId++ } : null;
            // The lobby is created under the host's id in client mode, so the host owns it;
            // otherwise the local player owns it.
            CSteamID lobby = SteamStandIn.CreateLobby(host?.SteamId ?? options.SteamId, 8, options.LobbyCode);
            if (host != null)
                SteamStandIn.AddMember(host.SteamId, host.Name);
            // The local PlayerID comes from the network layer: a client connection to the host's
            // Steam id, or a host start.
            PlayerID localId = host != null
                ? NetworkStandIn.StartClient(options.SteamId, host.SteamId)
                : NetworkStandIn.StartHost(options.SteamId);

            EngineHost.SetActiveScene(2, "MainScene");
            scene.BuildManagers(options, lobby);
            if (host != null)
            {
                // The host is spawned before the local player, so it sits first in _players and,
                // with the list empty, gets ShapeIndex 1 in Spawn.
                host.Id = NetworkStandIn.AddRemotePlayer(host.SteamId);
                scene.Spawn(host, false);
            }
            scene.Local = new Player { Name = options.Name, SteamId = options.SteamId, Id = localId };
            scene.Spawn(scene.Local, true);

            // Subscribed before the plug-in attaches, so ban messages sent from its first frames
            // are already seen.
            NetworkStandIn.Delivered += scene.OnDelivered;
            scene.AttachPlugin();
            // The frames let the plug-in's Awake, Start and first updates run before Start
            // returns.
            EngineHost.RunFrames(FramesPerLine);
            return scene;
        }

        /// <summary>The main scene's managers and the HUD objects their fields point at.</summary>
        private void BuildManagers(GameSceneOptions options, CSteamID lobby)
        {
            // Relies on Paths.SetRoot having run in Start.
            DataManager.SaveFolder = Path.Combine(Paths.GameRootPath, "SaveData");
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();

            UIManager ui = Manager<UIManager>();
            ui.MessagePanel = Child(canvas, "MessagePanel");
            ui.MessageInput = Child(ui.MessagePanel, "MessageInput").AddComponent<TMP_InputField>();
            ui.MessageInput.textComponent = Child(ui.MessageInput.gameObject, "InputText").AddComponent<TextMeshProUGUI>();
            // Each message list is a scroll view's content: panel > scroll view > viewport > content.
            ui.TextContentGlobalTransform = Child(Child(Child(ui.MessagePanel, "GlobalScrollView"), "Viewport"), "GlobalContent").transform;
            ui.TextContentLocalTransform = Child(Child(Child(ui.MessagePanel, "LocalScrollView"), "Viewport"), "LocalContent").transform;
            ui.PlayerText = Child(canvas, "PlayerText").AddComponent<TextMeshProUGUI>();
            ui.PlayerText.text = options.Name;
            Manager<InputManager>();
            Manager<OverlayManager>();
            Manager<SFXManager>();
            Manager<SettingsController>();
            Manager<VoiceManager>();
            // Spawn later builds the local player's IDInfo from this PlayerData, so the name is
            // set before the avatar exists.
            Manager<DataManager>().PlayerData.Name = options.Name;
            Manager<MainSceneManager>();
            MultiplayerManager multiplayer = Manager<MultiplayerManager>();
            // The join code shown is the Steam lobby id written in decimal with the invariant
            // culture.
            multiplayer.LobbyCode = lobby.m_SteamID.ToString(CultureInfo.InvariantCulture);
            multiplayer.LobbyStatus = true;
            Manager<MapManager>()._mapContent = (RectTransform)Child(canvas, "MiniMap").transform;

            FishingManager fishing = Manager<FishingManager>();
            fishing._fishIcon = (RectTransform)Child(canvas, "FishIcon").transform;
            fishing._clickZone = (RectTransform)Child(canvas, "ClickZone").transform;
            fishing.FishingCont = Manager<FishingController>();
            fishing.FishingCont.FishingRod = Child(fishing.FishingCont.gameObject, "FishingRod");
            // The player owns a few canteen waters; the HUD's drink button uses one.
            InventoryManager inventory = Manager<InventoryManager>();
            inventory.IncreaseItemCount(ShopItemType.CanteenWater, 3);
            // Each click uses one of the three waters added just above.
            Child(canvas, "ButtonDrink").AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() => inventory.UseItem(ShopItemType.CanteenWater));
            Manager<TaskManager>();
            // The null-conditionals make the button do nothing until Spawn sets Chat.MainPlayer,
            // or when the avatar has no focus controller.
            Child(canvas, "ButtonFocus").AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() => Chat.MainPlayer?.GetComponent<PlayerFocusController>()?.ButtonFocus());
            // The lake: a trigger volume tagged "Lake", 40 m across around (-60, 0, 60).
            var lake = new GameObject("Lake") { tag = "Lake" };
            lake.transform.position = new Vector3(-60f, 0f, 60f);
            lake.AddComponent<BoxCollider>().size = new Vector3(40f, 6f, 40f);

            StatisticManager statistics = Manager<StatisticManager>();
            // Passing false keeps the component's local transform values when it moves under the
            // canvas.
            statistics.transform.SetParent(canvas.transform, false);
            // Five blank 8x8 sprites with a centred pivot, one per mood.
            var moods = Enumerable.Range(0, 5).Select(i => Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f)));
            statistics.SetStatisticsPanel(Child(canvas, "StatisticsPanel"), moods);
            GameObject statisticsButton = Child(canvas, "ButtonStatistics");
            statisticsButton.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(statistics.OpenStatisticsPanel);
            Child(statisticsButton, "Text").AddComponent<TextMeshProUGUI>().text = "Statistics";
            PomodoroController pomodoro = Manager<PomodoroController>();
            Child(canvas, "ButtonStartStudy").AddComponent<UnityEngine.UI.Button>().onClick.AddListener(pomodoro.ButtonStartStudy);
            Child(canvas, "ButtonStartBreak").AddComponent<UnityEngine.UI.Button>().onClick.AddListener(pomodoro.ButtonStartBreak);
            // The to-do list with one item and its check button.
            TodoController todo = Manager<TodoController>();
            ToDoItemController todoItem = Child(todo.gameObject, "TodoItem").AddComponent<ToDoItemController>();
            Child(todoItem.gameObject, "ButtonCheckTodo").AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() => todo.ToggleTodo(todoItem));
            Manager<AchievementManager>();

            CustomizationUIController customization = Manager<CustomizationUIController>();
            customization._avatarPanel = Child(canvas, "AvatarPanel");
            customization._styleDropdownPanel = Child(customization._avatarPanel, "StyleDropdown");
            // The loop variable is copied into index because a for loop shares one variable across
            // iterations; without the copy every listener would see 3.
            for (int i = 0; i < 3; i++)
            {
                int index = i;
                GameObject style = Child(customization._styleDropdownPanel, "Style" + (i + 1));
                style.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() => customization.ButtonSelectStyle(index));
                customization._styleTexts.Add(Child(style, "Name").AddComponent<TextMeshProUGUI>());
                customization._styleSelectedBgs.Add(Child(style, "SelectedBg"));
            }
            GameObject avatarButton = Child(canvas, "ButtonAvatar");
            avatarButton.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(customization.ButtonOpenCustomizationUI);
            GameObject closeAvatar = Child(customization._avatarPanel, "ButtonCloseAvatar");
            closeAvatar.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(customization.ButtonCloseAvatarPanel);
            // The part options: a shape for each outfit piece.
            foreach (OutfitType piece in Enum.GetValues<OutfitType>())
            {
                // Gives each OutfitType four buttons named like "<piece>Shape1" to
                // "<piece>Shape4", each selecting that shape for that piece.
                for (int shape = 1; shape <= 4; shape++)
                {
                    int index = shape;
                    Child(customization._avatarPanel, piece + "Shape" + shape).AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() => customization.SelectPart(CustomizationType.Outfit, (int)piece, index));
                }
            }
            customization._styleNameInputField = Child(customization._avatarPanel, "StyleName").AddComponent<TMP_InputField>();
            customization._styleNumText = Child(customization._avatarPanel, "StyleNum").AddComponent<TextMeshProUGUI>();
            customization._styleNamingTooltip = Child(customization._avatarPanel, "StyleNamingTooltip");
            // The panel starts hidden; the avatar button opens it.
            customization._avatarPanel.SetActive(false);

            DrawingManager drawing = Manager<DrawingManager>();
            // The game's three boards where its world has them: the river stage, then the classroom board's two faces.
            var boards = new[] { ("Chalkboard_Stage", new Vector3(38.909f, 1.601f, -12.322f)), ("Chalkboard_ClassroomA", new Vector3(-19.605f, 4.999f, 7.912f)), ("Chalkboard_ClassroomB", new Vector3(-19.62f, 4.999f, 7.954f)) };
            // Boards are added in array order, so QuadPainterGPUS holds the stage board first,
            // then the two classroom faces.
            foreach ((string board, Vector3 position) in boards)
            {
                QuadPainterGPU painter = new GameObject(board).AddComponent<QuadPainterGPU>();
                painter.transform.position = position;
                painter.Init(32, 32);
                drawing.QuadPainterGPUS.Add(painter);
            }

            PlayerPanelController panel = Manager<PlayerPanelController>();
            panel._playerPanel = Child(canvas, "PlayerPanel");
            panel._content = Child(panel._playerPanel, "Content").transform;
            panel._buttonInfoPanelTransfrom = (RectTransform)Child(panel._playerPanel, "ButtonInfoPopup").transform;
            panel._buttonInfoHeaderText = Child(panel._buttonInfoPanelTransfrom.gameObject, "Header").AddComponent<TextMeshProUGUI>();
            panel._buttonInfoText = Child(panel._buttonInfoPanelTransfrom.gameObject, "Text").AddComponent<TextMeshProUGUI>();
            // The info popup and the ban panel start hidden until a panel button shows them.
            panel._buttonInfoPanelTransfrom.gameObject.SetActive(false);
            Child(canvas, "ButtonPlayerPanel").AddComponent<UnityEngine.UI.Button>().onClick.AddListener(panel.ButtonOpenPanel);
            Child(panel._playerPanel, "ButtonClosePanel").AddComponent<UnityEngine.UI.Button>().onClick.AddListener(panel.ButtonClosePanel);
            panel._banPanel = Child(canvas, "BanPanel");
            Child(panel._banPanel, "ReportBan").AddComponent<UnityEngine.UI.Button>().onClick.AddListener(panel.ButtonBan);
            panel._banPanel.SetActive(false);
            TemporaryPhoto idCard = Manager<TemporaryPhoto>();
            idCard.transform.SetParent(canvas.transform, false);
            idCard._nameText = Child(idCard.gameObject, "IdCardName").AddComponent<TextMeshProUGUI>();
            idCard._banButton = Child(idCard.gameObject, "IdCardBan").AddComponent<UnityEngine.UI.Button>();
            idCard._banButton.onClick.AddListener(idCard.ButtonBan);
            // The ID card starts hidden.
            idCard.gameObject.SetActive(false);
            Manager<TextChannelManager>().UserName = options.Name;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            // Every child gets a RectTransform, and SetParent with false keeps its local position,
            // so the HUD layout does not depend on the parent's world placement.
            var child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        private static T Manager<T>() where T : Component
        {
            // Each manager sits on its own root object named after its type.
            return new GameObject(typeof(T).Name).AddComponent<T>();
        }

        /// <summary>Spawns a player's avatar and registers it with the player panel, as the game's join RPC does.</summary>
        private void Spawn(Player player, bool isLocal)
        {
            var avatar = new GameObject("Player_" + player.Name);
            var netTransform = avatar.AddComponent<NetworkTransform>();
            player.Controller = avatar.AddComponent<PlayerController>();
            player.Controller._playerNameText = Child(avatar, "PlayerName").AddComponent<TextMeshProUGUI>();
            player.Controller._playerNameText.text = player.Name;
            var movement = avatar.AddComponent<PlayerMovementController>();
            movement._characterController = avatar.AddComponent<CharacterController>();
            movement._playerAnimationController = avatar.AddComponent<PlayerAnimationController>();
            movement._playerAnimationController._playerFXController = avatar.AddComponent<PlayerFXController>();
            avatar.AddComponent<PlayerFocusController>();
            var customization = avatar.AddComponent<PlayerCustomizationController>();
            // The local avatar keeps its default look; a remote one's first appearance shape is
            // the list count plus one, so the second entry in _players gets 2.
            if (!isLocal)
                customization._customizationData.AppearanceToShapeAndColors.Values.First().ShapeIndex = _players.Count + 1; // each player has their own look
            // Remote names are carried as UTF-16 bytes, the same encoding SayAs uses for chat.
            customization.IDInfo = isLocal
                ? MonoSingleton<DataManager>.I.PlayerData.GetPlayerIdInfo()
                : new PlayerIDInfo { Name = Encoding.Unicode.GetBytes(player.Name) };
            // The bubble hangs over the avatar in the world (a plain Transform, not a screen RectTransform).
            TextBubbleController bubble = new GameObject("TextBubble").AddComponent<TextBubbleController>();
            bubble.transform.SetParent(avatar.transform, false);
            bubble._textBubble = Child(bubble.gameObject, "BubbleText").AddComponent<TextMeshProUGUI>();
            // Ownership goes to the player's network id on every NetworkIdentity in the avatar,
            // inactive ones included.
            foreach (NetworkIdentity identity in avatar.GetComponentsInChildren<NetworkIdentity>(true))
                identity.GiveOwnership(player.Id);
            // Only the local avatar fills the chat manager's main-player references; its player id
            // is the decimal Steam id.
            if (isLocal)
            {
                TextChannelManager chat = Chat;
                chat.MainPlayer = avatar.transform;
                chat.MainPlayerController = player.Controller;
                chat.MainMovementController = movement;
                chat.MainCustomizationController = customization;
                chat.MainNetTransform = netTransform;
                chat._playerId = player.SteamId.ToString(CultureInfo.InvariantCulture);
            }
            // The player is in the list before UpdateOnNewPeopleJoin runs.
            _players.Add(player);
            // The voice id passed is "vivox-" followed by the Steam id.
            customization.UpdateOnNewPeopleJoin(player.SteamId.ToString(CultureInfo.InvariantCulture), netTransform, "vivox-" + player.SteamId);
        }

        /// <summary>As BepInEx's chainloader: the plug-in's PluginInfo is registered, then the component is added (Awake runs).</summary>
        private void AttachPlugin()
        {
            // The plug-in's own BepInPlugin attribute gives the GUID it is registered under.
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInPlugin));
            var info = new PluginInfo { Metadata = metadata, Location = typeof(Plugin).Assembly.Location };
            // Registration comes before AddComponent so the plug-in's Awake already finds its
            // PluginInfo; Instance can only be set after the component exists.
            Chainloader.PluginInfos[metadata.GUID] = info;
            var host = new GameObject("BepInEx_Manager");
            // The manager object is kept across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(host);
            Plugin = host.AddComponent<Plugin>();
            info.Instance = Plugin;
        }

        /// <summary>Runs one input line, then a few frames. Returns false once the game has quit.</summary>
        public bool Execute(string inputLine)
        {
            // A null line counts as empty, and an empty line only advances frames.
            string line = (inputLine ?? string.Empty).Trim();
            if (line.Length == 0)
            {
                EngineHost.RunFrames(FramesPerLine);
                return true;
            }
            // Any line not starting with ":" is chat: it is typed into the input, sent with Enter,
            // and the input is left.
            if (!line.StartsWith(":", StringComparison.Ordinal))
            {
                // Typed into the chat, Enter sends it, and the game leaves the input.
                TypeInChat(line);
                Chat.OnEnterPressed();
                MonoSingleton<UIManager>.I.MessageInput.DeactivateInputField();
                EngineHost.RunFrames(FramesPerLine);
                return true;
            }

            // words splits on single spaces with empty entries dropped; rest keeps the text after
            // the command exactly as typed.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = Rest(line, 1);
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    // Quit returns at once, without the trailing frames.
                    case ":quit":
                        EngineHost.Quit();
                        return false;
                    case ":draft": TypeInChat(rest); break;
                    case ":key": EngineHost.PressKey(Key(words[1])); break;
                    case ":hold": EngineHost.HoldKey(Key(words[1])); break;
                    case ":release": EngineHost.ReleaseKey(Key(words[1])); break;
                    case ":scroll": EngineHost.Scroll(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
                    case ":press":
                        // A last word "right" counts only when at least two words follow the
                        // command: ":press Lake right" presses "Lake" with the right button, while
                        // ":press right" presses something named "right".
                        bool right = words.Length > 2 && words[^1].Equals("right", StringComparison.OrdinalIgnoreCase);
                        string target = right ? rest.Substring(0, rest.Length - words[^1].Length).TrimEnd() : rest;
                        if (!EngineHost.Press(target, right))
                            Say("nothing to press named " + target);
                        break;
                    case ":click":
                        // A trailing "#N" picks the N-th control with that text.
                        int hash = rest.LastIndexOf(" #", StringComparison.Ordinal);
                        // For ":click OK #2", rest is "OK #2", hash is 2 and nth is 2, so it
                        // clicks the second "OK"; a "#" not followed by a number, or with no text
                        // before it, clicks the whole text.
                        if (hash > 0 && int.TryParse(rest.Substring(hash + 2), out int nth)) EngineHost.ClickGui(rest.Substring(0, hash), nth);
                        else EngineHost.ClickGui(rest);
                        break;
                    // The first argument is an integer index, and the text starts at the third
                    // word.
                    case ":type": EngineHost.TypeGui(int.Parse(words[1], CultureInfo.InvariantCulture), Rest(line, 2)); break;
                    case ":show": EngineHost.Output.Write(EngineHost.DescribeLastGuiPass() + EngineHost.DescribeActiveUiTexts() + MiniMapDots()); break;
                    // An explicit Steam id wins; otherwise the counter supplies the next one.
                    case ":join": Join(words[1], words.Length > 2 ? ulong.Parse(words[2], CultureInfo.InvariantCulture) : _nextRemoteSteamId++); break;
                    // Find never returns the local player, so it cannot be removed this way.
                    case ":leave": Leave(Find(words[1])); break;
                    case ":say": SayAs(Find(words[1]), Rest(line, 2), false); break;
                    case ":saylocal": SayAs(Find(words[1]), Rest(line, 2), true); break;
                    case ":friend":
                        Player friend = Find(words[1]);
                        SteamStandIn.AddFriend(friend.SteamId, friend.Name);
                        break;
                    case ":member": SteamStandIn.SetMemberDataAs(Find(words[1]).SteamId, words[2], Rest(line, 3)); break;
                    case ":lobby":
                        CSteamID owner = SteamMatchmaking.GetLobbyOwner(SteamStandIn.CurrentLobby);
                        SteamStandIn.SetLobbyDataAs(owner.m_SteamID, words[1], Rest(line, 2));
                        break;
                    case ":move":
                        // Only the literal "me" addresses the local player; other names go through
                        // Find.
                        Player mover = words[1] == "me" ? Local : Find(words[1]);
                        mover.Controller.transform.position = new Vector3(F(words[2]), F(words[3]), F(words[4]));
                        break;
                    case ":disconnect":
                        NetworkStandIn.Disconnect();
                        // The null-conditional skips the notification when no MainSceneManager
                        // exists.
                        MonoSingleton<MainSceneManager>.I?.ConnectionLost(NotificationStatus.DISCONNECTED);
                        break;
                    case ":wait":
                        EngineHost.RunSeconds(F(words[1]));
                        // Returns early: the waited time replaces the usual trailing frames.
                        return true;
                    default:
                        Say("unknown input " + words[0]);
                        break;
                }
            }
            catch (Exception error) when (error is IndexOutOfRangeException || error is FormatException || error is ArgumentException || error is KeyNotFoundException)
            {
                Say("could not run '" + line + "': " + error.Message);
            }
            EngineHost.RunFrames(FramesPerLine);
            return true;
        }

        /// <summary>Puts text into the focused chat input, as the player typing it.</summary>
        private static void TypeInChat(string text)
        {
            TMP_InputField input = MonoSingleton<UIManager>.I.MessageInput;
            input.ActivateInputField();
            input.text = text;
            // The caret goes to the end, as after typing the text.
            input.caretPosition = input.text.Length;
        }

        /// <summary>Another player's game joins: Steam lobby, network connection, then their avatar spawns.</summary>
        public Player Join(string name, ulong steamId)
        {
            // Order follows a real join: Steam lobby member first, then the network connection,
            // then the avatar.
            var player = new Player { Name = name, SteamId = steamId };
            SteamStandIn.AddMember(steamId, name);
            player.Id = NetworkStandIn.AddRemotePlayer(steamId);
            Spawn(player, false);
            return player;
        }

        /// <summary>A player's game that gets the ban RPC leaves the lobby.</summary>
        private void OnDelivered(string channel, object payload)
        {
            // Only ban-channel messages carrying BitData matter; everything else is ignored.
            if (channel != PlayerController.BanChannel || !(payload is BitData data))
                return;
            PlayerID target = default;
            using (BitPacker packer = BitPackerPool.Get())
            {
                // The payload is copied without being consumed, then the packer is rewound to read
                // the target PlayerID from the start.
                packer.WriteBitDataWithoutConsumingIt(data);
                packer.ResetPositionAndMode(true);
                Packer<PlayerID>.Read(packer, ref target);
            }
            // The local player is excluded, so a ban aimed at it leaves nobody here.
            Player player = _players.FirstOrDefault(p => p != Local && p.Id.Equals(target));
            if (player != null)
                Leave(player);
        }

        private void Leave(Player player)
        {
            var netTransform = player.Controller.GetComponent<NetworkTransform>();
            // The panel row is removed while the NetworkTransform still exists, then the network
            // and Steam entries, then the avatar object and list entry.
            Panel.DespawnHandle(netTransform);
            NetworkStandIn.RemoveRemotePlayer(player.SteamId);
            SteamStandIn.RemoveMember(player.SteamId);
            UnityEngine.Object.Destroy(player.Controller.gameObject);
            _players.Remove(player);
        }

        /// <summary>Another player's chat line arrives through the chat RPC's receiver, on the global or the local channel.</summary>
        private void SayAs(Player player, string text, bool isLocal)
        {
            Vector3 position = player.Controller.transform.position;
            // The packet is packed as the game's chat RPC would be, with UTF-16 text and name, the
            // sender's current position and decimal Steam id.
            BitData data = TextChannelManager.PackSendMessageAsync(Encoding.Unicode.GetBytes(text), Encoding.Unicode.GetBytes(player.Name), isLocal, position, player.SteamId.ToString(CultureInfo.InvariantCulture));
            // asServer is true only when a network manager exists and runs as server, and it is
            // passed both in the RPC info and to the handler.
            bool asServer = NetworkManager.main != null && NetworkManager.main.isServer;
            var info = new RPCInfo { manager = NetworkManager.main, sender = player.Id, asServer = asServer };
            Chat.HandleRPCGenerated_0(new RPCPacket { data = data }, info, asServer);
        }

        /// <summary>The minimap's player dots with their colours (a Steam friend's dot is green).</summary>
        private static string MiniMapDots()
        {
            var dots = new StringBuilder();
            // Only active dots are listed; each colour channel is scaled to 0–255 and truncated,
            // so pure green prints as #00FF00.
            foreach (UnityEngine.UI.Image dot in MonoSingleton<MapManager>.I._mapContent.GetComponentsInChildren<UnityEngine.UI.Image>(false))
                dots.Append("ui ").Append(dot.name).AppendFormat(": dot #{0:X2}{1:X2}{2:X2}", (int)(dot.color.r * 255), (int)(dot.color.g * 255), (int)(dot.color.b * 255)).AppendLine();
            return dots.ToString();
        }

        private Player Find(string name)
        {
            // Matches case-insensitively and takes the first match; an unknown name throws
            // ArgumentException, which Execute reports.
            return _players.FirstOrDefault(p => p != Local && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("no player named " + name);
        }

        /// <summary>
        /// Key names are parsed ignoring case; an unknown name throws ArgumentException.
        /// </summary>
        private static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

        private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>The text after the first <paramref name="skip"/> words, as typed.</summary>
        private static string Rest(string line, int skip)
        {
            // Rest(":say Ann hi  there", 2) skips ":say" and "Ann" with their spaces and returns
            // "hi  there", inner spacing kept; with too few words it returns an empty string.
            int i = 0;
            for (int word = 0; word < skip; word++)
            {
                while (i < line.Length && line[i] != ' ')
                    i++;
                while (i < line.Length && line[i] == ' ')
                    i++;
            }
            return line.Substring(i);
        }

        private static void Say(string text) => EngineHost.Output.WriteLine("[example] " + text);
    }
}
