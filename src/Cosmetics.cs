/*
 * Holds a fixed catalogue of cosmetic items in three categories: character skin, cart paint and
 * impact cloud. Each item pairs an id and a display name with a tint color and a coin price.
 * Lookups go by category through OfType and Default, or by id through Find over the combined All
 * array. The Apply methods put colors on a player's hierarchy by setting _BaseColor in a
 * per-renderer MaterialPropertyBlock. ApplyEquipped reads the current choices from PlayerProfile,
 * so one call re-dresses a whole player.
 */
using System.Linq;
using UnityEngine;

namespace CaddiesBattle
{
    /// <summary>
    /// Immutable description of one purchasable cosmetic: every field is readonly and only the
    /// constructor sets it.
    /// </summary>
    public class CosmeticItem
    {
        public readonly CosmeticType type;
        public readonly string id;
        public readonly string displayName;
        public readonly Color color;
        public readonly int price;

        public CosmeticItem(CosmeticType type, string id, string displayName, Color color, int price)
        {
            this.type = type;
            this.id = id;
            this.displayName = displayName;
            this.color = color;
            this.price = price;
        }
    }

    /// <summary>
    /// Catalogue des cosmétiques. La première entrée de chaque catégorie
    /// est toujours l'original, gratuit — impossible de se retrouver sans
    /// rien porter.
    /// </summary>
    public static class Cosmetics
    {
        static CosmeticItem Skin(string id, string name, Color color, int price)
        {
            return new CosmeticItem(CosmeticType.Skin, id, name, color, price);
        }

        static CosmeticItem Paint(string id, string name, Color color, int price)
        {
            return new CosmeticItem(CosmeticType.CartPaint, id, name, color, price);
        }

        static CosmeticItem Cloud(string id, string name, Color color, int price)
        {
            return new CosmeticItem(CosmeticType.Cloud, id, name, color, price);
        }

        /// <summary>
        /// Index 0 of each array is priced 0 and is what Default returns, so keep a free item first
        /// when reordering; DailyShop.Today also skips index 0 of paints and clouds when drawing
        /// its local offer.
        /// </summary>
        public static readonly CosmeticItem[] Skins = new[]
        {
            Skin("naturel", "Naturel", Color.white, 0),
            Skin("piment", "Piment", new Color(1f, 0.35f, 0.30f), 100),
            Skin("glacon", "Glaçon", new Color(0.45f, 0.75f, 1f), 100),
            Skin("cornichon", "Cornichon", new Color(0.50f, 0.90f, 0.40f), 150),
            Skin("bonbon", "Bonbon", new Color(1f, 0.55f, 0.85f), 150),
            Skin("raisin", "Raisin", new Color(0.70f, 0.50f, 1f), 200),
            Skin("mandarine", "Mandarine", new Color(1f, 0.65f, 0.20f), 200),
            Skin("fume", "Fumé", new Color(0.35f, 0.33f, 0.38f), 300),
            Skin("dore", "Doré", new Color(1f, 0.85f, 0.25f), 500)
        };

        public static readonly CosmeticItem[] CartPaints = new[]
        {
            Paint("peinture-chrome", "Chrome", Color.white, 0),
            Paint("peinture-cerise", "Cerise", new Color(1f, 0.30f, 0.35f), 200),
            Paint("peinture-ocean", "Océan", new Color(0.35f, 0.60f, 1f), 200),
            Paint("peinture-menthe", "Menthe", new Color(0.45f, 1f, 0.70f), 200),
            Paint("peinture-barbe-a-papa", "Barbe à papa", new Color(1f, 0.60f, 0.90f), 250),
            Paint("peinture-citron", "Citron", new Color(1f, 0.95f, 0.35f), 250),
            Paint("peinture-prune", "Prune", new Color(0.65f, 0.40f, 0.95f), 300),
            Paint("peinture-charbon", "Charbon", new Color(0.30f, 0.30f, 0.33f), 350),
            Paint("peinture-lingot", "Lingot", new Color(1f, 0.80f, 0.20f), 600)
        };

        public static readonly CosmeticItem[] Clouds = new[]
        {
            Cloud("nuage-blanc", "Blanc", Color.white, 0),
            Cloud("nuage-fraise", "Fraise", new Color(1f, 0.55f, 0.65f), 120),
            Cloud("nuage-ciel", "Ciel", new Color(0.55f, 0.80f, 1f), 120),
            Cloud("nuage-pistache", "Pistache", new Color(0.65f, 0.95f, 0.55f), 150),
            Cloud("nuage-soleil", "Soleil", new Color(1f, 0.90f, 0.40f), 150),
            Cloud("nuage-lavande", "Lavande", new Color(0.80f, 0.65f, 1f), 200),
            Cloud("nuage-suie", "Suie", new Color(0.25f, 0.25f, 0.28f), 250)
        };

        /// <summary>
        /// Static initializers run in source order, so this must stay below Skins, CartPaints and
        /// Clouds; placed above them, Concat would receive null arrays. The result lists skins,
        /// then paints, then clouds, which is the order Find scans.
        /// </summary>
        public static readonly CosmeticItem[] All = Skins.Concat(CartPaints).Concat(Clouds).ToArray();

        /// <summary>
        /// Any type other than CartPaint or Cloud, Skin included, falls through to Skins.
        /// </summary>
        public static CosmeticItem[] OfType(CosmeticType type)
        {
            switch (type)
            {
                case CosmeticType.CartPaint:
                    return CartPaints;
                case CosmeticType.Cloud:
                    return Clouds;
                default:
                    return Skins;
            }
        }

        /// <summary>
        /// Returns the first entry of the category, e.g. Default(CosmeticType.Cloud) gives the
        /// white cloud priced 0.
        /// </summary>
        public static CosmeticItem Default(CosmeticType type)
        {
            return OfType(type)[0];
        }

        /// <summary>
        /// Linear, case-sensitive scan of All that returns the first item whose id matches exactly;
        /// an unknown id or null gives null, which DailyShop.Today filters out.
        /// </summary>
        public static CosmeticItem Find(string id)
        {
            foreach (CosmeticItem item in All)
            {
                if (item.id == id)
                {
                    return item;
                }
            }
            return null;
        }

        public static string TypeLabel(CosmeticType type)
        {
            switch (type)
            {
                case CosmeticType.CartPaint: return "PEINTURE DE CADDIE";
                case CosmeticType.Cloud: return "NUAGE DE CHOC";
                default: return "COULEUR DU PERSO";
            }
        }

        /// <summary>
        /// Resolved once to an integer id so Tint doesn't look the property name up on every call.
        /// </summary>
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>Applique la couleur du skin à toutes les parties colorées du perso.</summary>
        public static void ApplySkin(Transform root, Color color)
        {
            if (root == null)
            {
                return;
            }
            // Only SkinnedMeshRenderers are tinted, so static meshes under the character keep
            // their look; renderers on inactive objects are not returned by this overload and stay
            // untinted.
            foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                Tint(renderer, color);
            }
        }

        /// <summary>
        /// Applique la couleur de peinture à la structure du caddie seulement :
        /// la banderole de départ et le drapeau gardent leurs couleurs propres.
        /// </summary>
        public static void ApplyCartPaint(Transform root, Color color)
        {
            if (root == null)
            {
                return;
            }
            // Tries a direct child named Visuel, then one named Caddie, and tints everything under
            // the root only if neither exists; with a Visuel child, meshes outside it keep their
            // own colors.
            Transform visual = root.Find("Visuel") ?? root.Find("Caddie") ?? root;
            foreach (MeshRenderer renderer in visual.GetComponentsInChildren<MeshRenderer>())
            {
                Tint(renderer, color);
            }
        }

        /// <summary>Remet toute la tenue équipée sur un joueur donné.</summary>
        public static void ApplyEquipped(Transform root)
        {
            if (root == null)
            {
                return;
            }
            ApplySkin(root, PlayerProfile.Equipped(CosmeticType.Skin).color);
            ApplyCartPaint(root, PlayerProfile.Equipped(CosmeticType.CartPaint).color);
            // The impact effect is looked up on the root object itself, not on its children;
            // without one, the cloud color is simply not applied.
            if (root.TryGetComponent(out CaddieImpactEffect effect))
            {
                effect.SetColor(PlayerProfile.Equipped(CosmeticType.Cloud).color);
            }
        }

        /// <summary>
        /// A fresh block replaces any block already on the renderer, so other per-renderer
        /// overrides set earlier are dropped. The shared material asset stays unchanged, which lets
        /// many players use one material with different colors.
        /// </summary>
        static void Tint(Renderer renderer, Color color)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetColor(BaseColor, color);
            renderer.SetPropertyBlock(block);
        }
    }
}
