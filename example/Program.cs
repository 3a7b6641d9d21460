// Does iikoFront's part and no more: a host with one order and the QuickPay payment type, the Yandex Pay
// replacement with one wallet, the plug-in's settings pointing at it, then the cashier's scan and payment screen.
using Newtonsoft.Json;
using Resto.Front.Api.Host;
using YandexPay;
using ZallaTix.Sdk;
using ZallaTix.Sdk.Models;
using ZallaTix.Sdk.Processors;

const string Wallet = "YAQR-example-wallet";
var host = new FrontHost();
host.PaymentTypes.Add(new PaymentType { Name = "Yandex QuickPay", PaymentSystemKey = YPayPaymentProcessor.Key });
var order = host.AddOrder(new Order { Items = { new ProductItem { Product = new Named("Кофе"), ResultSum = 150m } } });

using var server = new YandexPayServer("api-key", "user-token", "auth-token", "software-auth");
server.Start();
server.AddWallet(Wallet, 1000m);
var settings = new YPayConfiguration
{
    Server = server.BaseUrl, AuthorizationToken = "auth-token", SoftwareAuthorization = "software-auth",
    ApiV1 = new ApiV1Configuration { ApiKey = "api-key", UserToken = "user-token", Server = server.BaseUrl }
};
File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(ZallaTixPlugin).Assembly.Location), ZallaTixPlugin.ConfigurationFileName),
    JsonConvert.SerializeObject(settings, Formatting.Indented));

try
{
    using var plugin = new ZallaTixPlugin();
    host.OpenOrder(order);
    Console.WriteLine($"Scan {Wallet}: handled = {host.ScanBarcodeInOrderEdit(Wallet)}");
    host.NavigateToPaymentScreen();
    foreach (var payment in order.Payments)
        Console.WriteLine($"Order {order.Number}: {payment.Type.Name} {payment.Sum}");
    return 0;
}
catch (Exception exception)
{
    Console.WriteLine($"The plug-in did not start: {exception.GetBaseException().Message}");
    return 1;
}
