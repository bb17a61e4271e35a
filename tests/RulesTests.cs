/*
 * Tests that call the static PlayerProfile, DailyShop and GameSettings directly, without playing a
 * match, and check their rules through return values, PlayerPrefs and AudioListener. Buying and
 * equipping depend on which items the profile owns. The equipped lookup falls back to each type's
 * default. Recorded matches feed the stats, coins and level. The daily offer prefers a server list
 * only for the matching day, so the test that sets one clears it afterwards.
 */
using System.Linq;
using System.Threading.Tasks;
using CaddiesBattle;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The rules the lobby rests on: the offline profile, the daily offer and the settings.
    public class RulesTests : GameTest
    {
        /// <summary>
        /// Looks the item up by id through Cosmetics.Find, so every id used here must exist in the
        /// catalogue.
        /// </summary>
        static CosmeticItem Item(string id) => Cosmetics.Find(id);

        [Fact]
        public async Task OfflineBuySpendsDownToZeroButNotBelowAndNeverTwice()
        {
            var piment = Item("piment");
            // 99 coins is one short: the later purchase with 100 leaves exactly 0, so piment costs
            // 100.
            PlayerProfile.ApplyServer(new ServerProfile { coins = 99 });
            Assert.Equal("Pas assez de pièces.", await PlayerProfile.BuyAsync(piment));
            Assert.False(PlayerProfile.IsOwned("piment"));

            PlayerProfile.ApplyServer(new ServerProfile { coins = 100 });
            Assert.Null(await PlayerProfile.BuyAsync(piment));
            Assert.Equal(0, PlayerProfile.Coins);
            Assert.True(PlayerProfile.IsOwned("piment"));
            // The balance is now 0, yet the message is about ownership, so ownership is checked
            // before the price.
            Assert.Equal("Objet déjà possédé.", await PlayerProfile.BuyAsync(piment));
        }

        [Fact]
        public void EquipIgnoresAnItemNotOwned()
        {
            int changes = 0;
            // Counts Changed events, so a refused Equip must not raise the event.
            PlayerProfile.Changed += () => changes++;
            PlayerProfile.Equip(Item("glacon"));
            Assert.Equal("naturel", PlayerProfile.EquippedSkin.id);
            Assert.Equal(0, changes);
        }

        [Fact]
        public void EquippedFallsBackToTheDefaultForUnknownForeignOrUnownedIds()
        {
            // Seeds a broken save: only piment is owned, the skin id is unknown, a skin id sits in
            // the CartPaint slot, and the cloud slot holds an unowned cloud.
            PlayerPrefs.SetString("cb.owned", "piment");
            PlayerPrefs.SetString("cb.skin", "inconnu");
            PlayerPrefs.SetString("cb.equip.CartPaint", "piment");
            PlayerPrefs.SetString("cb.equip.Cloud", "nuage-fraise");
            PlayerPrefs.Save();
            // Starting the scene makes the profile read these prefs again, and each slot must then
            // fall back to its type's default.
            Start("MainMenu");
            Assert.Equal("naturel", PlayerProfile.Equipped(CosmeticType.Skin).id);
            Assert.Equal("peinture-chrome", PlayerProfile.Equipped(CosmeticType.CartPaint).id);
            Assert.Equal("nuage-blanc", PlayerProfile.Equipped(CosmeticType.Cloud).id);
        }

        [Fact]
        public async Task OfflineMatchesCountTowardsStatsCoinsAndLevels()
        {
            // Rank 4 of 8 earns no win or podium, and rank 1 counts as both. Coins go 20 + 100 =
            // 120 earned, and the balance reaches 620, so it started at 500. XP goes 80 + 400 =
            // 480, which gives level 3 with 30 progress.
            var first = await PlayerProfile.RecordMatchAsync(4, 8, 20, 80);
            var second = await PlayerProfile.RecordMatchAsync(1, 8, 100, 400);
            Assert.Equal((0, 2), (first.levelsGained, second.levelsGained));
            // The saved owned list is comma-joined and must not gain an empty entry when it is
            // written.
            Assert.DoesNotContain("", PlayerPrefs.GetString("cb.owned").Split(','));
            Assert.Equal(new[] { 2, 1, 1, 1, 120, 620, 480 }, new[] { PlayerProfile.MatchesPlayed, PlayerProfile.Wins,
                PlayerProfile.Podiums, PlayerProfile.BestRank, PlayerProfile.CoinsEarned, PlayerProfile.Coins, PlayerProfile.Xp });
            PlayerProfile.LevelProgress(out int level, out int progress);
            Assert.Equal((3, 30), (level, progress));
        }

        [Fact]
        public void DailyOfferIsFourDifferentPaidItemsTheSameAllDay()
        {
            var today = DailyShop.Today();
            Assert.Equal(4, today.Select(item => item.id).Distinct().Count());
            // Default items are free, so none of them may appear in the offer, and no skins may
            // appear either.
            Assert.All(today, item => Assert.NotEqual(Cosmetics.Default(item.type), item));
            Assert.All(today, item => Assert.NotEqual(CosmeticType.Skin, item.type));
            // A second call on the same day must return the same items in the same order.
            Assert.Equal(today, DailyShop.Today());
        }

        [Fact]
        public void ServerOfferIsUsedOnlyForItsDayWithoutUnknownIds()
        {
            var local = DailyShop.Today();
            try
            {
                // A server list for today replaces the local offer; the unknown id is dropped and
                // order kept, so the offer can be shorter than four.
                DailyShop.SetServerShop(DailyShop.Day, new[] { "peinture-cerise", "inconnu", "nuage-ciel" });
                Assert.Equal(new[] { "peinture-cerise", "nuage-ciel" }, DailyShop.Today().Select(item => item.id));
                // A list stamped for yesterday is ignored and the local pick returns.
                DailyShop.SetServerShop(DailyShop.Day - 1, new[] { "peinture-cerise" });
                Assert.Equal(local, DailyShop.Today());
            }
            finally
            {
                DailyShop.SetServerShop(-1, null);   // the game keeps the offer in statics
            }
        }

        [Fact]
        public void VolumesAreClampedToZeroToOne()
        {
            // Out-of-range values are clamped on set, and MasterVolume is also pushed to
            // AudioListener.volume.
            GameSettings.MusicVolume = 1.5f;
            GameSettings.MasterVolume = -0.5f;
            Assert.Equal((1f, 0f, 0f), (GameSettings.MusicVolume, GameSettings.MasterVolume, AudioListener.volume));
            GameSettings.MusicVolume = -1f;
            GameSettings.MasterVolume = 2f;
            Assert.Equal((0f, 1f, 1f), (GameSettings.MusicVolume, GameSettings.MasterVolume, AudioListener.volume));
        }
    }
}
