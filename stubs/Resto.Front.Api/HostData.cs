// Stand-in for iikoFront itself: the host's own records behind the API's data interfaces.
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Host
{
    /// <summary>
    /// Plain mutable records behind the host's data interfaces: Order sums each item's ResultSum
    /// plus its modifiers, where a compound item counts its common, primary and secondary modifiers
    /// on top of its two components, and a missing secondary component adds nothing.
    /// </summary>
    public class Credentials : ICredentials { }

    public class User : IUser { public Guid Id { get; set; } = Guid.NewGuid(); public string Name { get; set; } }

    public class Terminal : ITerminal, IPointOfSale { public Guid Id { get; set; } = Guid.NewGuid(); public string Name { get; set; } }

    public class Contact : IContact
    {
        public Contact(string value, bool isMain = true) { Value = value; IsMain = isMain; }
        public string Value { get; }
        public bool IsMain { get; }
    }

    public class Client : IClient
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string CardNumber { get; set; }
        public List<Contact> Phones { get; } = new();
        public List<Contact> Emails { get; } = new();
        IReadOnlyList<IContact> IClient.Phones => Phones;
        IReadOnlyList<IContact> IClient.Emails => Emails;
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        /// <summary>Key of the payment system an external type belongs to; null for the host's own types.</summary>
        public string PaymentSystemKey { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public bool IsExternal { get; set; }
        public ExternalPaymentItemAdditionalData AdditionalData { get; set; }
    }

    public class Named : INamed
    {
        public Named(string name, string description = null) { Name = name; Description = description; }
        public string Name { get; }
        public string Description { get; }
    }

    public class ModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public INamed Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal ResultSum { get; set; }
    }

    public class ProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public INamed Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal ResultSum { get; set; }
        public List<ModifierItem> Modifiers { get; } = new();
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => Modifiers;
    }

    public class CompoundComponent : IOrderCompoundItemComponent
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public INamed Product { get; set; }
        public decimal ResultSum { get; set; }
        public List<ModifierItem> Modifiers { get; } = new();
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    public class CompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public decimal Amount { get; set; } = 1;
        public CompoundComponent PrimaryComponent { get; set; }
        public CompoundComponent SecondaryComponent { get; set; }
        public List<ModifierItem> CommonModifiers { get; } = new();
        public decimal ResultSum => PrimaryComponent.ResultSum + (SecondaryComponent?.ResultSum ?? 0);
        IOrderCompoundItemComponent IOrderCompoundItem.PrimaryComponent => PrimaryComponent;
        IOrderCompoundItemComponent IOrderCompoundItem.SecondaryComponent => SecondaryComponent;
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
    }

    public class ServiceItem : IOrderServiceItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public INamed Service { get; set; }
        public decimal ResultSum { get; set; }
    }

    public class Order : IOrder
    {
        internal readonly List<PaymentItem> PaymentList = new();
        public readonly List<Guid> Customers = new();
        internal readonly Dictionary<string, string> ExternalData = new();

        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public List<IOrderItem> Items { get; } = new();
        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        // Snapshots, as the host hands out: a caller may change the order while it walks them.
        public IReadOnlyList<IPaymentItem> Payments => PaymentList.ToArray();
        public IReadOnlyList<Guid> CustomerIds => Customers.ToArray();

        public decimal ResultSum => Items.Sum(item => item.ResultSum + item switch
        {
            ProductItem p => p.Modifiers.Sum(m => m.ResultSum),
            CompoundItem c => c.CommonModifiers.Concat(c.PrimaryComponent.Modifiers)
                .Concat(c.SecondaryComponent?.Modifiers ?? new()).Sum(m => m.ResultSum),
            _ => 0m
        });
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public Guid DeliveryId { get; set; } = Guid.NewGuid();
    }
}
