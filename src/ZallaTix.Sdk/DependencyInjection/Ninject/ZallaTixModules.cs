/*
 * Ninject bindings for the YPay clients and payment services. Only PendingRefundStore is a
 * singleton, so every consumer shares one store; the rest are transient by Ninject default.
 */
using Ninject.Modules;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Services;

namespace ZallaTix.Sdk.DependencyInjection.Ninject
{
    public class ZallaTixModules : NinjectModule
    {
        public override void Load()
        {
            Bind<YPayCashRegisterClient>().ToSelf();
            Bind<YPayV1Client>().ToSelf();
            Bind<IYPayClient>().To<YPayClientService>();
            Bind<PendingRefundStore>().ToSelf().InSingletonScope();

            Bind<IYPayPayment>().To<YPayPayment>();
            Bind<IYPayService>().To<YPayService>();
        }
    }
}
