// Stand-in for the iiko Front host: an in-memory till that loads the plug-in for the example and the
// tests. It keeps the menu, payment types, orders and deliveries, answers the plug-in's calls on
// PluginContext, and raises the host's events when the caller changes an order, a delivery or the shift.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.V6;
using Resto.Front.Api.V6.Data.Assortment;
using Resto.Front.Api.V6.Data.Brd;
using Resto.Front.Api.V6.Data.Organization;
using Resto.Front.Api.V6.Data.Orders;
using Resto.Front.Api.V6.Data.Payments;
using Resto.Front.Api.V6.Data.Security;
using Resto.Front.Api.V6.Editors;
using Resto.Front.Api.V6.UI;

namespace Resto.Front.StandIn
{
    public sealed class Till : IOperationService, INotificationService, IIntegrationService, ILog, ICredentials
    {
        public readonly List<ProductGroup> Groups = new List<ProductGroup>();
        public readonly List<Product> Products = new List<Product>();
        public readonly List<PaymentType> PaymentTypes = new List<PaymentType>();
        public readonly List<Order> Orders = new List<Order>();
        public readonly Dictionary<string, IExternalPaymentProcessor> PaymentSystems = new Dictionary<string, IExternalPaymentProcessor>();
        public readonly List<Button> Buttons = new List<Button>();
        public readonly List<string> Notices = new List<string>();
        public readonly List<string> Warnings = new List<string>();
        public readonly List<string> LogLines = new List<string>();

        private readonly Subject<IOrder> _orderChanged = new Subject<IOrder>();
        private readonly Subject<IDelivery> _deliveryChanged = new Subject<IDelivery>();
        private readonly List<Action<IReceiptPrinter, IViewManager>> _sessionClosing = new List<Action<IReceiptPrinter, IViewManager>>();
        private readonly List<Action<IReceiptPrinter, IViewManager>> _sessionOpening = new List<Action<IReceiptPrinter, IViewManager>>();
        private readonly List<Action<IOrder, IPointOfSale, IOperationService, IViewManager>> _paymentScreen = new List<Action<IOrder, IPointOfSale, IOperationService, IViewManager>>();

        /// <summary>Becomes the host of PluginContext; a plug-in created afterwards talks to this till.</summary>
        public Till()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
        }

        public ProductGroup AddGroup(string name, ProductGroup parent = null)
        {
            var group = new ProductGroup(this, Guid.NewGuid(), name, parent);
            Groups.Add(group);
            return group;
        }

        public Product AddProduct(string name, decimal price, ProductGroup group, bool active = true)
        {
            var product = new Product { Id = Guid.NewGuid(), Name = name, Price = price, Group = group, IsActive = active };
            Products.Add(product);
            return product;
        }

        public PaymentType AddPaymentType(string name, string paymentSystemKey)
        {
            var type = new PaymentType { Id = Guid.NewGuid(), Name = name, PaymentSystemKey = paymentSystemKey };
            PaymentTypes.Add(type);
            return type;
        }

        public Order OpenOrder(params (Product product, decimal amount)[] lines)
        {
            var order = new Order { Id = Guid.NewGuid() };
            order.GuestList.Add(new Guest { Id = Guid.NewGuid() });
            foreach (var (product, amount) in lines)
                order.ItemList.Add(new OrderProductItem(Guid.NewGuid(), product, amount));
            Orders.Add(order);
            return order;
        }

        /// <summary>Removes an item as the cashier would, and tells the observers.</summary>
        public void RemoveItem(Order order, Guid itemId)
        {
            order.ItemList.RemoveAll(i => i.Id == itemId);
            _orderChanged.OnNext(order);
        }

        public void SetStatus(Order order, OrderStatus status)
        {
            order.Status = status;
            _orderChanged.OnNext(order);
        }

        public void SetStatus(Delivery delivery, DeliveryStatus status)
        {
            delivery.Status = status;
            _deliveryChanged.OnNext(delivery);
        }

        /// <summary>
        /// Handlers get null for both the receipt printer and the view manager in this stub,
        /// whereas the real front passes its own objects for them.
        /// </summary>
        public void CloseShift() => _sessionClosing.ToList().ForEach(handler => handler(null, null));

        /// <summary>
        /// The point of sale and the view manager reach the handlers as null here, unlike in the
        /// real front, which supplies both.
        /// </summary>
        public void OpenPaymentScreen(Order order) => _paymentScreen.ToList().ForEach(handler => handler(order, null, this, null));

        /// <summary>
        /// The button callback gets null for the view manager and the printer, unlike in the real
        /// front, which passes its own.
        /// </summary>
        public void Press(string caption) => Buttons.Single(b => b.Caption == caption).Callback(null, null);

        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentSystem)
        {
            PaymentSystems.Add(paymentSystem.PaymentSystemKey, paymentSystem);
            return Disposable.Create(() => PaymentSystems.Remove(paymentSystem.PaymentSystemKey));
        }

        public IEnumerable<IPaymentType> GetActivePaymentTypes(IExternalPaymentProcessor paymentSystem) =>
            PaymentTypes.Where(t => t.PaymentSystemKey == paymentSystem.PaymentSystemKey);

        public void AddNotificationMessage(string message, string source) => Notices.Add(source + ": " + message);

        public void AddWarningMessage(string message, string source) => Warnings.Add(source + ": " + message);

        public IEnumerable<IProductGroup> GetProductGroups() => Groups;

        public IEnumerable<IProduct> GetActiveProducts() => Products.Where(p => p.IsActive);

        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);

        public ICredentials GetCredentials() => this;

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            foreach (var change in ((EditSession)editSession).Changes)
            {
                change();
            }
        }

        public void ChangePaymentItemSum(decimal sum, decimal sumForCheque, decimal sumToPay, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            ((PaymentItem)paymentItem).Sum = sum;
            _orderChanged.OnNext(order);
        }

        public IPaymentItem AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials)
        {
            var item = new PaymentItem { Id = Guid.NewGuid(), Type = paymentType, Sum = sum };
            ((Order)order).PaymentList.Add(item);
            _orderChanged.OnNext(order);
            return item;
        }

        public IObservable<IOrder> OrderChanged => _orderChanged;

        public IObservable<IDelivery> DeliveryChanged => _deliveryChanged;

        public IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IViewManager> handler) => Subscribe(_sessionClosing, handler);

        public IDisposable SubscribeOnCafeSessionOpening(Action<IReceiptPrinter, IViewManager> handler) => Subscribe(_sessionOpening, handler);

        public IDisposable SubscribeOnNavigatingToPaymentScreen(Action<IOrder, IPointOfSale, IOperationService, IViewManager> handler) => Subscribe(_paymentScreen, handler);

        public IDisposable AddButton(Button button) => Subscribe(Buttons, button);

        private static IDisposable Subscribe<T>(List<T> list, T item)
        {
            list.Add(item);
            return Disposable.Create(() => list.Remove(item));
        }

        public void Info(string message) => Write("INFO  " + message);

        public void Error(string message) => Write("ERROR " + message);

        public void Error(string message, Exception exception) => Write("ERROR " + message + " " + exception);

        private void Write(string line)
        {
            lock (LogLines)
            {
                LogLines.Add(line);
                Console.WriteLine(line);
            }
        }

        private sealed class EditSession : IEditSession
        {
            public readonly List<Action> Changes = new List<Action>();

            public void AddOrderProductItem(Guid itemId, decimal amount, IProduct product, IOrder order, IOrderGuestItem guest) =>
                Changes.Add(() => ((Order)order).ItemList.Add(new OrderProductItem(itemId, product, amount)));
        }
    }

    public sealed class ProductGroup : IProductGroup
    {
        private readonly Till _till;

        internal ProductGroup(Till till, Guid id, string name, ProductGroup parent)
        {
            _till = till;
            Id = id;
            Name = name;
            Parent = parent;
        }

        public Guid Id { get; }
        public string Name { get; set; }
        public ProductGroup Parent { get; }

        public IProductGroup TryGetParent(IOperationService operations) => Parent;

        public IEnumerable<IProductGroup> TryGetChildGroups(IOperationService operations) => _till.Groups.Where(g => g.Parent == this);
    }

    public sealed class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public ProductGroup Group { get; set; }
        public bool IsActive { get; set; }

        public IProductGroup TryGetParent(IOperationService operations) => Group;
    }

    public sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; }
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    public sealed class Guest : IOrderGuestItem
    {
        public Guid Id { get; set; }
    }

    public sealed class OrderProductItem : IOrderProductItem
    {
        public OrderProductItem(Guid id, IProduct product, decimal amount)
        {
            Id = id;
            Product = product;
            Amount = amount;
        }

        public Guid Id { get; }
        public IProduct Product { get; }
        public decimal Amount { get; }
        public decimal ResultSum => Product.Price * Amount;
    }

    public class Order : IOrder
    {
        public readonly List<Guest> GuestList = new List<Guest>();
        public readonly List<OrderProductItem> ItemList = new List<OrderProductItem>();
        public readonly List<PaymentItem> PaymentList = new List<PaymentItem>();

        public Guid Id { get; set; }
        public OrderStatus Status { get; set; }
        public decimal ResultSum => ItemList.Sum(i => i.ResultSum);
        public IReadOnlyList<IOrderGuestItem> Guests => GuestList;
        public IReadOnlyList<IOrderProductItem> Items => ItemList;
        public IReadOnlyList<IPaymentItem> Payments => PaymentList;
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder
    {
    }

    public sealed class Delivery : IDelivery
    {
        public Guid Id { get; set; }
        public Guid? SourceId { get; set; }
        public DeliveryStatus Status { get; set; }
    }
}
