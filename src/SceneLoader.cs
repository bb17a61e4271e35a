using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CaddiesBattle
{
    // Ecran de chargement : caddie local qui tourne dans le vide sous un rideau
    // animé, avec barre de progression et durée minimale garantie.
    public class SceneLoader : MonoBehaviour
    {
        // Le decor de chargement vit dans une zone du monde hors champ, rendue par une camera dediee.
        static readonly Vector3 StagePosition = new Vector3(0f, -5000f, 0f);
        // Position du modele devant la camera du decor.
        static readonly Vector3 ModelOffset = new Vector3(0f, 0.1f, 4.5f);
        const float MinimumDuration = 4f;
        const float FadeDuration = 0.25f;

        static SceneLoader current;

        // Consignes du jeu, tirees au hasard a chaque chargement.
        static readonly string[] Tips = new string[]
        {
            "Maintiens Maj pour déraper dans les virages serrés.",
            "Un choc de face à pleine vitesse envoie valser n'importe qui.",
            "Renversé ? Appuie sur R pour te remettre sur tes roues.",
            "Les caisses ne font pas mal. Les autres caddies, si.",
            "Freine avant le virage, accélère en sortie.",
            "Change la couleur de ton saucisson dans le casier.",
        };

        CanvasGroup content;
        Image curtain;
        RectTransform fill;
        Text status;
        GameObject stage;
        Transform tumbling;
        float time;

        public static void Load(string scene)
        {
            // Only one load runs at a time; a second call during a load is ignored, not queued.
            if (current != null)
                return; // Deja en train de charger.

            // A scene missing from the build list would make LoadSceneAsync fail after the curtain
            // had already closed, so it is rejected before anything is created.
            if (!Application.CanStreamedLevelBeLoaded(scene))
            {
                Debug.LogError($"[Caddies Battle] La scène \"{scene}\" n'est pas dans la liste des scènes du jeu (File > Build Profiles).");
                return;
            }

            var go = new GameObject("EcranDeChargement");
            // The loader must outlive the old scene because the coroutine keeps running through
            // activation and the final fade.
            DontDestroyOnLoad(go); // Survit au changement de scène.
            current = go.AddComponent<SceneLoader>();
            current.StartCoroutine(current.Run(scene));
        }

        IEnumerator Run(string scene)
        {
            BuildInterface();

            // Le rideau se ferme, l'interface disparait, le caddie du joueur apparait.
            yield return FadeCurtain(0f, 1f);
            BuildStage();
            content.alpha = 1f;
            yield return FadeCurtain(1f, 0f);

            // L'activation de la scene est retenue jusqu'a la toute fin.
            var loading = SceneManager.LoadSceneAsync(scene);
            // While this is false the new scene never activates, so the old scene and this stage
            // stay alive until the curtain is opaque again.
            loading.allowSceneActivation = false;

            float elapsed = 0f;
            float shown = 0f;
            // The loop ends on the displayed value, not the real one, so the minimum duration
            // holds even for an instant load; 0.999 avoids waiting on MoveTowards to land exactly
            // on 1.
            while (shown < 0.999f)
            {
                elapsed += Time.unscaledDeltaTime;
                // Unity stops reporting load progress at 0.9 while activation is held back, so
                // dividing by 0.9 maps that ceiling to a full bar; 0.45 becomes 0.5.
                float real = Mathf.Clamp01(loading.progress / 0.9f);
                // La barre ne touche pas 100% avant la durée minimum.
                shown = Mathf.MoveTowards(shown, Mathf.Min(real, elapsed / MinimumDuration), Time.unscaledDeltaTime * 2f);
                fill.anchorMax = new Vector2(Mathf.Max(shown, 0.04f), 1f);
                status.text = "CHARGEMENT" + new string('.', (1 + (int)(elapsed * 3f) % 3));
                yield return null;
            }

            // Rideau opaque sur le decor (invisible derriere) : aucun flash de scene vide.
            yield return FadeCurtain(0f, 1f);
            Destroy(stage);
            content.alpha = 0f;
            // Activation is released only after the stage is destroyed and the content hidden
            // behind the opaque curtain, so the new scene appears without a frame of the loading
            // stage.
            loading.allowSceneActivation = true;
            while (!loading.isDone)
                yield return null;

            yield return FadeCurtain(1f, 0f);
            // Clearing current before destroying the object allows the next Load call.
            current = null;
            Destroy(gameObject);
        }

        IEnumerator FadeCurtain(float from, float to)
        {
            var color = curtain.color;
            // Unscaled time keeps the fade running when Time.timeScale is zero, for example while
            // the game is paused.
            for (float t = 0f; t < FadeDuration; t += Time.unscaledDeltaTime)
            {
                color.a = Mathf.Lerp(from, to, t / FadeDuration);
                curtain.color = color;
                yield return null;
            }
            // The last loop step stops short of t == FadeDuration, so the final alpha is set
            // explicitly.
            color.a = to;
            curtain.color = color;
        }

        void Update()
        {
            if (tumbling == null)
                return;

            // Unscaled time, like the fades, so the tumble keeps going whatever the time scale.
            time += Time.unscaledDeltaTime;
            // The three axis components use unrelated frequencies, so the spin axis drifts without
            // visibly repeating; the +0.3 biases it upward.
            var axis = new Vector3(Mathf.Sin(time * 0.7f), Mathf.Cos(time * 0.9f) + 0.3f, Mathf.Sin(time * 1.3f + 1f));
            tumbling.Rotate(axis.normalized, 240f * Time.unscaledDeltaTime, Space.World);
            // The base position is set again each frame, so the sway stays centred on the camera
            // offset and never accumulates.
            tumbling.position = StagePosition + ModelOffset
                + new Vector3(Mathf.Sin(time * 1.1f) * 0.45f, Mathf.Sin(time * 1.7f) * 0.25f, 0f);
        }

        void BuildInterface()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Drawn above every other overlay canvas so the curtain covers the whole screen.
            canvas.sortingOrder = 1000;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();

            var font = UIKit.DefaultFont;
            var roundedSprite = UIKit.RoundedSprite;

            var contentRoot = UIKit.Rect("Contenu", transform);
            UIKit.Stretch(contentRoot);
            content = contentRoot.gameObject.AddComponent<CanvasGroup>();
            content.alpha = 0f; // Reveal apres la premiere fermeture du rideau.

            var title = UIKit.Label("Titre", contentRoot, "CADDIES BATTLE", font, 100, UIKit.Yellow, 5);
            UIKit.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -120), new Vector2(1700, 150));

            var tip = UIKit.Label("Astuce", contentRoot, "ASTUCE : " + Tips[Random.Range(0, Tips.Length)],
                font, 34, Color.white, 2);
            UIKit.Place(tip.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 250), new Vector2(1600, 60));

            status = UIKit.Label("Etat", contentRoot, "CHARGEMENT", font, 40, Color.white, 2);
            UIKit.Place(status.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 170), new Vector2(800, 50));

            // Barre de progression arrondie.
            var bar = UIKit.Panel("Barre", contentRoot, roundedSprite, new Color(0f, 0f, 0f, 0.45f));
            UIKit.Place(bar, new Vector2(0.5f, 0f), new Vector2(0, 100), new Vector2(900, 46));
            fill = UIKit.Panel("Remplissage", bar, roundedSprite, UIKit.Yellow);
            fill.anchorMin = Vector2.zero;
            // The 4% minimum width keeps the rounded fill visible at zero progress; Run applies
            // the same floor.
            fill.anchorMax = new Vector2(0.04f, 1f);
            fill.offsetMin = new Vector2(5, 5);
            fill.offsetMax = new Vector2(-5, -5);

            var curtainRoot = UIKit.Rect("Rideau", transform);
            UIKit.Stretch(curtainRoot);
            curtain = curtainRoot.gameObject.AddComponent<Image>();
            // Starts fully transparent; the first FadeCurtain in Run closes it.
            curtain.color = new Color(UIKit.Navy.r, UIKit.Navy.g, UIKit.Navy.b, 0f);
        }

        // Decor 3D : caddie du joueur (cosmetiques equipees) posé dans le vide, sous une
        // camera et un éclairage dediés. Le decor est detruit a la fin du chargement.
        void BuildStage()
        {
            // The model is looked up before the overlays are hidden and the stage is built, while
            // the current scene is still intact.
            var source = FindModel();

            // Masque les interfaces en overlay de la scene courante pendant le chargement
            // (desactivation et non Destroy : la scene suivante est neuve).
            foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                // Only the loader's own canvas, root canvases and overlays are skipped or hidden;
                // nested canvases follow their root and camera-space ones are covered by the stage
                // camera.
                if (canvas != current.GetComponent<Canvas>() && canvas.isRootCanvas
                    && canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    canvas.enabled = false;
                }
            }

            stage = new GameObject("ChargementDecor");
            stage.transform.position = StagePosition;
            // The stage would otherwise be destroyed with the old scene while the bar is still
            // filling.
            DontDestroyOnLoad(stage);

            var cameraGo = new GameObject("Camera");
            cameraGo.transform.SetParent(stage.transform, false);
            var cam = cameraGo.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = UIKit.Navy;
            cam.fieldOfView = 40;
            cam.farClipPlane = 60;
            cam.depth = 100; // Rendue apres les autres caméras, donc par-dessus.

            var lightGo = new GameObject("Lumiere");
            lightGo.transform.SetParent(stage.transform, false);
            lightGo.transform.rotation = Quaternion.Euler(40, -35, 0);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.2f;

            // Ciel en dégradé, en Screen Space Camera loin derrière le décor : le caddie et
            // les nuages restent devant.
            var skyGo = new GameObject("Ciel", typeof(Canvas));
            skyGo.transform.SetParent(stage.transform, false);
            var skyCanvas = skyGo.GetComponent<Canvas>();
            skyCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            skyCanvas.worldCamera = cam;
            // 40 units is inside the 60-unit far clip plane and well behind the model at 4.5, so
            // the sky draws behind everything.
            skyCanvas.planeDistance = 40f;
            skyCanvas.sortingOrder = -10;
            var skyRect = UIKit.Rect("Degrade", skyGo.transform);
            UIKit.Stretch(skyRect);
            var skyImage = skyRect.gameObject.AddComponent<Image>();
            skyImage.sprite = UIKit.GradientSprite;

            BuildClouds(stage.transform);

            // With no model, tumbling stays null and Update does nothing.
            if (source == null)
                return; // Pas de modele : fond seul.

            var go = Instantiate(source.gameObject);
            Cosmetics.ApplyEquipped(go.transform);

            var renderers = go.GetComponentsInChildren<Renderer>();
            // Without any renderer there are no bounds to centre on, so the copy is dropped and
            // only the background shows.
            if (renderers.Length == 0)
            {
                Destroy(go);
                return;
            }
            var bounds = renderers[0].bounds;
            foreach (var r in renderers)
                bounds.Encapsulate(r.bounds);

            // Le tonneau centré sur le modele, pour que la caisse bascule autour d'elle-meme
            // et ne sorte pas du champ de la camera.
            tumbling = new GameObject("Chute").transform;
            // The pivot is put at the bounds centre first and the model attached with world
            // positions kept, so moving the pivot afterwards centres the model in front of the
            // camera.
            tumbling.position = bounds.center;
            tumbling.SetParent(stage.transform, true);
            go.transform.SetParent(tumbling, true);
            tumbling.position = StagePosition + ModelOffset;
        }

        // Nuages qui défilent autour du caddie : émetteur en boîte sous le décor (simulation
        // en espace monde), avec le matériau de bouffée des impacts.
        static void BuildClouds(Transform parent)
        {
            var cloudGo = new GameObject("Nuages");
            cloudGo.transform.SetParent(parent, false);
            cloudGo.transform.localPosition = new Vector3(0f, -4.5f, 5.5f);
            cloudGo.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f); // Les particules montent.

            var ps = cloudGo.AddComponent<ParticleSystem>();
            // A freshly added system may already be playing, and most main-module settings can
            // only be changed while stopped.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            // Unscaled time keeps the clouds moving when Time.timeScale is zero.
            main.useUnscaledTime = true;
            // In world space, particles already emitted are not carried along by later moves of
            // the emitter.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 1.1f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(9f, 15f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.6f);
            main.startColor = new Color(1f, 1f, 1f, 0.55f);
            var emission = ps.emission;
            emission.rateOverTime = 16f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(9f, 4f, 0.5f);
            cloudGo.GetComponent<ParticleSystemRenderer>().sharedMaterial = CaddieImpactEffect.CreatePuffMaterial();

            ps.Play();
        }

        // Le modele de la presentation du garage courant, sinon celui du caddie du joueur local.
        static Transform FindModel()
        {
            var garage = Object.FindAnyObjectByType<Turntable>();
            if (garage != null)
            {
                var model = garage.transform.Find("Caddie");
                if (model != null)
                    return model;
            }

            // Used only when no Turntable is found or it has no "Caddie" child.
            foreach (var caddie in CaddieController.All)
            {
                if (caddie.playerControlled)
                {
                    var model = caddie.transform.Find("Visuel");
                    if (model != null)
                        return model;
                }
            }
            return null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            current = null;
        }
    }
}
