// Stand-in for Unity.Services.Multiplayer: sessions over loopback, no relay. Creating one starts
// NetworkManager.Singleton as host on 127.0.0.1 (a free port); the session code is that port in
// base 36; joining by code starts it as a client of that port.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Services.Authentication;

namespace Unity.Services.Multiplayer
{
    public interface ISession
    {
        string Code { get; }
        /// <summary>The connected clients (host included), on clients too.</summary>
        IReadOnlyList<ulong> Players { get; }
        Task LeaveAsync();
    }

    public interface IHostSession : ISession
    {
    }

    public class SessionOptions
    {
        public int MaxPlayers { get; set; }
        /// <summary>
        /// Never read in this stub, so no session is hidden, while the real service leaves a
        /// private session out of query results.
        /// </summary>
        public bool IsPrivate { get; set; }
    }

    public static class SessionOptionsExtensions
    {
        // The network is always the loopback one here.
        public static T WithRelayNetwork<T>(this T options) where T : SessionOptions => options;
    }

    public interface IMultiplayerService
    {
        Task<IHostSession> CreateSessionAsync(SessionOptions options);
        Task<ISession> JoinSessionByCodeAsync(string sessionCode);
    }

    public static class MultiplayerService
    {
        public static IMultiplayerService Instance { get; } = new Sessions();

        const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        sealed class Sessions : IMultiplayerService
        {
            public Task<IHostSession> CreateSessionAsync(SessionOptions options)
            {
                try
                {
                    NetworkManager manager = Manager();
                    int port = manager.StartHost(options.MaxPlayers);
                    string code = "";
                    for (int rest = port; rest > 0; rest /= 36)
                    {
                        code = Digits[rest % 36] + code;
                    }
                    return Task.FromResult<IHostSession>(new Session(manager, code.PadLeft(6, '0')));
                }
                catch (Exception error)
                {
                    return Task.FromException<IHostSession>(error);
                }
            }

            public async Task<ISession> JoinSessionByCodeAsync(string sessionCode)
            {
                int port = 0;
                foreach (char c in sessionCode.Trim().ToUpperInvariant())
                {
                    int digit = Digits.IndexOf(c);
                    port = port * 36 + digit;
                    if (digit < 0 || port > 65535)
                    {
                        throw new ArgumentException("Invalid session code: " + sessionCode);
                    }
                }
                if (port == 0)
                {
                    throw new ArgumentException("Invalid session code: " + sessionCode);
                }
                NetworkManager manager = Manager();
                await manager.StartClient(port);
                return new Session(manager, sessionCode);
            }

            static NetworkManager Manager()
            {
                if (!AuthenticationService.Instance.IsSignedIn)
                {
                    throw new InvalidOperationException("Sign in before using sessions.");
                }
                if (NetworkManager.Singleton == null)
                {
                    throw new InvalidOperationException("A session's network needs a NetworkManager.");
                }
                return NetworkManager.Singleton;
            }
        }

        sealed class Session : IHostSession
        {
            readonly NetworkManager manager;

            public Session(NetworkManager manager, string code)
            {
                this.manager = manager;
                Code = code;
            }

            public string Code { get; }

            public IReadOnlyList<ulong> Players => manager != null && manager.IsListening ? manager.ConnectedClientsIds : Array.Empty<ulong>();

            public Task LeaveAsync()
            {
                if (manager != null)
                {
                    manager.Shutdown();
                }
                return Task.CompletedTask;
            }
        }
    }
}
