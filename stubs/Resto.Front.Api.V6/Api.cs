// Stand-in for the iiko Front API V6 (Resto.Front.Api.V6), which no registry serves. It holds only
// the types and members that the plug-in calls; Till.cs plays the host behind them.
using System;
using System.Collections.Generic;
using Resto.Front.Api.V6.Data.Assortment;
using Resto.Front.Api.V6.Data.Brd;
using Resto.Front.Api.V6.Data.Organization;
using Resto.Front.Api.V6.Data.Orders;
using Resto.Front.Api.V6.Data.Payments;
using Resto.Front.Api.V6.Data.Security;
using Resto.Front.Api.V6.Editors;
using Resto.Front.Api.V6.UI;

namespace Resto.Front.Api.V6
{
    /// <summary>The class the host creates; disposing it unloads the plug-in.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static ILog Log { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IReceiptPrinter
    {
    }

    public interface IPaymentDataContext
    {
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentSystem);
        IEnumerable<IPaymentType> GetActivePaymentTypes(IExternalPaymentProcessor paymentSystem);
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        IEnumerable<IProductGroup> GetProductGroups();
        IEnumerable<IProduct> GetActiveProducts();
        IOrder TryGetOrderById(Guid orderId);
        ICredentials GetCredentials();
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        void ChangePaymentItemSum(decimal sum, decimal sumForCheque, decimal sumToPay, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        IPaymentItem AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials);
    }

    public interface INotificationService
    {
        IObservable<IOrder> OrderChanged { get; }
        IObservable<IDelivery> DeliveryChanged { get; }
        IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IViewManager> handler);
        IDisposable SubscribeOnCafeSessionOpening(Action<IReceiptPrinter, IViewManager> handler);
        IDisposable SubscribeOnNavigatingToPaymentScreen(Action<IOrder, IPointOfSale, IOperationService, IViewManager> handler);
    }

    public interface IIntegrationService
    {
        IDisposable AddButton(Button button);
    }

    public interface IExternalPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, Guid orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.V6.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException() { }
        public PaymentActionFailedException(string message) : base(message) { }
    }

    public class PaymentActionCancelledException : Exception
    {
    }
}

namespace Resto.Front.Api.V6.UI
{
    public interface IViewManager
    {
    }

    public class Button
    {
        public Button(string caption, Action<IViewManager, IReceiptPrinter> callback)
        {
            Caption = caption;
            Callback = callback;
        }

        public string Caption { get; }
        public Action<IViewManager, IReceiptPrinter> Callback { get; }
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnablePhone { get; set; }
        public string TabTitlePhone { get; set; }
        public bool EnableCardSlider { get; set; }
    }
}

namespace Resto.Front.Api.V6.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.V6.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.V6.Data.Assortment
{
    public interface IProductGroup
    {
        Guid Id { get; }
        string Name { get; }
        IProductGroup TryGetParent(IOperationService operations);
        IEnumerable<IProductGroup> TryGetChildGroups(IOperationService operations);
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        decimal Price { get; }
        IProductGroup TryGetParent(IOperationService operations);
    }
}

namespace Resto.Front.Api.V6.Data.Payments
{
    public interface IPaymentType
    {
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
    }
}

namespace Resto.Front.Api.V6.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public interface IOrder
    {
        Guid Id { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IOrderProductItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }

    public interface IOrderGuestItem
    {
    }

    public interface IOrderProductItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
    }
}

namespace Resto.Front.Api.V6.Data.Brd
{
    public enum DeliveryStatus
    {
        New,
        Closed,
        Cancelled
    }

    public interface IDelivery
    {
        Guid Id { get; }
        Guid? SourceId { get; }
        DeliveryStatus Status { get; }
    }
}

namespace Resto.Front.Api.V6.Editors
{
    public interface IEditSession
    {
        void AddOrderProductItem(Guid itemId, decimal amount, IProduct product, IOrder order, IOrderGuestItem guest);
    }

    public interface IPaymentItemAdditionalData
    {
    }
}

namespace Resto.Front.Api.V6.Editors.Stubs
{
    public class ExternalPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
    }
}

namespace Resto.Framework.Common
{
    /// <summary>Runs the action on the calling thread: the stand-in till has no UI thread.</summary>
    public static class UiDispatcher
    {
        public static void Execute(Action action) => action();
        public static T Execute<T>(Func<T> func) => func();
    }
}
