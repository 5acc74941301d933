// Stand-in for the NuGet package Microsoft.Identity.Web.DownstreamApi, which the package registry
// here does not serve. It is not that package: it registers an IDownstreamApi whose only working
// members are the two that APIHelper calls, GetForAppAsync<TOutput> and PostForAppAsync<TInput>.
// Each takes the named section's options, applies the caller's action, adds the app-only
// "Bearer ..." header from the served token acquisition and sends JSON with HttpClient.
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.Identity.Abstractions;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class DownstreamApiExtensions
    {
        public static IServiceCollection AddDownstreamApi(this IServiceCollection services, string serviceName, IConfiguration configuration)
        {
            services.Configure<DownstreamApiOptions>(serviceName, configuration);
            services.TryAddSingleton(provider =>
            {
                IDownstreamApi api = DispatchProxy.Create<IDownstreamApi, Microsoft.Identity.Web.DownstreamApi>();
                ((Microsoft.Identity.Web.DownstreamApi)(object)api).Services = provider;
                return api;
            });
            return services;
        }
    }
}

namespace Microsoft.Identity.Web
{
    public class DownstreamApi : DispatchProxy
    {
        private static readonly HttpClient Client = new();

        internal IServiceProvider Services { get; set; } = null!;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            // The trailing CancellationToken argument of both methods is dropped here, so a
            // cancelled token does not stop the request, unlike the library, which passes it on to
            // the HTTP call.
            if (targetMethod!.Name == "GetForAppAsync" && args!.Length == 3)
            {
                return typeof(DownstreamApi).GetMethod(nameof(GetAsync), BindingFlags.NonPublic | BindingFlags.Instance)!
                    .MakeGenericMethod(targetMethod.GetGenericArguments())
                    .Invoke(this, new object?[] { args[0], args[1] });
            }
            if (targetMethod.Name == "PostForAppAsync" && args!.Length == 4 && targetMethod.ReturnType == typeof(Task))
            {
                return SendAsync(HttpMethod.Post, (string?)args[0], args[1], args[2] as Action<DownstreamApiOptionsReadOnlyHttpMethod>);
            }
            throw new NotSupportedException(targetMethod.Name + " is not part of this stand-in.");
        }

        private async Task<TOutput?> GetAsync<TOutput>(string? serviceName, Action<DownstreamApiOptionsReadOnlyHttpMethod>? optionsOverride)
        {
            var response = await SendAsync(HttpMethod.Get, serviceName, null, optionsOverride);
            return await response.Content.ReadFromJsonAsync<TOutput>();
        }

        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string? serviceName, object? input, Action<DownstreamApiOptionsReadOnlyHttpMethod>? optionsOverride)
        {
            var named = Services.GetRequiredService<IOptionsMonitor<DownstreamApiOptions>>().Get(serviceName);
            var options = new DownstreamApiOptionsReadOnlyHttpMethod(named, method.Method);
            optionsOverride?.Invoke(options);

            using var request = new HttpRequestMessage(method, options.BaseUrl + options.RelativePath);
            string authorization = await Services.GetRequiredService<IAuthorizationHeaderProvider>()
                .CreateAuthorizationHeaderForAppAsync(options.Scopes!.First());
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
            if (input != null)
            {
                request.Content = JsonContent.Create(input, input.GetType());
            }

            var response = await Client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return response;
        }
    }
}
