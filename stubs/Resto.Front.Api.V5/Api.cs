// Stand-in of the host's plug-in API: only the types and members that the plug-in in src/ calls,
// written from those calls. The host itself is not rebuilt; InMemoryHost.cs plays it.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.UI;

namespace Resto.Front.Api.V5
{
    /// <summary>The services the host hands to its plug-ins; set by whoever plays the host.</summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IPluginIntegrationService Integration { get; set; }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Error(string message);
    }

    public interface IPluginIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface ICredentials
    {
    }

    public interface IEditSession
    {
        void AddExternalPaymentItem(decimal sum, bool isProcessed, object additionalData, IPaymentType paymentType, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order);
    }

    public interface IOperationService
    {
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IOrder GetOrderById(Guid orderId);
        /// <summary>Null when there is no such order.</summary>
        IOrder TryGetOrderById(Guid orderId);
        void AddWarningMessage(string message, string source);
        void AddNotificationMessage(string message, string source, TimeSpan duration);
        IEditSession CreateEditSession();
        ICredentials AuthenticateByPin(string pin);
        void SubmitChanges(ICredentials credentials, IEditSession session);
    }

    /// <summary>
    /// The host's notifications. Handlers of the host's own events are added through the extension
    /// methods in Resto.Front.Api.V5.Extensions; each returned IDisposable unsubscribes.
    /// </summary>
    public interface INotificationService
    {
        IObservable<IOrder> OrderChanged { get; }
        IObservable<IOrder> OrderBillCancelled { get; }
        IDisposable AddHandler(Delegate handler);
    }
}

namespace Resto.Front.Api.V5.Attributes
{
    /// <summary>Names the licence module of a plug-in. Only an attribute: nothing here reads it.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.V5.Extensions
{
    using Resto.Front.Api.V5.Data.Cheques;

    public static class NotificationServiceExtensions
    {
        /// <summary>The handler's result is printed on the guest bill; null adds nothing.</summary>
        public static IDisposable SubscribeOnBillChequePrinting(this INotificationService service, Func<Guid, BillCheque> handler)
            => service.AddHandler(handler);

        public static IDisposable SubscribeOnCashChequePrinting(this INotificationService service, Func<Guid, CashCheque> handler)
            => service.AddHandler(handler);

        public static IDisposable SubscribeOnCafeSessionOpening(this INotificationService service, Action<IOperationService, IProgressBar> handler)
            => service.AddHandler(handler);

        public static IDisposable SubscribeOnNavigatingToPaymentScreen(this INotificationService service, Action<IOrder, IOperationService, IProgressBar> handler)
            => service.AddHandler(handler);
    }
}

namespace Resto.Front.Api.V5.UI
{
    public interface IProgressBar
    {
    }
}

namespace Resto.Front.Api.V5.Data.Cheques
{
    public class BillCheque
    {
        /// <summary>Printed right after the bill's header.</summary>
        public XElement AfterHeader { get; set; }
    }

    public class CashCheque
    {
    }
}

namespace Resto.Front.Api.V5.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
    }
}

namespace Resto.Front.Api.V5.Data.Orders
{
    using Resto.Front.Api.V5.Data.Payments;

    public enum OrderStatus
    {
        NotClosed,
        Closed,
        Deleted
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }

    public interface IProductCategory
    {
        string Name { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        IProductCategory Category { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal? TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }
}
