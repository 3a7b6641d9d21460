/*
 * Autofac module that registers the SDK's services with their lifetimes. The device service,
 * refund store, transformer processor and refund worker are single shared instances, while the
 * clients and payment services get a new instance per dependency.
 */
using System.Reflection;
using Autofac;
using ZallaTix.Sdk.Extensions;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Services;
using ZallaTix.Sdk.Workers;

namespace ZallaTix.Sdk.DependencyInjection.Autofac
{
    /// <summary>
    /// global:: is needed because this namespace ends in Autofac, which would otherwise capture the
    /// name Autofac.Module.
    /// </summary>
    public class ZallaTixModules : global::Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterAssemblyScreens(ThisAssembly);

            builder.RegisterType<DeviceService>().As<IDeviceService>().SingleInstance();
            builder.RegisterType<YPayCashRegisterClient>().AsSelf();
            builder.RegisterType<YPayV1Client>().AsSelf();
            builder.RegisterType<YPayClientService>().As<IYPayClient>().AsSelf();
            builder.RegisterType<PendingRefundStore>().AsSelf().SingleInstance();

            builder.RegisterType<YPayService>().As<IYPayService>();
            builder.RegisterType<YPayPayment>().As<IYPayPayment>();
            builder.RegisterType<YPayViewService>().As<IYPayViewService>();

            builder.RegisterType<StringTransformer>().As<IStringTransformer>();
            // Both transformers are registered as IStringTransformer: a single resolution gets the
            // last one, while IEnumerable<IStringTransformer> gets both.
            builder.RegisterType<CpqrTransformer>().As<IStringTransformer>();
            builder.RegisterType<TransformerProcessor>().AsSelf().SingleInstance();

            builder.RegisterType<RefundWorker>().SingleInstance();
        }
    }
}
