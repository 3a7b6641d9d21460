/*
 * Ninject module that wires the generic HTTP client stack: options, JSON settings, serializer,
 * client factory and the logging handler. Both public properties must be set before the kernel
 * loads the module, and JsonConvertOptions is read only when it is first resolved.
 */
using System.Net.Http;
using Clients.General.HttpClient;
using Clients.General.HttpClient.Interfaces;
using Clients.General.HttpClient.Models.Configurations;
using Ninject;
using Ninject.Extensions.Factory;
using Ninject.Modules;
using Newtonsoft.Json;
using ZallaTix.Sdk.DelegatingHandlers;

namespace ZallaTix.Sdk.DependencyInjection.Ninject
{
    public class NinjectHttpClientModule : NinjectModule
    {
        public HttpClientOptions HttpClientOptions { get; set; }

        public JsonConvertOptions JsonConvertOptions { get; set; }

        public override void Load()
        {
            // With no options supplied, this module adds no HttpClientOptions binding.
            if (HttpClientOptions != null)
            {
                Bind<HttpClientOptions>().ToConstant(HttpClientOptions);
            }

            // Because of singleton scope the lambda runs once, at first resolution. The default
            // omits indentation and null-valued properties.
            Bind<JsonConvertOptions>().ToMethod(_ => JsonConvertOptions ?? new JsonConvertOptions
                                                   {
                                                       Formatting = Formatting.None,
                                                       NullValueHandling = NullValueHandling.Ignore,
                                                   })
                                      .InSingletonScope();
            Bind<IGenericHttpClientFactory>().ToFactory();

            Bind<IGenericHttpClient>().To<GenericHttpClient>().InTransientScope();

            Bind<ISerializeService>().To<SerializeService>().InTransientScope();

            // Adapts the generated factory to the IGenericHttpClient.Factory delegate. This
            // binding has no scope, so it is transient and each resolution fetches the factory
            // from the kernel again.
            Bind<IGenericHttpClient.Factory>()
                .ToMethod(ctx => {
                              var factory = ctx.Kernel.Get<IGenericHttpClientFactory>();
                              return options => factory.Create(options);
                          });
            
            // Each resolution builds a new handler with its own HttpClientHandler.
            Bind<LoggerMessageHandler>().ToSelf().InTransientScope();
        }
    }
}
