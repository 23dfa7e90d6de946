// Stand-in of the host's plug-in API: a plain in-memory host (not the real front end) that holds
// payment types and orders in lists, keeps and prints the warnings and notifications it is sent,
// and has a call for each notification so that stubs/FrontHost and the tests can raise it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.UI;

namespace Resto.Front.Api.V5.InMemory
{
    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public PaymentType Type { get; set; }
        public decimal Sum { get; set; }
        IPaymentType IPaymentItem.Type => Type;
    }

    public class Category : IProductCategory
    {
        public string Name { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public Category Category { get; set; }
        IProductCategory IProduct.Category => Category;
    }

    public class Modifier : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Product Product { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal ResultSum { get; set; }
        public decimal? TaxPercent { get; set; }
        IProduct IOrderModifierItem.Product => Product;
    }

    public class ProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public Product Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal Price { get; set; }
        public decimal ResultSum { get; set; }
        public decimal? TaxPercent { get; set; }
        public List<Modifier> Modifiers { get; set; } = new List<Modifier>();
        IProduct IOrderProductItem.Product => Product;
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => Modifiers;
    }

    public class Component : IOrderCompoundItemComponent
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Product Product { get; set; }
        public decimal Price { get; set; }
        public decimal? TaxPercent { get; set; }
        public List<Modifier> Modifiers { get; set; } = new List<Modifier>();
        IProduct IOrderCompoundItemComponent.Product => Product;
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    public class CompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public decimal Amount { get; set; } = 1;
        public Component PrimaryComponent { get; set; }
        public Component SecondaryComponent { get; set; }
        public List<Modifier> CommonModifiers { get; set; } = new List<Modifier>();
        IOrderCompoundItemComponent IOrderCompoundItem.PrimaryComponent => PrimaryComponent;
        IOrderCompoundItemComponent IOrderCompoundItem.SecondaryComponent => SecondaryComponent;
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public decimal FullSum { get; set; }
        public decimal ResultSum { get; set; }
        public List<ProductItem> Products { get; set; } = new List<ProductItem>();
        public List<CompoundItem> Compounds { get; set; } = new List<CompoundItem>();
        public List<PaymentItem> Payments { get; set; } = new List<PaymentItem>();
        IReadOnlyList<IOrderItem> IOrder.Items => Products.Concat<IOrderItem>(Compounds).ToList();
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments.ToList();
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
    }

    public class InMemoryHost : IOperationService, INotificationService, IPluginIntegrationService, ILog
    {
        private readonly string dataFolder;
        private readonly List<Delegate> handlers = new List<Delegate>();
        private readonly Observers<IOrder> orderChanged = new Observers<IOrder>();
        private readonly Observers<IOrder> orderBillCancelled = new Observers<IOrder>();

        public InMemoryHost(string dataFolder)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(this.dataFolder);
        }

        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<Order> Orders { get; } = new List<Order>();
        public List<string> Warnings { get; } = new List<string>();
        public List<string> NotificationMessages { get; } = new List<string>();

        /// <summary>Makes this host the one that PluginContext hands to plug-ins.</summary>
        public void Install()
        {
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
        }

        public Order FindOrder(int number) => Orders.FirstOrDefault(o => o.Number == number);

        // The host's notifications, raised for one order.

        public BillCheque PrintBillCheque(Order order) =>
            Handlers<Func<Guid, BillCheque>>().Select(h => h(order.Id)).LastOrDefault(c => c != null);

        /// <summary>The host's own close: the cash cheque is printed, then the order is closed.</summary>
        public void CloseOrder(Order order)
        {
            Handlers<Func<Guid, CashCheque>>().ForEach(h => h(order.Id));
            order.Status = OrderStatus.Closed;
            orderChanged.Raise(order);
        }

        public void NavigateToPaymentScreen(Order order) =>
            Handlers<Action<IOrder, IOperationService, IProgressBar>>().ForEach(h => h(order, this, null));

        public void CancelBill(Order order) => orderBillCancelled.Raise(order);

        public void DeleteOrder(Order order)
        {
            order.Status = OrderStatus.Deleted;
            orderChanged.Raise(order);
        }

        public void OpenCafeSession() =>
            Handlers<Action<IOperationService, IProgressBar>>().ForEach(h => h(this, null));

        private List<T> Handlers<T>()
        {
            lock (handlers)
                return handlers.OfType<T>().ToList();
        }

        // INotificationService

        public IObservable<IOrder> OrderChanged => orderChanged;
        public IObservable<IOrder> OrderBillCancelled => orderBillCancelled;

        public IDisposable AddHandler(Delegate handler)
        {
            lock (handlers)
                handlers.Add(handler);
            return new Subscription(() => { lock (handlers) handlers.Remove(handler); });
        }

        // IOperationService

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;

        public IOrder GetOrderById(Guid orderId) =>
            TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found");

        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);

        public void AddWarningMessage(string message, string source)
        {
            lock (Warnings)
                Warnings.Add(message);
            Console.WriteLine($"[warning] {source}: {message}");
        }

        public void AddNotificationMessage(string message, string source, TimeSpan duration)
        {
            lock (NotificationMessages)
                NotificationMessages.Add(message);
            Console.WriteLine($"[notification] {source}: {message}");
        }

        public IEditSession CreateEditSession() => new EditSession();

        public ICredentials AuthenticateByPin(string pin) => new Credentials();

        public void SubmitChanges(ICredentials credentials, IEditSession session)
        {
            foreach (var change in ((EditSession)session).Changes)
                change();
        }

        // IPluginIntegrationService

        public string GetDataStorageDirectoryPath() => dataFolder;

        // ILog: the log goes to standard error.

        public void Info(string message) => Console.Error.WriteLine(message);
        public void InfoFormat(string format, params object[] args) => Console.Error.WriteLine(format, args);
        public void Error(string message) => Console.Error.WriteLine("ERROR " + message);

        private sealed class Credentials : ICredentials
        {
        }

        /// <summary>Records the changes; SubmitChanges applies them to the orders' payments.</summary>
        private sealed class EditSession : IEditSession
        {
            public List<Action> Changes { get; } = new List<Action>();

            public void AddExternalPaymentItem(decimal sum, bool isProcessed, object additionalData, IPaymentType paymentType, IOrder order)
            {
                var type = new PaymentType { Id = paymentType.Id, Name = paymentType.Name };
                Changes.Add(() => ((Order)order).Payments.Add(new PaymentItem { Type = type, Sum = sum }));
            }

            public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order) =>
                Changes.Add(() => ((PaymentItem)paymentItem).Sum = sum);

            public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order) =>
                Changes.Add(() => ((Order)order).Payments.Remove((PaymentItem)paymentItem));
        }
    }

    internal sealed class Observers<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> observers = new List<IObserver<T>>();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (observers)
                observers.Add(observer);
            return new Subscription(() => { lock (observers) observers.Remove(observer); });
        }

        public void Raise(T value)
        {
            List<IObserver<T>> current;
            lock (observers)
                current = observers.ToList();
            current.ForEach(o => o.OnNext(value));
        }
    }

    internal sealed class Subscription : IDisposable
    {
        private readonly Action unsubscribe;

        public Subscription(Action unsubscribe)
        {
            this.unsubscribe = unsubscribe;
        }

        public void Dispose() => unsubscribe();
    }
}
