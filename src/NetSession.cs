/*
 * Wraps a relay-backed multiplayer session and a Netcode NetworkManager built at runtime, so one
 * player hosts and the others join with a code. CreatePrivate and Join first run Prepare, which
 * checks sign-in and current state and creates the manager; they then store the ISession, and
 * Leave tears both down. Game traffic uses one named custom message carrying an operation, an id,
 * two ints and a text. Broadcast and SendToHost serialize it through Send, Receive decodes it in
 * the same field order, and Dispatch raises Message. Leave and the disconnect handler share the
 * static session and leaving fields to avoid a second teardown.
 */
using System;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CaddiesBattle
{
    /// <summary>
    /// Session en ligne légère, sans serveur dédié : UN joueur crée la partie
    /// et sert d'hôte, le code donné aux autres sert à rejoindre.
    /// </summary>
    public static class NetSession
    {
        public const int MaxPlayers = 8;
        public const string CartResource = "CaddieReseau";
        const string MessageName = "caddies";

        /// <summary>
        /// Set by a successful create or join and kept until Leave clears it; InSession, Code and
        /// PlayerCount read it.
        /// </summary>
        static ISession session;
        /// <summary>
        /// True while Leave runs, so OnStopped and nested Leave calls return early.
        /// </summary>
        static bool leaving;

        /// <summary>
        /// Arguments are the sender client id, the operation, id, a, b and text, in that order.
        /// </summary>
        public static event Action<ulong, NetOp, ulong, int, int, string> Message;
        public static event Action<ulong> ClientLeft;

        public static bool Active
        {
            get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening; }
        }

        public static bool IsHost
        {
            get { return Active && NetworkManager.Singleton.IsHost; }
        }

        public static bool InSession
        {
            get { return session != null; }
        }

        public static string Code
        {
            get { return session == null ? "" : session.Code; }
        }

        public static int PlayerCount
        {
            get { return session == null ? 0 : session.Players.Count; }
        }

        /// <summary>Crée une partie privée (code). Renvoie un message d'erreur ou null si ça marche.</summary>
        public static async Task<string> CreatePrivate()
        {
            string error = Prepare();
            if (error != null)
            {
                return error;
            }
            try
            {
                // A private session can only be reached by its code; WithRelayNetwork routes
                // traffic through the relay service instead of direct addresses.
                SessionOptions options = new SessionOptions
                {
                    MaxPlayers = MaxPlayers,
                    IsPrivate = true
                }.WithRelayNetwork();
                // session is assigned only on success, so after a failure nothing is left set
                // except the manager that Prepare created.
                session = await MultiplayerService.Instance.CreateSessionAsync(options);
                return null;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Caddies Battle] Création de partie échouée : " + exception);
                return "Impossible de créer la partie. " + exception.Message;
            }
        }

        /// <summary>Rejoint la partie d'un ami avec son code. Renvoie un message d'erreur ou null.</summary>
        public static async Task<string> Join(string code)
        {
            string error = Prepare();
            if (error != null)
            {
                return error;
            }
            try
            {
                // Codes are normalized before lookup, e.g. " ab12cd " becomes "AB12CD".
                session = await MultiplayerService.Instance.JoinSessionByCodeAsync(code.Trim().ToUpperInvariant());
                return null;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[Caddies Battle] Arrivée dans la partie échouée : " + exception);
                return "Impossible de rejoindre. Vérifie le code. " + exception.Message;
            }
        }

        public static async Task Leave()
        {
            if (leaving)
            {
                return;
            }
            leaving = true;
            // The session is detached before the await, so InSession turns false at once and a new
            // Prepare won't report an existing session.
            ISession current = session;
            session = null;
            try
            {
                if (current != null)
                {
                    await current.LeaveAsync();
                }
            }
            catch (Exception error)
            {
                Debug.LogWarning("[Caddies Battle] Sortie de partie : " + error.Message);
            }
            // Runs even when LeaveAsync failed, so the transport is stopped after every leave. If
            // shutting down triggers OnStopped, it returns early because leaving is still true.
            if (Active)
            {
                NetworkManager.Singleton.Shutdown();
            }
            leaving = false;
        }

        /// <summary>L'hôte lance le jeu : tout le monde est envoyé sur la même scène.</summary>
        public static void StartMatch(string scene)
        {
            if (!IsHost)
            {
                return;
            }
            // Broadcast also dispatches the Load to the host itself, but Dispatch only loads
            // scenes on clients, so the host loads exactly once, here.
            Broadcast(NetOp.Load, 0, 0, 0, scene);
            SceneLoader.Load(scene);
        }

        /// <summary>
        /// Vérifications avant de créer ou de rejoindre une partie, puis mise
        /// en place du transport.
        /// </summary>
        static string Prepare()
        {
            // Checks run in this order and stop at the first problem; the manager is created only
            // when both pass.
            if (!CloudProfile.SignedIn)
            {
                return "Compte en ligne non connecté. Vérifie ta connexion internet.";
            }
            if (Active || session != null)
            {
                return "Tu es déjà dans une partie.";
            }
            EnsureManager();
            return null;
        }

        /// <summary>
        /// Met en place le transport, y compris l'enregistrement du caddie
        /// réseau (celui avec banderole et drapeau) pour qu'il apparaisse
        /// chez les autres joueurs.
        /// </summary>
        static void EnsureManager()
        {
            if (NetworkManager.Singleton != null)
            {
                return;
            }
            GameObject manager = new GameObject("NetworkManager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Built inactive so the transport and the config are in place before the
            // NetworkManager component is enabled.
            manager.SetActive(false);

            NetworkManager network = manager.AddComponent<NetworkManager>();
            if (network.NetworkConfig == null)
            {
                network.NetworkConfig = new NetworkConfig();
            }
            network.NetworkConfig.NetworkTransport = manager.AddComponent<UnityTransport>();
            // Scene changes are driven by Load messages and SceneLoader instead of Netcode's scene
            // management.
            network.NetworkConfig.EnableSceneManagement = false;

            // The cart prefab is registered with the manager here so carts appear on every peer;
            // if it is missing, a warning is logged and setup continues without it.
            GameObject cartPrefab = Resources.Load<GameObject>(CartResource);
            if (cartPrefab != null)
            {
                network.AddNetworkPrefab(cartPrefab);
            }
            else
            {
                Debug.LogWarning("[Caddies Battle] Caddie réseau introuvable : lancez le menu « Caddies Battle > Mettre à jour le caddie réseau ».");
            }
            // The message handler is registered whenever the server or the client starts, so both
            // hosts and clients receive it.
            network.OnServerStarted += RegisterMessages;
            network.OnClientStarted += RegisterMessages;
            network.OnClientStopped += OnStopped;
            network.OnClientDisconnectCallback += delegate(ulong clientId)
            {
                ClientLeft?.Invoke(clientId);
            };
            manager.SetActive(true);
        }

        static void OnStopped(bool wasHost)
        {
            // Connexion coupée sans passer par Leave : on quitte la session
            // et on revient au salon.
            if (leaving || session == null)
            {
                return;
            }
            // Not awaited: Leave sets leaving and clears session before its first await, so the
            // lobby load below runs at once and a second stop notification is ignored.
            Leave();
            string scene = SceneManager.GetActiveScene().name;
            // Players already in the lobby or title scene stay where they are.
            if (scene != ReturnToLobby.LobbyScene && scene != ReturnToLobby.TitleScene)
            {
                SceneLoader.Load(ReturnToLobby.LobbyScene);
            }
        }

        // ---- messages ----------------------------------------------------

        public static void Broadcast(NetOp op, ulong id = 0, int a = 0, int b = 0, string text = "")
        {
            if (!IsHost)
            {
                return;
            }
            ulong self = NetworkManager.Singleton.LocalClientId;
            // Each connected client except the host gets its own copy; the host handles the
            // message locally below, with itself as sender.
            foreach (ulong target in NetworkManager.Singleton.ConnectedClientsIds)
            {
                if (target != self)
                {
                    Send(target, op, id, a, b, text);
                }
            }
            Dispatch(self, op, id, a, b, text);
        }

        public static void SendToHost(NetOp op, ulong id = 0, int a = 0, int b = 0, string text = "")
        {
            if (!Active)
            {
                return;
            }
            if (IsHost)
            {
                // A host is also the server, so its messages are dispatched locally instead of
                // being sent over the network.
                Dispatch(NetworkManager.Singleton.LocalClientId, op, id, a, b, text);
            }
            else
            {
                Send(NetworkManager.ServerClientId, op, id, a, b, text);
            }
        }

        static void RegisterMessages()
        {
            NetworkManager.Singleton.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, Receive);
        }

        static void Send(ulong target, NetOp op, ulong id, int a, int b, string text)
        {
            using (FastBufferWriter writer = new FastBufferWriter(512, Allocator.Temp))
            {
                // The field order here (opCode, id, a, b, text) must match the reads in Receive
                // exactly; a null text is written as empty.
                int opCode = (int)op;
                writer.WriteValueSafe(opCode);
                writer.WriteValueSafe(id);
                writer.WriteValueSafe(a);
                writer.WriteValueSafe(b);
                writer.WriteValueSafe(text ?? "");
                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(MessageName, target, writer);
            }
        }

        static void Receive(ulong sender, FastBufferReader reader)
        {
            // Reads the fields in the same order Send wrote them.
            reader.ReadValueSafe(out int opCode);
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out int a);
            reader.ReadValueSafe(out int b);
            reader.ReadValueSafe(out string text);
            Dispatch(sender, (NetOp)opCode, id, a, b, text);
        }

        static void Dispatch(ulong sender, NetOp op, ulong id, int a, int b, string text)
        {
            // Only a Load coming from the server moves a client; the host already loaded in
            // StartMatch.
            if (op == NetOp.Load && !IsHost && sender == NetworkManager.ServerClientId)
            {
                SceneLoader.Load(text);
            }
            // Every message, Load included, is then raised to subscribers.
            Message?.Invoke(sender, op, id, a, b, text);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Clears the session state and all subscribers so nothing carries over from a previous
            // play session when statics survive between runs.
            session = null;
            leaving = false;
            Message = null;
            ClientLeft = null;
        }
    }
}
