/*
 * Wraps app-only authenticated calls to a web API whose four endpoints are registered by name from
 * configuration sections. The first instance builds a static service provider, and every later
 * instance resolves its IDownstreamApi from that same provider. Each public call first checks its
 * input, then appends query-string parameters to the configured relative path. It then blocks on
 * the async call, so failures surface as exceptions from Result or Wait.
 */
using Alloantibody_Exchange_ETL_Helpers.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Abstractions;
using Microsoft.Identity.Web;
using System.Runtime.CompilerServices;

namespace Alloantibody_Exchange_ETL_Helpers
{
    public class APIHelper
    {
        IDownstreamApi? api;
        // TokenAcquirerFactory.Build() may run only once per process, so every APIHelper shares
        // the first one's services.
        static IServiceProvider? serviceProvider;

        internal APIHelper()
        {
            // Registration runs only while the static provider is null, so the configuration read
            // by the first instance applies to all later ones.
            if (serviceProvider == null)
            {
                TokenAcquirerFactory tokenAcquirerFactory = TokenAcquirerFactory.GetDefaultInstance("AzureAd");

                tokenAcquirerFactory.Services.AddLogging(loggingBuilder => loggingBuilder.SetMinimumLevel(LogLevel.Warning).AddConsole());

                // Each name binds one configuration section, and the methods below choose their
                // endpoint by passing that name.
                tokenAcquirerFactory.Services.AddDownstreamApi("MyApiQueryNames", tokenAcquirerFactory.Configuration.GetSection("ApiQueryNames"));
                tokenAcquirerFactory.Services.AddDownstreamApi("MyApiQuery", tokenAcquirerFactory.Configuration.GetSection("ApiQuery"));
                tokenAcquirerFactory.Services.AddDownstreamApi("MyApiUpload", tokenAcquirerFactory.Configuration.GetSection("ApiUpload"));
                tokenAcquirerFactory.Services.AddDownstreamApi("MyApiFindMySiteId", tokenAcquirerFactory.Configuration.GetSection("ApiFindMySiteId"));

                serviceProvider = tokenAcquirerFactory.Build();
            }

            api = serviceProvider.GetRequiredService<IDownstreamApi>();
        }

        internal List<string> QueryNames(string siteId)
        {
            // The check only requires that the text parse as Int32, for example "12" passes and
            // "12a" throws before any request is sent.
            if(!Int32.TryParse(siteId, out _))
            {
                throw new Exception($"Error: 'siteId' is not an integer: {siteId}.");
            }

            return api.GetForAppAsync<List<string>>("MyApiQueryNames", options =>
            {
                // The += appends to the path from configuration, so "ApiQueryNames" with siteId 12
                // requests that path plus "?siteId=12".
                options!.RelativePath += $"?siteId={siteId}";
            }).Result;
        }

        internal UploadApiQuery Query(string siteId, string queryName)
        {
            if (!Int32.TryParse(siteId, out _))
            {
                throw new Exception($"Error: 'siteId' is not an integer: {siteId}.");
            }

            return api.GetForAppAsync<UploadApiQuery>("MyApiQuery", options =>
            {
                // The queryName is appended as given, after the siteId parameter.
                options!.RelativePath += $"?siteId={siteId}&queryName={queryName}";
            }).Result;
        }

        internal bool Upload(UploadApiUpload uploadApiUpload)
        {
            // An empty upload sends nothing and returns false, and VerifyServerWrite treats that
            // false as a failure.
            if(String.IsNullOrEmpty(uploadApiUpload.Upload))
            {
                return false;
            }
            else
            {
                // A failed post throws here rather than returning false.
                api.PostForAppAsync("MyApiUpload", uploadApiUpload).Wait();
                return true;
            }
        }

        internal int FindMySiteId(string guid)
        {
            if(String.IsNullOrEmpty(guid))
            {
                return -1;
            }

            int siteId;
            // Only the first element of the returned list is parsed, and non-integer text yields
            // -1. VerifyCode treats -1 and 0 as an invalid code.
            if(Int32.TryParse(api.GetForAppAsync<List<string>>("MyApiFindMySiteId", options =>
            {
                options!.RelativePath += $"?guid={guid}";
            }).Result[0], out siteId))
            {
                return siteId;
            }

            return -1;
        }
    }
}
