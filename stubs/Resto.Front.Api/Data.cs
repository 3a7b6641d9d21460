// Stand-in for the iikoFront plug-in API (Resto.Front.Api, shipped with iikoFront only): the data types the plug-in reads.
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }
    public interface IUser { Guid Id { get; } string Name { get; } }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale { Guid Id { get; } }
    public interface ITerminal { Guid Id { get; } string Name { get; } }
}

namespace Resto.Front.Api.Data.Search
{
    public enum SearchType { Equals, Contains }
    public enum ClientFields { Phone, CardNumber, Name, Email }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IContact { string Value { get; } bool IsMain { get; } }
    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        string CardNumber { get; }
        IReadOnlyList<IContact> Phones { get; }
        IReadOnlyList<IContact> Emails { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType { Guid Id { get; } string Name { get; } }
    public interface IPaymentItem { Guid Id { get; } IPaymentType Type { get; } decimal Sum { get; } bool IsExternal { get; } }
    public interface IPaymentDataContext { }

    public class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public interface INamed { string Name { get; } string Description { get; } }
    public interface IOrderItem { Guid Id { get; } decimal ResultSum { get; } }
    public interface IOrderModifierItem : IOrderItem { INamed Product { get; } decimal Amount { get; } }
    public interface IOrderProductItem : IOrderItem
    {
        INamed Product { get; }
        decimal Amount { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }
    public interface IOrderCompoundItemComponent : IOrderItem { INamed Product { get; } IReadOnlyList<IOrderModifierItem> Modifiers { get; } }
    public interface IOrderCompoundItem : IOrderItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }
    public interface IOrderServiceItem : IOrderItem { INamed Service { get; } }

    /// <summary>
    /// iikoFront's order has many more members, such as its waiter, tables and guests, than the few
    /// given in this stub.
    /// </summary>
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
    }

    public interface IDeliveryOrder : IOrder { Guid DeliveryId { get; } }
}
