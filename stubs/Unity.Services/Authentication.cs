// Stand-in for Unity.Services.Authentication: anonymous sign-in always succeeds with a new random
// player id; nothing is checked or kept.
using System;
using System.Threading.Tasks;
using Unity.Services.Core;
using UnityStandIn;

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInAnonymouslyAsync();
    }

    public static class AuthenticationService
    {
        static Anonymous instance = new Anonymous();

        static AuthenticationService()
        {
            Host.ResetHooks.Add(() => instance = new Anonymous());
        }

        public static IAuthenticationService Instance => instance;

        sealed class Anonymous : IAuthenticationService
        {
            public bool IsSignedIn => PlayerId != null;

            public string PlayerId { get; private set; }

            public Task SignInAnonymouslyAsync()
            {
                PlayerId = Guid.NewGuid().ToString("N");
                return Task.CompletedTask;
            }
        }
    }

    public static class AuthenticationExtensions
    {
        // Each profile has its own anonymous account in Unity; here every sign-in is a new one anyway.
        public static InitializationOptions SetProfile(this InitializationOptions options, string profileName) => options;
    }
}
