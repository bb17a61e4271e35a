/*
 * Runs one arena round, either solo or networked, chosen once at Start from NetSession.Active.
 * Solo spawns the player and bots locally, watches heights each frame and ranks the player itself.
 * Online, the host waits for clients to report ready, spawns network carts, turns self-reported
 * falls, bot falls and departures into Out and Win broadcasts, and every peer ranks its own cart
 * from those messages. Both paths end in Finish, which runs once and hands the rank to ShowResult,
 * where the server is asked for the reward.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CaddiesBattle
{
    /// <summary>
    /// Manche battle royale.
    ///
    /// Deux fonctionnements, choisis au démarrage :
    /// • Solo (on est entré directement dans l'arène) : spawn local du joueur et des bots,
    ///   élimination et victoire gérées ici, récompenses envoyées au serveur.
    /// • Ligne : l'hôte fait apparaître tous les caddies réseau, gère les éliminations et la victoire.
    ///   Le client n'existe pas tant que l'hôte ne l'a pas fait apparaître.
    /// Dans les deux cas, la récompense est demandée au serveur : un client modifié ne peut pas
    /// se donner de l'argent (GDD §22).
    /// </summary>
    public class ArenaMatch : MonoBehaviour
    {
        /// <summary>
        /// Static so that RegisterLocalPlayer can reach the arena in the scene; it is set in Awake
        /// and cleared in OnDestroy only if it still points to this object.
        /// </summary>
        static ArenaMatch instance;

        [Header("Participants")]
        [Tooltip("Modèle de caddie pour les bots (et pour le joueur s'il n'y en a pas déjà un dans la scène).")]
        public CaddieController caddiePrefab;

        [Tooltip("Nombre de bots en solo. En ligne, les bots complètent jusqu'à ce total + 1 participants.")]
        public int botCount = 7;
        [Tooltip("Vitesse maximale des bots par rapport au joueur.")]
        public float botSpeedFactor = 0.9f;
        public float spawnRadius = 6f;

        [Header("Départ")]
        [Tooltip("Points de départ. S'il en manque, les caddies restants sont placés en cercle autour de cet objet.")]
        public Transform[] spawnPoints;

        [Header("Règles")]
        [Tooltip("Un caddie est éliminé quand il descend de cette hauteur sous cet objet (m).")]
        public float eliminationDepth = 6f;
        [Tooltip("Durée maximale de la manche (s). Les survivants gagnent.")]
        public float matchDuration = 120f;

        [Header("Récompenses hors ligne (connecté, c'est le serveur qui décide)")]
        [Tooltip("Pièces pour le 1er, le 2e, le 3e...")]
        public int[] rewards = { 100, 60, 40 };
        [Tooltip("Pièces pour tous les autres : jouer rapporte toujours quelque chose (GDD §10.1).")]
        public int participationReward = 20;
        [Tooltip("XP pour avoir joué la manche, quel que soit le classement.")]
        public int participationXp = 50;
        [Tooltip("XP en plus pour le 1er, le 2e, le 3e...")]
        public int[] xpBonus = { 100, 60, 40 };

        /// <summary>
        /// World height at or below which a caddie counts as out; with the arena object at y = 2
        /// and a depth of 6, any caddie at y ≤ -4 is eliminated.
        /// </summary>
        float EliminationHeight => transform.position.y - eliminationDepth;

        /// <summary>
        /// Solo only: caddies still in play; UpdateSolo removes entries as they fall.
        /// </summary>
        readonly List<CaddieController> alive = new List<CaddieController>();
        CaddieController player;
        int total;
        /// <summary>
        /// The count shown in the HUD. Solo sets it from the alive list; online it comes from the a
        /// field of Start and the b field of Out.
        /// </summary>
        int aliveCount;
        float timeLeft;
        bool running;
        /// <summary>
        /// Set by the first Finish call so that the rank and result screen are produced once, even
        /// if several eliminations arrive.
        /// </summary>
        bool finished;
        Text bigText;
        Text infoText;

        // En ligne.
        bool online;
        bool started;
        /// <summary>
        /// Host only: clients that have sent Ready. StartOnline compares its size with the number
        /// of other connected clients.
        /// </summary>
        readonly HashSet<ulong> readyClients = new HashSet<ulong>();
        /// <summary>
        /// Ensures the local player sends Fell at most once, even though it stays below the
        /// threshold on later frames.
        /// </summary>
        bool reportedFall;
        /// <summary>
        /// Network id of the local cart. Out and Win messages are matched against it to decide
        /// whether this peer's round is over.
        /// </summary>
        ulong playerObjectId;

        // L'hôte sait qui gouverne quel objet réseau et combien il reste.
        readonly HashSet<ulong> hostAlive = new HashSet<ulong>();
        /// <summary>
        /// Maps each client to the cart spawned for it, so a Fell message is accepted only for the
        /// sender's own cart and a departing client can be eliminated.
        /// </summary>
        readonly Dictionary<ulong, ulong> cartOfClient = new Dictionary<ulong, ulong>();
        /// <summary>
        /// Host-side bots, whose height the host checks itself because no peer reports their falls.
        /// </summary>
        readonly List<NetCaddie> hostBots = new List<NetCaddie>();

        void Awake()
        {
            // Set before any Start runs, so a player cart that spawns early and calls
            // RegisterLocalPlayer can already find the arena.
            instance = this;
            // Les bots du monde ouvert ne doivent pas peupler l'arène.
            foreach (var spawner in FindObjectsByType<BotSpawner>(FindObjectsSortMode.None))
                spawner.enabled = false;
        }

        void OnDestroy()
        {
            // Removing a handler that was never added is a no-op in C#, so this is correct in solo
            // games too, where StartOnline never subscribed.
            NetSession.Message -= OnNetMessage;
            NetSession.ClientLeft -= OnClientLeft;
            if (instance == this) instance = null;
        }

        IEnumerator Start()
        {
            // The mode is fixed here for the whole round; Update and Finish branch on this flag.
            online = NetSession.Active;

            if (online) { yield return StartOnline(); yield break; }
            // When there is nothing to spawn the coroutine stops, so the HUD, camera and countdown
            // are never created and Update stays idle because running is never set.
            if (!SpawnSolo()) yield break;

            SetupCamera();
            BuildHud();
            timeLeft = matchDuration;
            UpdateInfo();
            yield return Countdown();
        }

        /// <summary>
        /// Counts 3, 2, 1 at one-second intervals, then unlocks every simulated caddie and sets
        /// running so that Update begins timing and checking eliminations. The GO text is cleared
        /// after another second only if the round is still running.
        /// </summary>
        IEnumerator Countdown()
        {
            for (int count = 3; count > 0; count--)
            {
                bigText.text = count.ToString();
                yield return new WaitForSeconds(1f);
            }
            bigText.text = "GO !";

            foreach (var c in CaddieController.All)
                if (c.simulated) c.inputLocked = false;

            running = true;
            yield return new WaitForSeconds(1f);
            if (running) bigText.text = "";
        }

        void Update()
        {
            // Nothing is timed or checked before the countdown ends or after a local Finish; an
            // online host keeps running after its own finish.
            if (!running) return;

            timeLeft -= Time.deltaTime;
            UpdateInfo();

            if (online) UpdateOnline();
            else UpdateSolo();
        }

        void UpdateSolo()
        {
            // The loop goes backwards because entries are removed during iteration.
            for (int i = alive.Count - 1; i >= 0; i--)
            {
                var c = alive[i];
                if (c.transform.position.y > EliminationHeight) continue;
                alive.RemoveAt(i);
                aliveCount = alive.Count;

                // The rank counts the caddies still alive plus the player. With 8 caddies, if the
                // player falls while 3 others remain, alive.Count is 3 and the rank is 4.
                if (c == player) { Finish(alive.Count + 1); return; }
                // Only bots are hidden; the player's cart stays active for the result screen.
                c.gameObject.SetActive(false);
            }

            // When the player is the last one left, or time runs out while the player is still
            // alive, the player is ranked first; several survivors all count as winners.
            if (alive.Count <= 1 || timeLeft <= 0f) Finish(1);
        }

        // ----------------------------------------------------------------- solo

        bool SpawnSolo()
        {
            // Le joueur peut déjà être dans la scène (l'arène commence souvent par l'atelier).
            var existing = CaddieController.All.Find(c => c.playerControlled);
            // The explicit prefab wins. If none is assigned, the player cart already in the scene
            // is cloned for the bots.
            var prefab = caddiePrefab != null ? caddiePrefab : existing;
            if (prefab == null)
            {
                Debug.LogError("[Caddies Battle] Arène : aucun caddie à faire apparaître. Relancez « Préparer cette scène pour l'arène ».", this);
                return false;
            }

            // Index 0 is always the player, and indices 1 to botCount are bots. total is set
            // before the loop because SpawnPose divides the circle by it.
            total = botCount + 1;

            for (int i = 0; i < total; i++)
            {
                SpawnPose(i, out var position, out var rotation);

                CaddieController caddie;
                if (i == 0 && existing != null)
                {
                    // On déplace le caddie déjà présent : il garde son skin.
                    caddie = existing;
                    // The transform alone is not enough; the next line also moves the Rigidbody.
                    caddie.transform.SetPositionAndRotation(position, rotation);
                    // Sinon son corps reprend la dernière position connue et il retombe là d'où il arrivait.
                    caddie.GetComponent<Rigidbody>().position = position;
                }
                else
                {
                    caddie = Instantiate(prefab, position, rotation);
                }

                if (i == 0)
                {
                    caddie.name = "Joueur";
                    caddie.playerControlled = true;
                    player = caddie;
                }
                else
                {
                    caddie.name = "Bot" + i;
                    caddie.playerControlled = false;
                    // This scales the prefab's speed; with a factor of 0.9 a bot peaks at 90% of
                    // the player's top speed.
                    caddie.maxSpeed *= botSpeedFactor;
                    caddie.gameObject.AddComponent<CaddieBot>();
                    Cosmetics.ApplySkin(caddie.transform, BotColor(i));
                }

                // Il n'y a pas de vide dans l'arène : seul le vide ci-dessous compte.
                caddie.fallHeight = float.NegativeInfinity;
                // Every caddie stays frozen until Countdown releases all simulated ones at once.
                caddie.inputLocked = true;
                alive.Add(caddie);
            }

            aliveCount = total;
            return true;
        }

        // -------------------------------------------------------------- en ligne

        /// <summary>
        /// Le caddie du joueur local apparaît (hôte et clients). Il remplace, s'il existe,
        /// celui que la scène contient déjà — l'arène commence souvent par l'atelier.
        /// </summary>
        public static void RegisterLocalPlayer(NetCaddie caddie)
        {
            // A cart that registers while no arena exists is ignored. Otherwise this replaces the
            // solo player reference and provides the id used for Fell, Out and Win.
            if (instance == null) return;
            instance.player = caddie.GetComponent<CaddieController>();
            instance.playerObjectId = caddie.NetworkObjectId;
            instance.SetupCamera();
        }

        /// <summary>
        /// Both roles build the HUD and subscribe to network messages. The host then waits up to 20
        /// unscaled seconds for every other client's Ready, spawns all carts and broadcasts Start
        /// with the participant count. A client repeats Ready every half second of real time until
        /// the Start message sets started, so a lost or early Ready is sent again.
        /// </summary>
        IEnumerator StartOnline()
        {
            BuildHud();
            timeLeft = matchDuration;

            bigText.fontSize = 90;
            bigText.text = "EN ATTENTE DES JOUEURS...";

            NetSession.Message += OnNetMessage;
            NetSession.ClientLeft += OnClientLeft;

            if (NetSession.IsHost)
            {
                // On attend que tous les joueurs soient prêts (délai plafonné).
                int others = NetworkManager.Singleton.ConnectedClientsIds.Count - 1;
                // The wait uses unscaled time, so a paused time scale cannot stall it. After 20 s
                // the host starts even if some clients have not answered.
                for (float waited = 0f; readyClients.Count < others && waited < 20f; waited += Time.unscaledDeltaTime)
                    yield return null;

                SpawnOnline();
                NetSession.Broadcast(NetOp.Start, 0, total);
            }
            else
            {
                while (!started)
                {
                    NetSession.SendToHost(NetOp.Ready);
                    yield return new WaitForSecondsRealtime(0.5f);
                }
            }
        }

        void SpawnOnline()
        {
            var prefab = Resources.Load<GameObject>(NetSession.CartResource);
            if (prefab == null)
            {
                Debug.LogError("[Caddies Battle] Caddie réseau introuvable. Lancez le menu « Caddies Battle > Mettre à jour le caddie réseau ».");
                return;
            }

            var clients = new List<ulong>(NetworkManager.Singleton.ConnectedClientsIds);
            // Humans fill the slots first and bots fill the rest. With 3 clients and 7 bots
            // configured, the total is 8 and 5 bots are spawned; with 10 clients the total is 10
            // and no bots are spawned.
            total = Mathf.Max(clients.Count, botCount + 1);

            for (int i = 0; i < total; i++)
            {
                SpawnPose(i, out var position, out var rotation);
                var go = Instantiate(prefab, position, rotation);
                var no = go.GetComponent<NetworkObject>();
                var caddie = go.GetComponent<NetCaddie>();

                if (i < clients.Count)
                {
                    no.SpawnWithOwnership(clients[i], true);
                    cartOfClient[clients[i]] = no.NetworkObjectId;
                }
                else
                {
                    // Bot : rôle de l'hôte, complété jusqu'à remplir l'arène.
                    caddie.isBot = true;
                    // The bot settings are written before Spawn is called on the next lines.
                    caddie.botColor = BotColor(i);
                    caddie.botSpeedFactor = botSpeedFactor;
                    no.Spawn(true);
                    hostBots.Add(caddie);
                }

                // Humans and bots share the alive set, so the win check makes no distinction
                // between them.
                hostAlive.Add(no.NetworkObjectId);
            }
        }

        void UpdateOnline()
        {
            // Chacun déclare lui-même s'être écrasé : personne d'autre ne sait ce que
            // chaque joueur ressent (GDD §8.3).
            if (player != null && !reportedFall && player.transform.position.y <= EliminationHeight)
            {
                reportedFall = true;
                NetSession.SendToHost(NetOp.Fell, playerObjectId);
            }

            // Only the host decides eliminations and wins; other peers stop here after reporting
            // their own fall.
            if (!NetSession.IsHost) return;

            for (int i = hostBots.Count - 1; i >= 0; i--)
            {
                var bot = hostBots[i];
                // A destroyed bot is dropped from the list without an Out broadcast.
                if (bot != null && bot.transform.position.y > EliminationHeight) continue;
                hostBots.RemoveAt(i);
                if (bot != null) HostEliminate(bot.NetworkObjectId);
            }

            // Temps écoulé : plusieurs gagnants, chacun reçoit sa récompense de victoire.
            if (timeLeft <= 0f)
            {
                // After the set is cleared, later frames find nothing, so the Win broadcast
                // happens once.
                foreach (var winnerId in hostAlive)
                    NetSession.Broadcast(NetOp.Win, winnerId);
                hostAlive.Clear();
            }
        }

        void HostEliminate(ulong objectId)
        {
            // Remove returns false for a cart that is already out or unknown. This makes repeated
            // Fell reports, bot checks and departures harmless.
            if (!hostAlive.Remove(objectId)) return;

            // a is the rank of the eliminated cart and b is the number still alive. With 4 alive,
            // one elimination leaves 3, so Out carries rank 4 and a count of 3.
            NetSession.Broadcast(NetOp.Out, objectId, hostAlive.Count + 1, hostAlive.Count);

            if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(objectId, out var no))
                no.Despawn();

            // Clearing the set after the last survivor is declared the winner turns any later
            // elimination into a no-op.
            if (hostAlive.Count == 1)
            {
                foreach (var winnerId in hostAlive)
                    NetSession.Broadcast(NetOp.Win, winnerId);
                hostAlive.Clear();
            }
        }

        void OnClientLeft(ulong clientId)
        {
            if (!NetSession.IsHost) return;
            // Un joueur qui part ne doit pas bloquer tous les autres.
            if (cartOfClient.TryGetValue(clientId, out var id)) HostEliminate(id);
        }

        void OnNetMessage(ulong sender, NetOp op, ulong id, int a, int b, string text)
        {
            switch (op)
            {
                case NetOp.Ready:
                    readyClients.Add(sender);
                    break;

                case NetOp.Start:
                    if (started) break;
                    started = true;
                    // Solo never reaches this, so total stays the locally computed value there.
                    total = aliveCount = a;
                    bigText.fontSize = 200;
                    StartCoroutine(Countdown());
                    break;

                case NetOp.Fell:
                    // Chacun ne déclare que son propre caddie.
                    if (NetSession.IsHost && cartOfClient.TryGetValue(sender, out var cart) && cart == id) HostEliminate(id);
                    break;

                case NetOp.Out:
                    // Éliminations et victoires ne viennent que de l'hôte.
                    if (sender != NetworkManager.ServerClientId) break;
                    aliveCount = b;
                    // The host may send Out to everyone. Each peer only finishes if the id is its
                    // own cart.
                    if (id == playerObjectId && player != null) Finish(a);
                    break;

                case NetOp.Win:
                    if (sender != NetworkManager.ServerClientId) break;
                    if (id == playerObjectId && player != null) Finish(1);
                    break;
            }
        }

        /// <summary>
        /// Point de départ i : d'abord le spawn posé sur le visuel, sinon un cercle
        /// autour de l'objet Arène. Le caddie regarde vers le centre.
        /// </summary>
        void SpawnPose(int index, out Vector3 position, out Quaternion rotation)
        {
            if (spawnPoints != null && index < spawnPoints.Length && spawnPoints[index] != null)
            {
                position = spawnPoints[index].position;
            }
            else
            {
                // Fallback circle: with a total of 8, index 2 gives an angle of π/2, so the cart
                // sits spawnRadius along +X and 0.3 m up. Max(total, 1) avoids dividing by zero.
                float angle = index * Mathf.PI * 2f / Mathf.Max(total, 1);
                position = transform.position
                           + new Vector3(Mathf.Sin(angle) * spawnRadius, 0.3f, Mathf.Cos(angle) * spawnRadius);
            }

            var toCenter = Vector3.ProjectOnPlane(transform.position - position, Vector3.up);
            // A cart within 0.1 m of the centre has no usable direction, so it keeps the identity
            // rotation.
            rotation = toCenter.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toCenter) : Quaternion.identity;
        }

        /// <summary>
        /// Steps the hue by 0.37 and wraps it, so consecutive bots get distinct colours: index 1
        /// gets 0.37, index 2 gets 0.74 and index 3 gets 0.11.
        /// </summary>
        Color BotColor(int index) => Color.HSVToRGB(index * 0.37f % 1f, 0.55f, 1f);

        // --------------------------------------------------------------- commun

        void SetupCamera()
        {
            // Requires player to be set, because the camera's target is taken from it. A camera
            // tagged MainCamera, with an audio listener, is created if the scene has none.
            var cam = Camera.main;
            if (cam == null)
            {
                var camObj = new GameObject("Main Camera") { tag = "MainCamera" };
                cam = camObj.AddComponent<Camera>();
                camObj.AddComponent<AudioListener>();
            }
            if (!cam.TryGetComponent(out CaddieCamera cc)) cc = cam.gameObject.AddComponent<CaddieCamera>();
            cc.target = player.transform;
        }

        void Finish(int rank)
        {
            if (finished) return;
            finished = true;

            // En ligne, quand c'est l'hôte qui trouve, il doit continuer : les autres
            // joueurs attendent encore que les siens soient éliminés.
            if (!online || !NetSession.IsHost) running = false;

            // Tous les spectateurs figent aussi (les bots éliminés sont déjà désactivés).
            foreach (var c in CaddieController.All)
                if (c.simulated && (!online || c == player)) c.inputLocked = true;

            StartCoroutine(ShowResult(rank));
        }

        /// <summary>
        /// Picks local coins and XP by rank, asks PlayerProfile.RecordMatchAsync to record the
        /// match, and shows whatever reward the server returns. The screen waits at least 1.5 s and
        /// at most 10 s of unscaled time. A task that failed or is still pending after that
        /// produces a reward with only a note.
        /// </summary>
        IEnumerator ShowResult(int rank)
        {
            bool won = rank == 1;
            bigText.fontSize = 200;
            bigText.text = won ? "VICTOIRE !" : "ÉLIMINÉ !";

            // For example, rank 2 gets rewards[1] = 60 coins and 50 + 60 = 110 XP, while rank 5
            // gets the participation 20 coins and 50 XP.
            int coins = rank <= rewards.Length ? rewards[rank - 1] : participationReward;
            int xp = participationXp + (rank <= xpBonus.Length ? xpBonus[rank - 1] : 0);

            // Le serveur crédite, puis dit lui-même combien c'est (bonus double de la
            // boutique inclus). « Pas connecté » = gains locaux non comptés.
            var pending = PlayerProfile.RecordMatchAsync(rank, total, coins, xp);

            float waited = 0f;
            while (waited < 1.5f || (!pending.IsCompleted && waited < 10f))
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            // The displayed amounts come from the returned MatchReward, not from the locally
            // computed coins and xp.
            MatchReward reward = pending.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
                ? pending.Result
                : new MatchReward { note = "Le serveur n'a pas répondu : gains non confirmés." };

            bigText.text = "";
            // This hides the panel behind infoText, which BuildHud created as its parent.
            infoText.transform.parent.gameObject.SetActive(false);

            UIKit.EnsureEventSystem();
            var font = UIKit.DefaultFont;
            var rounded = UIKit.RoundedSprite;
            var parent = bigText.transform.parent;
            var anchor = new Vector2(0.5f, 0.5f);

            // Voile qui détache le résultat du décor brouillé.
            var veil = UIKit.Rect("Voile", parent);
            UIKit.Stretch(veil);
            veil.gameObject.AddComponent<Image>().color = new Color(0.02f, 0.05f, 0.2f, 0.85f);

            // Titre et classement.
            UIKit.Place(UIKit.Label("Resultat", parent, won ? "VICTOIRE !" : "ÉLIMINÉ",
                    font, 130, won ? UIKit.Yellow : UIKit.Red, 6f).rectTransform,
                anchor, new Vector2(0f, 230f), new Vector2(1700f, 170f));

            string rankText = rank == 1 ? "1er" : rank + "e";
            UIKit.Place(UIKit.Label("Classement", parent, rankText + " SUR " + total,
                    font, 60, Color.white, 3f).rectTransform,
                anchor, new Vector2(0f, 80f), new Vector2(1200f, 80f));

            // Gains.
            UIKit.Place(UIKit.Label("Pieces", parent,
                    "+" + reward.coins + " PIÈCES     +" + reward.xp + " XP",
                    font, 54, UIKit.Yellow, 3f).rectTransform,
                anchor, new Vector2(0f, -10f), new Vector2(1400f, 70f));

            if (reward.levelsGained > 0)
                UIKit.Place(UIKit.Label("Niveau", parent, "NIVEAU " + PlayerProfile.Level + " !",
                        font, 44, UIKit.Green, 3f).rectTransform,
                    anchor, new Vector2(0f, -85f), new Vector2(1200f, 60f));
            else if (!string.IsNullOrEmpty(reward.note))
                UIKit.Place(UIKit.Label("Note", parent, reward.note,
                        font, 30, new Color(1f, 1f, 1f, 0.8f), 2f).rectTransform,
                    anchor, new Vector2(0f, -85f), new Vector2(1500f, 44f));

            // Suite.
            if (online)
            {
                UIKit.MakeButton("BoutonLobby", parent, "RETOUR AU LOBBY", font, 44,
                        UIKit.Red, rounded, anchor, new Vector2(0f, -190f), new Vector2(560f, 110f))
                    .onClick.AddListener(() => { NetSession.Leave(); SceneLoader.Load(ReturnToLobby.LobbyScene); });
            }
            else
            {
                UIKit.MakeButton("BoutonRejouer", parent, "REJOUER", font, 50,
                        UIKit.Red, rounded, anchor, new Vector2(-230f, -190f), new Vector2(400f, 110f))
                    .onClick.AddListener(() => SceneLoader.Load(SceneManager.GetActiveScene().name));
                UIKit.MakeButton("BoutonLobby", parent, "LOBBY", font, 50,
                        UIKit.Navy, rounded, anchor, new Vector2(230f, -190f), new Vector2(400f, 110f))
                    .onClick.AddListener(() => SceneLoader.Load(ReturnToLobby.LobbyScene));
            }
        }

        void BuildHud()
        {
            // Creates an overlay canvas scaled from a 1920×1080 reference, weighting width and
            // height equally. The info panel sits at the top and the large announcement text sits
            // just above centre; both Text fields are assigned here and must exist before
            // Countdown, UpdateInfo or ShowResult run.
            var canvas = new GameObject("InterfaceArene", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvasComp = canvas.GetComponent<Canvas>();
            canvasComp.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            var font = UIKit.DefaultFont;

            var panel = UIKit.Panel("Infos", canvas.transform, UIKit.RoundedSprite, new Color(0, 0, 0, 0.4f));
            UIKit.Place(panel, new Vector2(0.5f, 1f), new Vector2(0, -60f), new Vector2(560f, 70f));
            infoText = UIKit.Label("Texte", panel, "", font, 36, Color.white, 2f);
            UIKit.Stretch(infoText.rectTransform);

            bigText = UIKit.Label("Annonce", canvas.transform, "", font, 200, UIKit.Yellow, 8f);
            UIKit.Place(bigText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 120f), new Vector2(1700f, 260f));
        }

        void UpdateInfo()
        {
            // The time is rounded up and never goes negative: 65.2 s shows as 1:06, and once time
            // is up it shows 0:00.
            int secondsLeft = Mathf.CeilToInt(Mathf.Max(timeLeft, 0f));
            infoText.text = $"RESTANTS : {aliveCount} / {total}     {secondsLeft / 60}:{secondsLeft % 60:00}";
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.2f, 0.2f, 0.25f);
            // Draws a 60 m square at the elimination height so the threshold can be placed in the
            // editor.
            Gizmos.DrawCube(transform.position - Vector3.up * eliminationDepth, new Vector3(60f, 0.05f, 60f));

            Gizmos.color = Color.green;
            if (spawnPoints == null) return;
            foreach (var p in spawnPoints)
                if (p != null) Gizmos.DrawWireSphere(p.position + Vector3.up * 0.5f, 0.5f);
        }
    }
}
