// Stand-in for Unity.Services.CloudCode: no script is deployed here, so calls fail, unless a test
// sets Handler to play the server (it returns the JSON reply, read into TResult's public fields).
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using UnityStandIn;

namespace Unity.Services.CloudCode
{
    public interface ICloudCodeService
    {
        Task<TResult> CallEndpointAsync<TResult>(string function, Dictionary<string, object> args = null);
    }

    public static class CloudCodeService
    {
        /// <summary>Test hook: (function, args) -> the JSON the server script would answer. Null: not deployed.</summary>
        public static Func<string, Dictionary<string, object>, string> Handler;

        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };

        static CloudCodeService()
        {
            Host.ResetHooks.Add(() => Handler = null);
        }

        public static ICloudCodeService Instance { get; } = new Endpoints();

        sealed class Endpoints : ICloudCodeService
        {
            public Task<TResult> CallEndpointAsync<TResult>(string function, Dictionary<string, object> args = null)
            {
                try
                {
                    if (Handler == null)
                    {
                        throw new InvalidOperationException("Cloud Code script '" + function + "' is not deployed.");
                    }
                    return Task.FromResult(JsonSerializer.Deserialize<TResult>(Handler(function, args), Json));
                }
                catch (Exception error)
                {
                    return Task.FromException<TResult>(error);
                }
            }
        }
    }
}
