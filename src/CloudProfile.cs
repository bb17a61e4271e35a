using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.CloudCode;
using Unity.Services.Core;
using UnityEngine;

namespace CaddiesBattle
{
    /// <summary>
    /// Profil du joueur tel que renvoyé par le script serveur.
    /// </summary>
    public class ServerProfile
    {
        public int coins;
        public int xp;
        public int matches;
        public int wins;
        public int podiums;
        public int bestRank;
        public int coinsEarned;
        public string[] owned;
    }

    public class ServerReply
    {
        public bool ok;
        public string erreur;

        public int gainPieces;
        public int gainXp;

        public int jour;
        public string[] boutique; // l'offre du jour, tirée par le serveur.
        public ServerProfile profil;
    }

    /// <summary>
    /// Compte en ligne : pièces, expérience et achats vivent sur le serveur,
    /// plus dans un fichier que n'importe qui peut modifier.
    ///
    /// Mode dégradé : sans connexion (ou si le script n'est pas déployé),
    /// Online reste faux et le jeu fonctionne avec le profil local —
    /// personne n'est jamais bloqué.
    /// </summary>
    public class CloudProfile : MonoBehaviour
    {
        const string Script = "profil";

        public static bool Online { get; private set; }
        public static bool SignedIn { get; private set; }
        public static string PlayerId { get; private set; }

        public static event Action StatusChanged;

        /// <summary>Pseudo affiché : « JOUEUR » hors ligne, suivi de la fin de l'identifiant en ligne.</summary>
        public static string DisplayName
        {
            get
            {
                if (!Online)
                {
                    return "JOUEUR";
                }
                // Shows the last four characters of the id, or the whole id if shorter.
                return "JOUEUR #" + PlayerId.Substring(Math.Max(0, PlayerId.Length - 4)).ToUpperInvariant();
            }
        }

        public static string StatusText
        {
            get
            {
                return Online ? "Compte en ligne connecté — identifiant " + PlayerId : "Hors ligne : progression enregistrée sur cet ordinateur";
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Online = false;
            SignedIn = false;
            PlayerId = null;
            StatusChanged = null;
        }

        /// <summary>
        /// Runs automatically after the first scene loads, so the profile object exists without
        /// being placed in any scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            GameObject holder = new GameObject("CloudProfile");
            DontDestroyOnLoad(holder);
            holder.AddComponent<CloudProfile>();
        }

        async void Start()
        {
            try
            {
                // Any failure here leaves Online and SignedIn false, and the game stays on the
                // local profile.
                await UnityServices.InitializeAsync(InitializationSettings());
                if (!AuthenticationService.Instance.IsSignedIn)
                {
                    await AuthenticationService.Instance.SignInAnonymouslyAsync();
                }
                PlayerId = AuthenticationService.Instance.PlayerId;
                SignedIn = true;
            }
            catch (Exception error)
            {
                Debug.LogWarning("[Caddies Battle] Connexion au compte en ligne impossible, le jeu continue hors ligne. " + error.Message);
                return;
            }

            ServerReply reply = await Send("lire");
            // A destroyed Unity object compares equal to null, so this detects destruction during
            // the await.
            if (this == null)
            {
                return; // l'objet a été détruit pendant l'attente.
            }
            // Signed in but Online stays false: sessions can still be created while progress stays
            // local.
            if (!reply.ok)
            {
                Debug.LogWarning("[Caddies Battle] Connecté, mais le script serveur ne répond pas : le jeu continue hors ligne. Est-il déployé (Services > Deployment) ? Détail : " + reply.erreur);
                return;
            }
            Online = true;
            Apply(reply);
            StatusChanged?.Invoke();
            Debug.Log("[Caddies Battle] Compte en ligne connecté : " + PlayerId);
        }

        /// <summary>
        /// Hors de l'éditeur principal (builds, ou joueurs virtuels placés
        /// sous /Library/VP/), un profil d'authentification propre au dossier
        /// du jeu : plusieurs copies lancées sur une même machine ont chacune
        /// leur compte anonyme.
        /// </summary>
        static InitializationOptions InitializationSettings()
        {
            InitializationOptions options = new InitializationOptions();
            if (!Application.isEditor || Application.dataPath.Contains("/Library/VP/"))
            {
                // The hash of the data folder path gives each install its own auth profile; it is
                // cast to uint to avoid a minus sign in the name.
                options.SetProfile("p" + ((uint)Application.dataPath.GetHashCode()).ToString("x"));
            }
            return options;
        }

        // ---- Appels serveur ----

        public static async Task<ServerReply> Call(string action, params (string name, object value)[] arguments)
        {
            // Offline calls never reach the server and return ok false with a message.
            if (!Online)
            {
                return new ServerReply { erreur = "Hors ligne." };
            }
            ServerReply reply = await Send(action, arguments);
            // Shop and profile in the reply are applied before the caller sees it, even when ok is
            // false.
            Apply(reply);
            return reply;
        }

        static void Apply(ServerReply reply)
        {
            if (reply.boutique != null)
            {
                DailyShop.SetServerShop(reply.jour, reply.boutique);
            }
            if (reply.profil != null)
            {
                PlayerProfile.ApplyServer(reply.profil);
            }
        }

        static async Task<ServerReply> Send(string action, params (string name, object value)[] arguments)
        {
            var parameters = new Dictionary<string, object> { { "action", action } };
            foreach (var argument in arguments)
            {
                // A later argument with the same name overwrites an earlier one, including
                // "action".
                parameters[argument.name] = argument.value;
            }
            try
            {
                ServerReply reply = await CloudCodeService.Instance.CallEndpointAsync<ServerReply>(Script, parameters);
                // A null reply is turned into a failed reply, so callers never have to check for
                // null.
                return reply ?? new ServerReply { erreur = "Réponse vide du serveur." };
            }
            catch (Exception error)
            {
                // Le message brut du SDK est en anglais et technique.
                Debug.LogWarning("[Caddies Battle] Appel serveur « " + action + " » échoué : " + error.Message);
                return new ServerReply { erreur = "Serveur injoignable. Réessaie dans un instant." };
            }
        }
    }
}
