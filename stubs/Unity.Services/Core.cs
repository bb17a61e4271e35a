// Stand-in for Unity.Services.Core: initialising the services always succeeds, nothing is contacted.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public class InitializationOptions
    {
    }

    public static class UnityServices
    {
        public static Task InitializeAsync(InitializationOptions options = null) => Task.CompletedTask;
    }
}
