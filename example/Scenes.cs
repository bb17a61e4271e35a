// The host's part: the assets and scenes that Unity would load for the game, built in code.
using CaddiesBattle;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;

namespace Example
{
    /// <summary>
    /// Register must run before any scene is built, because the arena and workshop builders read
    /// the cart kept in the static fields.
    /// </summary>
    public static class Scenes
    {
        /// <summary>
        /// Parent of every built asset; set by Register.
        /// </summary>
        static Transform assets;
        /// <summary>
        /// The plain cart template that the arena and the workshop copy.
        /// </summary>
        static CaddieController cart;

        /// <summary>Registers the assets and the four scenes with the stand-in player.</summary>
        public static void Register()
        {
            // Assets sit under one inactive root kept across scenes, so they never run by themselves.
            var root = new GameObject("Ressources");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            assets = root.transform;

            // Two carts are built: a plain one for local play, and a copy named
            // NetSession.CartResource that also carries the network components and is registered
            // under that same name. Network spawns find their prefab by name, so the object's name
            // and the resource name must agree.
            cart = MakeCart("Caddie");
            var network = MakeCart(NetSession.CartResource);
            network.gameObject.AddComponent<NetworkObject>();
            network.gameObject.AddComponent<NetworkTransform>();
            network.gameObject.AddComponent<NetCaddie>();
            Host.RegisterAsset(NetSession.CartResource, network.gameObject);

            var config = ScriptableObject.CreateInstance<GameConfig>();
            // This must equal the name the arena scene is registered under below.
            config.arenaScene = "Arene";
            Host.RegisterAsset(GameConfig.ResourceName, config);

            var music = ScriptableObject.CreateInstance<MusicLibrary>();
            // Each clip is one second of silent stereo: 44100 samples at 44100 Hz, not streamed.
            // Only their names show up, in the "son" lines that Commands.Screen prints.
            music.menu = AudioClip.Create("Menu", 44100, 2, 44100, false);
            music.matchmaking = AudioClip.Create("Recherche", 44100, 2, 44100, false);
            music.game = AudioClip.Create("Partie", 44100, 2, 44100, false);
            Host.RegisterAsset(MusicLibrary.ResourceName, music);

            Host.RegisterScene("MainMenu", MainMenuScene);
            Host.RegisterScene("Lobby", LobbyScene);
            Host.RegisterScene("Arene", ArenaScene);
            Host.RegisterScene("SampleScene", WorkshopScene);
        }

        static GameObject Child(string name, Transform parent)
        {
            var go = new GameObject(name);
            // Passing false keeps the new object's local position, rotation and scale as they are
            // rather than preserving its world placement.
            go.transform.SetParent(parent, false);
            return go;
        }

        // The cart: a body with its box, the controller, the impact puffs and the lean.
        static CaddieController MakeCart(string name)
        {
            var go = Child(name, assets);
            // The box spans heights 0.3 to 0.8 above the cart's origin (center 0.55, height 0.5),
            // 0.6 wide and 1 long.
            go.AddComponent<Rigidbody>().mass = 40f;
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.55f, 0f);
            box.size = new Vector3(0.6f, 0.5f, 1f);
            var controller = go.AddComponent<CaddieController>();
            go.AddComponent<CaddieImpactEffect>();
            go.AddComponent<CaddieLean>();
            Child("Visuel", go.transform).AddComponent<MeshRenderer>();
            Child("Saucisson", go.transform).AddComponent<SkinnedMeshRenderer>();
            return controller;
        }

        static GameObject Platform(float width)
        {
            var platform = new GameObject("Plateforme");
            // The box is 1 high and centred at -0.5, so its top surface lies at y = 0.
            platform.transform.position = new Vector3(0f, -0.5f, 0f);
            platform.AddComponent<BoxCollider>().size = new Vector3(width, 1f, width);
            return platform;
        }

        static void MainMenuScene()
        {
            var canvas = new GameObject("Menu", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var menu = canvas.AddComponent<MainMenu>();
            var font = UIKit.DefaultFont;
            var title = UIKit.Label("Titre", canvas.transform, "CADDIES BATTLE", font, 96, UIKit.Yellow, 4);
            UIKit.Place(title.rectTransform, new Vector2(0.5f, 0.75f), Vector2.zero, new Vector2(1000, 160));
            // The title's RectTransform is handed to MainMenu.
            menu.title = title.rectTransform;
            var play = UIKit.MakeButton("BoutonJouer", canvas.transform, "JOUER", font, 48, UIKit.Green, UIKit.RoundedSprite,
                new Vector2(0.5f, 0.4f), Vector2.zero, new Vector2(420, 110));
            play.onClick.AddListener(menu.Play);
            var quit = UIKit.MakeButton("BoutonQuitter", canvas.transform, "QUITTER", font, 40, UIKit.Red, UIKit.RoundedSprite,
                new Vector2(0.5f, 0.25f), Vector2.zero, new Vector2(420, 100));
            quit.onClick.AddListener(menu.Quit);
            // Commands.Click builds its pointer events from EventSystem.current, so the menu needs
            // an event system to exist.
            UIKit.EnsureEventSystem();
        }

        static void LobbyScene()
        {
            var podium = new GameObject("Podium");
            podium.AddComponent<Turntable>();
            // The preview is a look-alike with the same Visuel and Saucisson children as the real
            // cart, but without a body or controller; Turntable sits on the podium that carries
            // it.
            var caddie = Child("Caddie", podium.transform);
            Child("Visuel", caddie.transform).AddComponent<MeshRenderer>();
            Child("Saucisson", caddie.transform).AddComponent<SkinnedMeshRenderer>();
            new GameObject("Salon").AddComponent<LobbyUI>().previewModel = podium.transform;
        }

        static void ArenaScene()
        {
            Platform(24f);
            // The arena receives the plain, non-network cart template.
            new GameObject("Arene").AddComponent<ArenaMatch>().caddiePrefab = cart;
        }

        // The workshop: the player's cart on a platform, three bots and the chase camera.
        static void WorkshopScene()
        {
            Platform(40f);
            // Instantiating the controller copies the whole cart object; the copy has no parent,
            // so it is not under the inactive Ressources root and runs. Its box bottom starts 0.6
            // above the platform's top.
            var player = Object.Instantiate(cart, new Vector3(0f, 0.3f, 0f), Quaternion.identity);
            player.name = "Joueur";
            new GameObject("Bots").AddComponent<BotSpawner>();
            // The MainCamera tag is what Camera.main looks up in Unity.
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<CaddieCamera>().target = player.transform;
        }
    }
}
