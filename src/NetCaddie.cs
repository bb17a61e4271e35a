using Unity.Netcode;
using UnityEngine;

namespace CaddiesBattle
{
    // Caddie en réseau. Le propriétaire simule la physique (et lit les entrées s'il est
    // joueur) ; chez les autres, le caddie n'est pas simulé.
    [RequireComponent(typeof(CaddieController))]
    public class NetCaddie : NetworkBehaviour
    {
        // Réglages du bot, posés avant OnNetworkSpawn par le code qui le crée.
        [System.NonSerialized] public bool isBot;
        /// <summary>
        /// These fields are read in OnNetworkSpawn, so they only take effect if set before
        /// spawning.
        /// </summary>
        [System.NonSerialized] public Color botColor = Color.white;
        [System.NonSerialized] public float botSpeedFactor = 0.9f;

        // Couleurs repliquées, écrites par le propriétaire : une pour la skin, une pour la caisse.
        static readonly Color32 White = new Color32(255, 255, 255, 255);
        /// <summary>
        /// Only the owner writes; every peer reads and repaints through OnValueChanged.
        /// </summary>
        NetworkVariable<Color32> skin = new NetworkVariable<Color32>(White,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        NetworkVariable<Color32> paint = new NetworkVariable<Color32>(White,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        public override void OnNetworkSpawn()
        {
            var caddie = GetComponent<CaddieController>();
            // Only the owner simulates; other peers just show the replicated state.
            caddie.simulated = IsOwner;
            caddie.playerControlled = IsOwner && !isBot;
            caddie.fallHeight = float.NegativeInfinity; // Aucune hauteur de chute en réseau.
            caddie.inputLocked = true; // Entrées verrouillées au spawn.

            // Handlers are added before the owner writes the initial values, so no change is
            // missed.
            skin.OnValueChanged += (prev, cur) => ApplyColors();
            paint.OnValueChanged += (prev, cur) => ApplyColors();

            if (IsOwner && isBot)
            {
                // Bot : plus lent que le joueur, piloté par CaddieBot.
                name = "Bot";
                caddie.maxSpeed *= botSpeedFactor;
                gameObject.AddComponent<CaddieBot>();
                // A bot sets only the skin; its paint stays at the default white.
                skin.Value = botColor;
            }
            else if (IsOwner)
            {
                name = "Joueur";
                skin.Value = PlayerProfile.Equipped(CosmeticType.Skin).color;
                paint.Value = PlayerProfile.Equipped(CosmeticType.CartPaint).color;
                // La couleur de nuage équipée colore les impacts.
                if (TryGetComponent<CaddieImpactEffect>(out var effect))
                    effect.SetColor(PlayerProfile.Equipped(CosmeticType.Cloud).color);
                ArenaMatch.RegisterLocalPlayer(this);
            }

            // Applied once directly, since values already received at spawn do not raise
            // OnValueChanged.
            ApplyColors();
        }

        void ApplyColors()
        {
            Cosmetics.ApplySkin(transform, skin.Value);
            Cosmetics.ApplyCartPaint(transform, paint.Value);
        }
    }
}
