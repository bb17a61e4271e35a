/*
 * Pairs this in-process game with child processes of the example, each started in the Lobby with
 * its own prefs file. The test thread drives them all. Until runs this game one frame at a time,
 * paced to the wall clock. On each pass it asks every copy for another short wait and screen, then
 * tests a condition on the latest screens. Copy only returns a screen answering a request made
 * after its last commands, so a check never sees a dump taken before them. Tests that set
 * CloudCodeService.Handler answer the profile's server calls themselves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CaddiesBattle;
using Unity.Netcode;
using Unity.Services.CloudCode;
using UnityEngine;
using UnityStandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    // Another copy of the example, run with dotnet as the other player: its standard input takes
    // the example's commands, its screens are read back from its standard output.
    public sealed class Copy : IDisposable
    {
        readonly Process process;
        readonly string prefs = Path.GetTempFileName();
        readonly StringBuilder lines = new StringBuilder();
        int asked, answered, after;   // screens asked and answered; the first after the last commands
        string last = "";

        public Copy()
        {
            // DOTNET_HOST_PATH names the dotnet that runs the tests; otherwise dotnet is looked up
            // on the path. Input is UTF-8 without a byte order mark, so the first command doesn't
            // begin with stray bytes.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
            };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "Lobby", "--prefs", prefs })
                start.ArgumentList.Add(arg);
            process = Process.Start(start);
            process.StandardInput.AutoFlush = true;
            process.OutputDataReceived += (sender, e) => Read(e.Data);
            // Standard error is read and dropped, so a full pipe can't stall the copy.
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Send("wait 0.1");   // the lobby builds itself in its first frame
        }

        /// <summary>Types commands, then asks for a screen.</summary>
        public void Send(params string[] commands)
        {
            // The lock is needed because Read runs on the process's output thread while this runs
            // on the test thread.
            lock (lines)
            {
                foreach (var command in commands) process.StandardInput.WriteLine(command);
                process.StandardInput.WriteLine("screen");
                // The copy answers requests in order, so the answer numbered after is the first
                // screen taken once these commands have run.
                after = ++asked;
            }
        }

        /// <summary>Keeps the copy running: a short wait and a screen once the last one is answered.</summary>
        public void Pump()
        {
            lock (lines)
            {
                // Nothing is sent while a screen is still owed, so requests can't pile up ahead of
                // the copy. Only asked moves on here, not after, so Screen keeps returning the
                // newest dump.
                if (answered < asked) return;
                process.StandardInput.WriteLine("wait 0.1");
                process.StandardInput.WriteLine("screen");
                asked++;
            }
        }

        /// <summary>The copy's latest screen since the last commands, else "".</summary>
        public string Screen
        {
            get { lock (lines) return answered >= after ? last : ""; }
        }

        void Read(string line)
        {
            if (line == null) return;
            lock (lines)
            {
                lines.AppendLine(line);
                // A line starting with volume général is taken as the last line of a screen dump.
                // Everything gathered since the previous one becomes that screen.
                if (!line.StartsWith("volume général")) return;
                last = lines.ToString();
                lines.Clear();
                answered++;
            }
        }

        public void Dispose()
        {
            // The copy may already have exited, which makes writing to it throw IOException. A
            // copy still running after 5 s is killed.
            try { process.StandardInput.WriteLine("quit"); } catch (IOException) { }
            if (!process.WaitForExit(5000)) process.Kill();
            process.Dispose();
            File.Delete(prefs);
        }
    }

    // Base of the online tests: runs this copy paced to the clock, as the other copies run, since
    // messages travel in real time.
    public abstract class OnlineTest : GameTest
    {
        protected readonly List<Copy> copies = new List<Copy>();

        protected Copy NewCopy()
        {
            // A copy in this list is pumped by Until and ended by Dispose.
            var copy = new Copy();
            copies.Add(copy);
            return copy;
        }

        protected void Until(Func<bool> done, string what)
        {
            // Each pass runs one frame, then sleeps until i frames' worth of real time has passed,
            // at least 1 ms. For example, with a FrameTime of 0.02 s, pass 10 sleeps until 200 ms
            // have elapsed. Game time then keeps pace with messages that travel in real time.
            var clock = Stopwatch.StartNew();
            for (int i = 1; !done(); i++)
            {
                // After 30 s the test fails, showing this game's screen and every copy's latest
                // one.
                if (clock.Elapsed.TotalSeconds > 30)
                    Assert.Fail("No « " + what + " » in 30 s. Here:\n" + Screen() + string.Concat(copies.Select(c => "Copy:\n" + c.Screen)));
                foreach (var copy in copies) copy.Pump();
                Host.Frame();
                Thread.Sleep(Math.Max(1, (int)(i * 1000 * Host.FrameTime - clock.ElapsedMilliseconds)));
            }
        }

        protected string Shows(string text)
        {
            string screen = null;
            // Returns the screen that first matched. Each check reruns the screen command, which
            // also empties the output.
            Until(() => (screen = Screen()).Contains(text), text);
            return screen;
        }

        protected string Shows(Copy copy, string text)
        {
            string screen = null;
            Until(() => (screen = copy.Screen).Contains(text), text);
            return screen;
        }

        // The copy joins this copy's open session by its code, through the private match screen.
        protected void Join(Copy copy) =>
            copy.Send("click PARTIE PRIVÉE", "click REJOINDRE AVEC UN CODE", "type Code " + NetSession.Code, "click REJOINDRE");

        /// <summary>
        /// Counts the cart lines of a dump, which begin with corps.
        /// </summary>
        protected static int Carts(string screen) => screen.Split('\n').Count(l => l.StartsWith("corps "));

        // Where the screen shows the carts of that name, in the screen's order.
        protected static List<Vector3> Bodies(string screen, string name) =>
            Regex.Matches(screen, @"^corps " + Regex.Escape(name) + @" \((\S+), (\S+), (\S+)\)", RegexOptions.Multiline)
                .Select(m => new Vector3(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                    float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)))
                .ToList();

        public override void Dispose()
        {
            // Copies are ended before the host reset. The shop that a server reply may have set in
            // DailyShop is cleared, since that static would outlast the test.
            foreach (var copy in copies) copy.Dispose();
            DailyShop.SetServerShop(-1, null);
            base.Dispose();
        }
    }

    // The online jobs, through the example's commands; a second copy of the example is the other player.
    public class OnlineTests : OnlineTest
    {
        [Fact]
        public async Task AccountTurnsOnlineWhenTheServerAnswersAndSendsPurchasesMatchesAndTestCoins()
        {
            int coins = 1000;
            var owned = new List<string>();
            var calls = new List<string>();
            // Acts as the server: it logs each call as function, action and any rank/total. A
            // purchase takes the price and adds the item, and pieceTest adds 500. Every reply
            // gives the same day, a two-item shop, 60 coins and 110 XP as gains, and the profile.
            CloudCodeService.Handler = (function, args) =>
            {
                string action = (string)args["action"];
                calls.Add(function + " " + action + (args.TryGetValue("rang", out var rank) ? " " + rank + "/" + args["total"] : ""));
                if (action == "acheter")
                {
                    var item = Cosmetics.Find((string)args["objet"]);
                    coins -= item.price;
                    owned.Add(item.id);
                }
                if (action == "pieceTest") coins += 500;
                return JsonSerializer.Serialize(new
                {
                    ok = true, jour = DailyShop.Day, boutique = new[] { "peinture-ocean", "nuage-ciel" },
                    gainPieces = 60, gainXp = 110, profil = new { coins, xp = 480, matches = 3, wins = 1, owned }
                });
            };
            // Within the first second the lobby signs in and reads the profile, which is the
            // profil lire call.
            Run("click JOUER", "wait 1");
            Assert.True(CloudProfile.SignedIn && CloudProfile.Online);
            string id = CloudProfile.PlayerId;
            var home = Screen();
            // The pseudo ends with the last four characters of the player id, upper-cased.
            Assert.Contains("Pseudo : JOUEUR #" + id.Substring(id.Length - 4).ToUpperInvariant(), home);
            Assert.Contains("1000 PIÈCES", home);
            Assert.Contains("PARTIES JOUÉES/Valeur : 3", home);

            Run("click BOUTIQUE", "wait 0.1");
            var shop = Screen();
            // The shop lists just the two items the server named, instead of the local daily pick.
            Assert.Equal(2, shop.Split('\n').Count(l => l.Contains("/Action/Texte")));
            Assert.Contains("Objet_nuage-ciel/Action/Texte [bouton] : 120 PIÈCES", shop);
            Run("click Objet_peinture-ocean/Action", "click ACHETER", "wait 0.1");
            var bought = Screen();
            // 1000 − 800 means peinture-ocean costs 200 here.
            Assert.Contains("800 PIÈCES", bought);
            Assert.Contains("Objet_peinture-ocean/Action/Texte [bouton] : POSSÉDÉ", bought);

            // The reward is the server's gainPieces, not a local amount. The handler changes no
            // coins for finPartie, so the profile stays at 800.
            var reward = await PlayerProfile.RecordMatchAsync(2, 8, 40, 480);
            Assert.Equal(60, reward.coins);
            Assert.Null(reward.note);

            Run("click BoutonParametres", "click +500 PIÈCES (TEST)", "wait 0.1");
            var settings = Screen();
            Assert.Contains("Compte : Compte en ligne connecté — identifiant " + id, settings);
            // 800 + the 500 from pieceTest = 1300.
            Assert.Contains("1300 PIÈCES", settings);
            Assert.Equal(new[] { "profil lire", "profil acheter", "profil finPartie 2/8", "profil pieceTest" }, calls);
        }

        [Fact]
        public void PrivateMatchIsCreatedJoinedByCodeAndLeft()
        {
            var other = NewCopy();
            // FERMER closes the private match box without creating anything.
            Run("click JOUER", "wait 1", "click PARTIE PRIVÉE", "click FERMER", "wait 0.1");
            Assert.DoesNotContain("CRÉER UNE PARTIE", Screen());
            Run("click PARTIE PRIVÉE", "click REJOINDRE AVEC UN CODE", "click REJOINDRE", "wait 0.1");
            Assert.Contains("Boite/Titre : REJOINDRE", Screen());   // an empty code does nothing
            // Upper-cased, letters and digits, 10 at most: port 361, where no host answers.
            Run("type Code 0000-0000a1b", "wait 0.1");
            Assert.Contains("Code/Saisie : 00000000A1", Screen());
            Run("click REJOINDRE", "wait 0.1");
            var oops = Screen();
            Assert.Contains("Boite/Titre : OUPS", oops);
            Assert.Contains("Impossible de rejoindre. Vérifie le code.", oops);

            // OK dismisses the error; the failed join leaves CRÉER UNE PARTIE usable.
            Run("click OK", "click CRÉER UNE PARTIE", "wait 0.1");
            var room = Screen();
            foreach (var line in new[] { "SALON PRIVÉ", "Code : " + NetSession.Code, "JOUEURS : 1 / 8", "DÉMARRER", "QUITTER" })
                Assert.Contains(line, room);

            Join(other);
            // The joiner sees the same code and waits for the host, and the host's count rises to
            // 2. When the joiner quits, the count goes back to 1 and the joiner returns to the
            // create screen.
            Assert.Contains("En attente du lancement par l'hôte...", Shows(other, "JOUEURS : 2 / 8"));
            Assert.Contains("Code : " + NetSession.Code, other.Screen);
            Shows("JOUEURS : 2 / 8");
            other.Send("click QUITTER");
            Shows("JOUEURS : 1 / 8");
            Shows(other, "CRÉER UNE PARTIE");

            // With the lobby loaded anew, the open session shows when the panel reopens.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Lobby");
            Run("wait 1", "click PARTIE PRIVÉE");
            Assert.Contains("Code : " + NetSession.Code, Shows("JOUEURS : 1 / 8"));
            // QUITTER ends the session entirely, so neither InSession nor Active stays set.
            Run("click QUITTER", "wait 0.1");
            Assert.Contains("CRÉER UNE PARTIE", Screen());
            Assert.False(NetSession.InSession || NetSession.Active);
        }

        [Fact]
        public void OnlineArenaEliminatesWhoFallsUntilOneCartStands()
        {
            var other = NewCopy();
            // The other buys piment from its 500 coins, so its equipped skin must reach this copy.
            other.Send("click BOUTIQUE", "click Pastille_piment/Couleur", "click ACHETER", "click JOUER");
            Run("click JOUER", "wait 1", "click PARTIE PRIVÉE", "click CRÉER UNE PARTIE", "wait 0.1");
            Join(other);
            Shows("JOUEURS : 2 / 8");
            Run("click DÉMARRER");
            Assert.NotNull(GameObject.Find("EcranDeChargement"));
            // The host is on the loading screen and then in the arena with 8 carts counting down,
            // its camera following Joueur.
            var arena = Shows("Annonce : 3");
            Assert.Equal(8, Carts(arena));
            Assert.Equal("Joueur", Camera.main.GetComponent<CaddieCamera>().target.name);
            var spawned = Shows(other, "Annonce : 2");
            Assert.Equal(8, Carts(spawned));
            // The other's skin has come with its cart's NetworkVariable.
            var theirs = Object.FindObjectsByType<NetCaddie>(FindObjectsSortMode.None).Single(c => c.OwnerClientId != 0);
            var block = new MaterialPropertyBlock();
            theirs.transform.Find("Saucisson").GetComponent<SkinnedMeshRenderer>().GetPropertyBlock(block);
            // Colours are compared as Color32 so small float differences from the network don't
            // matter.
            Assert.Equal((Color32)Cosmetics.Find("piment").color, (Color32)block.GetColor(Shader.PropertyToID("_BaseColor")));

            // From GO on, the other drives: this copy shows its cart where the other shows it, and
            // the other shows the host's bots moving.
            Shows(other, "GO !");
            other.Send("hold w", "wait 0.5");
            var driving = Shows(other, "corps Joueur");
            // Within 2 units: this copy's view of the other's cart follows where the other sees
            // its own cart.
            Assert.True((Bodies(driving, "Joueur")[0] - Bodies(Screen(), "CaddieReseau(Clone)")[0]).magnitude < 2f);
            var seen = Bodies(spawned, "CaddieReseau(Clone)").Zip(Bodies(driving, "CaddieReseau(Clone)"));
            // At least four of the carts the other sees as network carts must have moved over 0.3
            // since its earlier dump.
            Assert.True(seen.Count(p => (p.First - p.Second).magnitude > 0.3f) >= 4, driving);

            // All bots but one drop off; that one stands still, out of the other's way.
            var bots = Object.FindObjectsByType<CaddieBot>(FindObjectsSortMode.None).OrderBy(b => b.transform.position.x).ToList();
            // The bots are sorted by x, and the last one is parked with no input so it can't push
            // anyone.
            bots.Last().enabled = false;
            bots.Last().GetComponent<CaddieController>().SetInput(Vector2.zero, false, false);
            // Dropping five bots 10 units leaves 3 of 8. The other is then expected to fall too,
            // ranked 3rd, while the host still plays with 2 left.
            foreach (var bot in bots.Take(5)) bot.transform.position += Vector3.down * 10;
            Shows(other, "RESTANTS : 3 / 8");
            Assert.Contains("Classement : 3e SUR 8", Shows(other, "Resultat : ÉLIMINÉ"));
            var playing = Shows("RESTANTS : 2 / 8");
            Assert.DoesNotContain("Resultat", playing);

            bots.Last().transform.position += Vector3.down * 10;
            // With the parked bot down, the host is the last cart and wins 1st of 8.
            Assert.Contains("Classement : 1er SUR 8", Shows("Resultat : VICTOIRE !"));
            other.Send("click RETOUR AU LOBBY");
            // The host waits for the other to leave before returning, so both end in the Lobby.
            Until(() => NetSession.PlayerCount == 1, "the other gone");
            Run("click RETOUR AU LOBBY");
            Assert.False(NetSession.InSession);
            Shows("=== Lobby");
            Shows(other, "=== Lobby");
        }

        [Fact]
        public void LeavingDuringTheMatchEliminatesAClientAndTheHostTakesTheOthersBack()
        {
            var leaver = NewCopy();
            var stayer = NewCopy();
            Run("click JOUER", "wait 1", "click PARTIE PRIVÉE", "click CRÉER UNE PARTIE", "wait 0.1");
            Join(leaver);
            Join(stayer);
            Shows("JOUEURS : 3 / 8");
            Run("click DÉMARRER");
            Shows(leaver, "Annonce : 2");
            leaver.Send("press escape");
            // A client escaping mid-match counts as eliminated, leaving 7 of 8.
            Shows("RESTANTS : 7 / 8");

            // The host escaping stops the network and takes the remaining client back to the Lobby
            // with it.
            Run("press escape");
            Assert.False(NetSession.InSession || NetworkManager.Singleton.IsListening);
            Shows(stayer, "=== Lobby");
            Shows(leaver, "=== Lobby");
            Shows("=== Lobby");
        }
    }

    // The rules the online jobs rest on.
    public class OnlineRulesTests : OnlineTest
    {
        [Fact]
        public async Task SessionsNeedTheSignInAndOneAtATimeAndAFailedJoinLeavesCreationFree()
        {
            // No frame has run yet, so the sign-in isn't done and creation is refused. A string
            // result is an error; null means success.
            Assert.Equal("Compte en ligne non connecté. Vérifie ta connexion internet.", await NetSession.CreatePrivate());
            Run("wait 0.1");
            // A join that fails on a bad code leaves creation possible. Once in a session, joining
            // even its own code is refused.
            Assert.StartsWith("Impossible de rejoindre.", await NetSession.Join("?"));
            Assert.Null(await NetSession.CreatePrivate());
            Assert.Equal("Tu es déjà dans une partie.", await NetSession.Join(NetSession.Code));
        }

        [Fact]
        public async Task TheHostHandlesWhatItSendsToItselfInPlace()
        {
            Run("wait 0.1");
            Assert.Null(await NetSession.CreatePrivate());
            var heard = new List<string>();
            NetSession.Message += (sender, op, id, a, b, text) => heard.Add($"{sender} {op} {id} {a} {b} {text}");
            // The host's message to itself is handled during the call, with sender 0, before any
            // frame runs.
            NetSession.SendToHost(NetOp.Fell, 5, 6, 7, "x");
            Assert.Equal(new[] { "0 Fell 5 6 7 x" }, heard);
        }

        [Fact]
        public async Task BroadcastFromAClientSendsNothing()
        {
            var host = NewCopy();
            host.Send("click PARTIE PRIVÉE", "click CRÉER UNE PARTIE");
            string code = Regex.Match(Shows(host, "JOUEURS : 1 / 8"), @"Boite/Code : (\w+)").Groups[1].Value;
            Run("wait 0.1");
            var join = NetSession.Join(code);
            // Frames must run while the join is pending, since it completes through the game loop.
            Until(() => join.IsCompleted, "the join");
            Assert.Null(await join);
            host.Send("click DÉMARRER");
            Shows("Annonce : 2");

            int heard = 0;
            NetSession.Message += (sender, op, id, a, b, text) => heard++;
            // Were it sent, the host would take its own cart out, one cart left.
            NetSession.Broadcast(NetOp.Out, NetworkManager.Singleton.SpawnManager.SpawnedObjects.Keys.Min(), 2, 1);
            Assert.Equal(0, heard);
            // Online, the count shows from GO on.
            Assert.Contains("RESTANTS : 8 / 8", Shows(host, "RESTANTS"));
            Assert.Contains("RESTANTS : 8 / 8", Shows("RESTANTS"));
        }

        [Fact]
        public void WhenTimeRunsOutEverySurvivorWins()
        {
            Run("click JOUER", "wait 1", "click PARTIE PRIVÉE", "click CRÉER UNE PARTIE", "wait 0.1", "click DÉMARRER");
            // Frames run until the arena exists, at most 600, so its duration can be set before
            // its Start.
            for (int frame = 0; Object.FindAnyObjectByType<ArenaMatch>() == null; frame++)
            {
                Assert.True(frame < 600, "no arena");
                Host.Frame();
            }
            Object.FindAnyObjectByType<ArenaMatch>().matchDuration = 1f;   // before its Start reads it
            // After the match time runs out, the host's cart has survived and is ranked 1st.
            Run("wait 6");
            Assert.Contains("Classement : 1er SUR 8", Screen());
        }

        [Fact]
        public async Task OfflineCallsNeverReachTheServer()
        {
            var log = new StringWriter();
            var error = Console.Error;
            // The sign-in's error output is captured during the first frame.
            Console.SetError(log);
            try
            {
                Run("wait 0.1");
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.True(CloudProfile.SignedIn);
            Assert.False(CloudProfile.Online);
            // Before any handler is set in this test, the first read fails: the account is signed
            // in but offline.
            Assert.Contains("le script serveur ne répond pas", log.ToString());
            int calls = 0;
            // Once offline, calls fail at once with Hors ligne and never reach the handler, so the
            // count stays 0.
            CloudCodeService.Handler = (function, args) => { calls++; return "{\"ok\":true}"; };
            var reply = await CloudProfile.Call("pieceTest");
            Assert.False(reply.ok);
            Assert.Equal("Hors ligne.", reply.erreur);
            Assert.Equal(0, calls);
        }

        [Fact]
        public async Task ANullReplyBecomesAFailedOne()
        {
            // The read succeeds, so the account goes online. Every other call answers with JSON
            // null, which must become a failed reply with a message.
            CloudCodeService.Handler = (function, args) => (string)args["action"] == "lire" ? "{\"ok\":true}" : "null";
            Run("wait 0.1");
            Assert.True(CloudProfile.Online);
            var reply = await CloudProfile.Call("pieceTest");
            Assert.False(reply.ok);
            Assert.Equal("Réponse vide du serveur.", reply.erreur);
        }
    }
}
