/*
 * Keeps the player's coins, owned cosmetics, equipped looks and match statistics in static fields,
 * read lazily from PlayerPrefs on first access and written back by Save after local changes.
 * Public accessors call Load first, so the fields are filled once per session, and ResetStatics
 * clears that flag when a play session starts. When CloudProfile.Online is true, purchases, match
 * results and test coins go through server calls, and ApplyServer overwrites the local fields with
 * the server's state. Offline, the same operations change the fields directly. Save persists
 * everything and then raises Changed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace CaddiesBattle
{
    /// <summary>
    /// Profil du joueur : pièces, cosmétiques et apparence équipée.
    /// En ligne, le serveur (Cloud Code) tient le profil et la boutique.
    /// Hors ligne, le profil reste sur l'appareil (PlayerPrefs).
    /// </summary>
    public static class PlayerProfile
    {
        private const string CoinsKey = "cb.coins";
        private const string OwnedKey = "cb.owned";
        /// <summary>
        /// Serves both as the balance when no coins key is saved and as the amount AddTestCoins
        /// credits offline.
        /// </summary>
        private const int StartingCoins = 500;

        private static bool loaded;
        private static readonly HashSet<string> owned = new HashSet<string>();
        /// <summary>
        /// After Load, this holds an entry for every CosmeticType, so the indexer in Equipped
        /// cannot miss a key.
        /// </summary>
        private static readonly Dictionary<CosmeticType, string> equipped = new Dictionary<CosmeticType, string>();
        private static int coins;

        /// <summary>Déclenché quand le profil change (menus et boutique se rafraîchissent).</summary>
        public static event System.Action Changed;

        public static int Coins { get { Load(); return coins; } }
        public static CosmeticItem EquippedSkin { get { return Equipped(CosmeticType.Skin); } }

        public static CosmeticItem Equipped(CosmeticType type)
        {
            Load();
            CosmeticItem item = Cosmetics.Find(equipped[type]);
            // Falls back to the default when the stored id is unknown, belongs to another type or
            // is no longer owned, for example after ApplyServer drops it. The stored id itself is
            // left unchanged.
            if (item == null || item.type != type || !owned.Contains(item.id))
            {
                return Cosmetics.Default(type);
            }

            return item;
        }

        public static bool IsOwned(string id) { Load(); return owned.Contains(id); }

        public static bool IsEquipped(CosmeticItem item)
        {
            // Because Equipped may substitute the default, the default item reports as equipped
            // whenever the stored choice is invalid.
            return Equipped(item.type).id == item.id;
        }

        /// <summary>Équipe un objet qu'on possède (local seulement : l'apparence est cosmétique).</summary>
        public static void Equip(CosmeticItem item)
        {
            Load();
            // Unowned items are ignored silently, with no error and no Save.
            if (!owned.Contains(item.id))
            {
                return;
            }

            equipped[item.type] = item.id;
            Save();
        }

        /// <summary>Achat. En ligne via le serveur ; hors ligne local. Retourne null si OK, sinon l'erreur.</summary>
        public static async Task<string> BuyAsync(CosmeticItem item)
        {
            Load();
            // The duplicate check runs before any server call, so an owned item never reaches the
            // server.
            if (owned.Contains(item.id))
            {
                return "Objet déjà possédé.";
            }

            if (CloudProfile.Online)
            {
                // Online, this method leaves local coins and owned untouched; only ApplyServer
                // writes the server's state into them.
                ServerReply reply = await CloudProfile.Call("acheter", ("objet", item.id));
                return reply.ok ? null : reply.erreur;
            }

            // A price equal to the balance is allowed and leaves 0 coins.
            if (coins < item.price)
            {
                return "Pas assez de pièces.";
            }

            coins -= item.price;
            owned.Add(item.id);
            Save();
            return null;
        }

        // Progression (miroir du serveur, mis à jour par chaque fin de partie)
        public static int Xp { get { Load(); return xp; } }
        public static int MatchesPlayed { get { Load(); return matches; } }
        public static int Wins { get { Load(); return wins; } }
        public static int Podiums { get { Load(); return podiums; } }
        public static int BestRank { get { Load(); return bestRank; } }
        public static int CoinsEarned { get { Load(); return coinsEarned; } }

        /// <summary>XP pour passer au niveau suivant.</summary>
        public static int XpForLevel(int level) { return 150 + 50 * level; }

        /// <summary>Niveau courant (1..) reconstitué à partir du total d'XP.</summary>
        public static int Level { get { LevelProgress(out int level, out _); return level; } }

        /// <summary>Niveau courant et XP dépensée dans ce niveau (pour la barre de progression).</summary>
        public static void LevelProgress(out int level, out int xpIntoLevel)
        {
            Load();
            level = 1;
            xpIntoLevel = xp;
            // Each level costs 150 + 50 × level. With 500 XP, level 1 takes 200 (300 left, level
            // 2) and level 2 takes 250 (50 left, level 3). Level 3 needs 300, so the result is
            // level 3 with 50 into it.
            while (xpIntoLevel >= XpForLevel(level))
            {
                xpIntoLevel -= XpForLevel(level);
                level++;
            }
        }

        private static int xp, matches, wins, podiums, bestRank, coinsEarned;

        /// <summary>
        /// Enregistre la fin de partie : en ligne c'est le serveur qui calcule
        /// pièces et XP ; hors ligne on applique le dédommagement local.
        /// </summary>
        public static async Task<MatchReward> RecordMatchAsync(int rank, int total,
            int offlineCoins, int offlineXp)
        {
            // Captured before any change so that levelsGained is a difference. Online, this method
            // does not touch xp itself.
            int levelBefore = Level;
            MatchReward reward = new MatchReward();
            if (CloudProfile.Online)
            {
                ServerReply reply = await CloudProfile.Call("finPartie",
                    ("rang", rank), ("total", total));
                // The gains are copied even when ok is false; the note then carries the error.
                reward.coins = reply.gainPieces;
                reward.xp = reply.gainXp;
                reward.note = reply.ok ? null : reply.erreur;
            }
            else
            {
                matches++;
                if (rank == 1) { wins++; }
                if (rank <= 3) { podiums++; }
                // A bestRank of 0 means no match yet. For example, ranks 4 then 2 give a bestRank
                // of 4, then 2.
                if (bestRank == 0 || rank < bestRank) { bestRank = rank; }
                coinsEarned += offlineCoins;
                coins += offlineCoins;
                xp += offlineXp;
                Save();
                reward.coins = offlineCoins;
                reward.xp = offlineXp;
                reward.note = "Hors ligne : gains non enregistrés sur le compte.";
            }
            reward.levelsGained = Level - levelBefore;
            return reward;
        }

        /// <summary>Crédite des pièces de test.</summary>
        public static async void AddTestCoins()
        {
            Load();
            if (CloudProfile.Online)
            {
                // Online, only the server is called, with no local change, no Save and no Changed
                // event here.
                await CloudProfile.Call("pieceTest");
                return;
            }
            coins += StartingCoins;
            Save();
        }

        /// <summary>Applique l'état renvoyé par le serveur (source de vérité en ligne).</summary>
        public static void ApplyServer(ServerProfile server)
        {
            Load();
            coins = server.coins;
            xp = server.xp;
            matches = server.matches;
            wins = server.wins;
            podiums = server.podiums;
            bestRank = server.bestRank;
            coinsEarned = server.coinsEarned;
            owned.Clear();
            // A null owned list from the server counts as empty.
            owned.UnionWith(server.owned ?? new string[0]);
            foreach (CosmeticType type in System.Enum.GetValues(typeof(CosmeticType)))
            {
                // The defaults are re-added after Clear, so the fallbacks in Equipped always stay
                // owned.
                owned.Add(Cosmetics.Default(type).id); // rangées de base toujours possédées
            }

            // The equipped choices are not touched by server data; Save stores the mirrored state
            // and notifies listeners.
            Save();
        }

        private static string EquipKey(CosmeticType type)
        {
            // Skin keeps its own key, while the other types use the enum name, for example
            // "cb.equip.CartPaint".
            return type == CosmeticType.Skin ? "cb.skin" : "cb.equip." + type;
        }

        private static void Load()
        {
            if (loaded)
            {
                return;
            }

            loaded = true;
            // With no saved coins, the player starts with StartingCoins (500).
            coins = PlayerPrefs.GetInt(CoinsKey, StartingCoins);
            xp = PlayerPrefs.GetInt("cb.xp", 0);
            matches = PlayerPrefs.GetInt("cb.matches", 0);
            wins = PlayerPrefs.GetInt("cb.wins", 0);
            podiums = PlayerPrefs.GetInt("cb.podiums", 0);
            bestRank = PlayerPrefs.GetInt("cb.bestRank", 0);
            coinsEarned = PlayerPrefs.GetInt("cb.coinsEarned", 0);
            owned.Clear();
            // Owned ids are stored comma-joined; RemoveEmptyEntries makes an empty or missing
            // string yield an empty set.
            owned.UnionWith(PlayerPrefs.GetString(OwnedKey, "").Split(',', System.StringSplitOptions.RemoveEmptyEntries));
            foreach (CosmeticType type in System.Enum.GetValues(typeof(CosmeticType)))
            {
                string defaultId = Cosmetics.Default(type).id;
                owned.Add(defaultId); // la rangée de base est toujours possédée
                // A missing equip key selects the type's default id.
                equipped[type] = PlayerPrefs.GetString(EquipKey(type), defaultId);
            }
        }

        private static void Save()
        {
            PlayerPrefs.SetInt(CoinsKey, coins);
            PlayerPrefs.SetInt("cb.xp", xp);
            PlayerPrefs.SetInt("cb.matches", matches);
            PlayerPrefs.SetInt("cb.wins", wins);
            PlayerPrefs.SetInt("cb.podiums", podiums);
            PlayerPrefs.SetInt("cb.bestRank", bestRank);
            PlayerPrefs.SetInt("cb.coinsEarned", coinsEarned);
            // This mirrors the comma-split parsing in Load.
            PlayerPrefs.SetString(OwnedKey, string.Join(",", owned));
            foreach (KeyValuePair<CosmeticType, string> pair in equipped)
            {
                PlayerPrefs.SetString(EquipKey(pair.Key), pair.Value);
            }

            // The event fires only after the data is flushed, so listeners read persisted values.
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Runs at the start of each play session before scenes load. It forces a fresh Load and
        /// drops subscribers left over from an earlier session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            loaded = false;
            Changed = null;
        }
    }
}
