using System;
using System.Collections.Generic;
using System.Linq;

namespace CaddiesBattle
{
    /// <summary>
    /// Boutique du jour, tirée au sort : 4 créations, les mêmes pour tout
    /// le monde chaque jour — pas de roulette infinie.
    ///
    /// En ligne c'est le SERVEUR qui tire l'offre du jour et la renvoie avec
    /// son 'jour'. Hors ligne, le calcul local reste disponible.
    /// </summary>
    public static class DailyShop
    {
        public const int Size = 4;
        static int serverDay = -1;
        static string[] serverItems;

        /// <summary>Jour courant, compté depuis le 1er janvier 2026.</summary>
        public static int Day
        {
            get { return (int)(FrenchNow.Date - new DateTime(2026, 1, 1)).TotalDays; }
        }

        /// <summary>Temps restant avant le prochain renouvellement, pour l'affichage.</summary>
        public static TimeSpan TimeUntilRefresh
        {
            get
            {
                DateTime now = FrenchNow;
                return now.Date.AddDays(1) - now;
            }
        }

        /// <summary>
        /// Heure de Paris (CET/CEST) — la boutique se rafraîchit à minuit,
        /// heure de Paris, chez tout le monde, quel que soit le réglage
        /// horaire du PC. CET/CEST est calculé à la main, sans dépendre des
        /// fuseaux horaires installés.
        /// </summary>
        public static DateTime FrenchNow
        {
            get
            {
                DateTime utc = DateTime.UtcNow;
                // Summer time runs from the last Sunday of March to the last Sunday of October,
                // both at 01:00 UTC.
                DateTime springForward = LastSunday(utc.Year, 3).AddHours(1); // 01h00 UTC, un dimanche de mars
                DateTime fallBack = LastSunday(utc.Year, 10).AddHours(1);
                bool summer = utc >= springForward && utc < fallBack;
                return utc.AddHours(summer ? 2 : 1);
            }
        }

        static DateTime LastSunday(int year, int month)
        {
            DateTime lastDay = new DateTime(year, month, DateTime.DaysInMonth(year, month));
            // DayOfWeek is 0 for Sunday, so this steps back to the last Sunday of the month.
            return lastDay.AddDays(-(int)lastDay.DayOfWeek);
        }

        /// <summary>Offre du jour fournie par le serveur (en ligne uniquement).</summary>
        public static void SetServerShop(int day, string[] itemIds)
        {
            serverDay = day;
            serverItems = itemIds;
        }

        /// <summary>Peintures et nuages : la première entrée (l'original) ne passe jamais en boutique.</summary>
        public static CosmeticItem[] Today()
        {
            // The server offer is used only for the day it was issued; after local midnight the
            // local draw takes over until the server sends a new one.
            if (serverItems != null && serverDay == Day)
            {
                // Ids unknown to this catalogue are dropped, so the offer may hold fewer than Size
                // items.
                return serverItems.Select(Cosmetics.Find).Where(item => item != null).ToArray();
            }
            List<CosmeticItem> pool = Cosmetics.CartPaints.Skip(1)
                .Concat(Cosmetics.Clouds.Skip(1)).ToList();

            // Graine dépendante du jour, même résultat partout.
            uint seed = (uint)(Day * 7919 + 13);
            // Xorshift stays at zero forever from a zero seed, hence the guard.
            if (seed == 0)
            {
                seed = 1;
            }
            CosmeticItem[] result = new CosmeticItem[Math.Min(Size, pool.Count)];
            for (int i = 0; i < result.Length; i++)
            {
                seed ^= seed << 13;
                seed ^= seed >> 17;
                seed ^= seed << 5;
                int index = (int)(seed % (uint)pool.Count);
                result[i] = pool[index];
                // Removing the drawn item stops the same cosmetic being offered twice in a day.
                pool.RemoveAt(index);
            }
            return result;
        }

    }
}
