/*
 * Connects an iiko front payment type to a loyalty service. When the cashier opens the payment
 * screen or collects data for this type, it finds or registers the guest by phone and lets them
 * spend points or pick gifts. It then registers a purchase with the service and sets the payment
 * item to the points spent plus the price of the gifts. While the service is offline, the order's
 * cart is cached in _offlineOrders, and ProcessOfflineOrders later sends it on a background task
 * and then retries the entries in _failedCache. The static caches are keyed by order id and shared
 * with the internal static helpers. BonusToPay and UnprocessedGifts carry state from the guest
 * dialogs to the step that writes the payment item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using Resto.Front.Api.V6;
using Resto.Front.Api.V6.Data.Payments;
using LormeDor.Payment.SailPlay.API.Data;
using LormeDor.Payment.SailPlay.iiko.Data;
using LormeDor.Payment.SailPlay.iiko.UI;
using LormeDor.Payment.SailPlay.SailPlay.API;
using Resto.Front.Api.V6.Data.Orders;
using Resto.Front.Api.V6.Data.Organization;
using Resto.Front.Api.V6.Data.Security;
using Resto.Front.Api.V6.Exceptions;
using Resto.Front.Api.V6.UI;
using Resto.Front.Api.V6.Data.Assortment;
using System.Threading.Tasks;
using System.Threading;
using System.Resources;
using Resto.Front.Api.V6.Editors.Stubs;
using LormeDor.Payment.SailPlay.Services;
using Resto.Front.Api.V6.Editors;
using System.Reactive.Disposables;
using Resto.Framework.Common;
using LormeDor.Payment.SailPlay.Properties;

namespace LormeDor.Payment.SailPlay.iiko
{

    using UiDispatcher = Resto.Framework.Common.UiDispatcher;

    internal class SailPlayPaymentProcessor : MarshalByRefObject, IExternalPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Returning null gives this MarshalByRefObject an unlimited remoting lease, so the proxy
        /// the front holds to it does not expire while the plugin is loaded.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        public string PaymentSystemKey { get; } = "SailPlay";

        public string PaymentSystemName { get; } = "SailPlay Api Payment";

        /// <summary>
        /// Every user-facing text is looked up here by key with the current thread culture, so
        /// popups follow the cashier's language.
        /// </summary>
        private readonly ResourceManager _rm = new ResourceManager("LormeDor.Payment.SailPlay.Resources.Resources", Assembly.GetExecutingAssembly());

        private readonly ExtendedInputDialogSettings _numberInputSettings = new ExtendedInputDialogSettings();
        private readonly ExtendedInputDialogSettings _cardInputSettings = new ExtendedInputDialogSettings();

        /// <summary>
        /// Points the guest spends on the current order. SpendBonuses and ProcessRegisteredOrder
        /// set it from cashier input. It is then overwritten with the discount the service actually
        /// granted and read when the payment item is sized. It is per instance, so collecting data
        /// and adding the payment must happen on the same processor.
        /// </summary>
        private decimal BonusToPay { get; set; }
        /// <summary>
        /// User id string and chosen gift products waiting to be issued. It is null when nothing is
        /// pending. It is set only by SpendBonuses and cleared right after the gifts are turned
        /// into order items.
        /// </summary>
        private Tuple<string, List<IProduct>> UnprocessedGifts { get; set; }

        /// <summary>
        /// Order id to status list. ProcessFailedOrders reads only the first element: true means
        /// confirm the purchase again, false means delete it along with its gifts.
        /// </summary>
        private static IOrderCache<List<bool>> _failedCache;
        /// <summary>
        /// Order id to the ids of order items added as gifts. These same ids were sent to the
        /// service when each gift was issued, so they can be used later to delete the gifts.
        /// </summary>
        private static IOrderCache<List<Guid>> _giftsCache;
        /// <summary>
        /// Order id to a cart dictionary built by ConstructCart while offline. The "user_phone" key
        /// holds the phone the cashier entered and is read back when the cart is rebuilt or sent.
        /// </summary>
        private static IOrderCache<Dictionary<string, string>> _offlineOrders;
        /// <summary>
        /// Order id to the points paid with this payment type. ProcessRegisteredOrder reads it back
        /// to check whether the order still matches the purchase on the service.
        /// </summary>
        public static IOrderCache<decimal> OrderBonusCache;

        // ReSharper disable once InconsistentNaming
        public static IPaymentType PaymentType;

        /// <summary>
        /// Static guard so only one ProcessOfflineOrders run is in flight at a time across all
        /// instances.
        /// </summary>
        private static bool Processing { get; set; }
        /// <summary>
        /// Holds the front notification subscriptions made in the constructor so that Dispose can
        /// end them all at once.
        /// </summary>
        private readonly CompositeDisposable _subscriptions;

        /// <summary>
        /// Each construction replaces PaymentType and all four static caches, so the latest
        /// instance decides which cache files every static helper uses.
        /// </summary>
        public SailPlayPaymentProcessor()
        {

            // Depends on the payment type being registered with this processor, which the
            // Operations call looks up by passing this.
            PaymentType = PluginContext.Operations.GetActivePaymentTypes(this).FirstOrDefault();
            OrderBonusCache = new OrderCache<decimal>("BonusToSpend.json");
            _failedCache = new OrderCache<List<bool>>("Failed.json");
            _giftsCache = new OrderCache<List<Guid>>("Gifts.json");
            _offlineOrders = new OrderCache<Dictionary<string, string>>("OfflineOrders.json");

            // Session open and close are only logged. The payment-screen subscription drives the
            // whole loyalty flow on navigation, independent of CollectData.
            _subscriptions = new CompositeDisposable
                             {
                                 PluginContext.Notifications.SubscribeOnCafeSessionClosing(CafeSessionClosing),
                                 PluginContext.Notifications.SubscribeOnCafeSessionOpening(CafeSessionOpening),
                                 PluginContext.Notifications.SubscribeOnNavigatingToPaymentScreen(NavigatingToPaymentScreen)
                             };

            // These dialog settings are filled here for phone entry and card swipe.
            _numberInputSettings.EnablePhone = true;
            _numberInputSettings.TabTitlePhone = Settings.Default.PaymentName;
            _cardInputSettings.EnableCardSlider = true;

            // No gifts are pending when the processor starts.
            UnprocessedGifts = null;
        }

        

        #region pos_app
        /// <summary>
        /// Online, it resolves the guest and registers or reuses a purchase, leaving BonusToPay for
        /// OnPaymentAdded. Offline, it caches the cart for a later send. Cancelling a popup throws
        /// PaymentActionCancelledException to abort the payment. A disabled service or a delivery
        /// order throws PaymentActionFailedException.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, [NotNull] IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // The online check decides between a live purchase on the service and a cart cached
            // for later.
            if (ApiClient.CheckIfOnline())
            {
                if (!ApiClient.Enabled)
                {
                    throw new PaymentActionFailedException(_rm.GetString("ErrorLoyalty", Thread.CurrentThread.CurrentCulture));
                }

                var order = GetOrderSafe(orderId);
                // Once online, any cart cached for this order during an outage is dropped, because
                // the purchase is now handled directly with the service.
                _offlineOrders.Delete(order.Id);

                if (order is IDeliveryOrder)
                    throw new PaymentActionFailedException("Данный тип оплаты нельзя применить к заказам доставки.");

                // Starts the background send of cached carts. It returns at once and does not
                // block the dialog below.
                ProcessOfflineOrders();

                // An empty result means the service holds no purchase for this order id yet, so
                // the guest has to be identified. Any other result is an earlier purchase.
                var purchase = ApiClient.PurchaseGet(order.Id);

                // Gift items are left out, so the service computes points and the maximum discount
                // only on products that were paid for.
                var orderProducts = PluginContext.Operations.GetProductsByOrder(order)
                    .Except(PluginContext.Operations.GetGiftsByOrder(order))
                    .ToList();
                string phoneInput = null;
                ApiUser userInfo = null;

                PluginContext.Log.Info("Count: " + purchase.Count);

                if (purchase.Count == 0)
                {
                    // Throws a cancellation if the cashier dismisses the phone prompt. It returns
                    // null when the service does not know the phone.
                    userInfo = FindUser(out phoneInput);
                    // An id of 0 is treated the same as no user, and either one leads to the offer
                    // to register the phone.
                    if (userInfo == null || userInfo.Id == 0)
                    {
                        bool userChose = ShowYesNoPopup(
                             _rm.GetString(
                                 "UserNotFound",
                                 Thread.CurrentThread.CurrentCulture) + _rm.GetString(
                                 "RegisterOption",
                                 Thread.CurrentThread.CurrentCulture));
                        if (userChose)
                        {
                            // Reuses the phone already typed, so the cashier is not asked for it
                            // twice.
                            userInfo = RegisterUser(phoneInput);
                        }
                        else throw new PaymentActionCancelledException();
                    }

                    if (userInfo != null && userInfo.Id != 0)
                    {
                        BonusToPay = 0;
                        // Points already covered by gifts on the order are held back. For example,
                        // 500 confirmed points with gifts worth 120 leaves 380 to spend.
                        decimal bonusCount = userInfo.Points.Confirmed - PluginContext.Operations.GetGiftsPriceSumByOrder(order);

                        // The short-circuit means the offer popup appears only when at least one
                        // whole point is available. Otherwise a purchase without points is
                        // registered.
                        if (bonusCount >= 1 && ShowYesNoPopup(
                                userInfo.FirstName + " " + userInfo.MiddleName
                                + bonusCount
                                + _rm.GetString("UseBonuses", Thread.CurrentThread.CurrentCulture)
                                + Environment.NewLine
                                + _rm.GetString("SmsAlert", Thread.CurrentThread.CurrentCulture)))
                        {
                            bool sms_success = true;
                            // With the SMS setting on, the guest must confirm the phone before
                            // spending points. The code sent by the service is returned here so
                            // the entry can be compared locally.
                            if (Properties.Settings.Default.SMS_Option && userInfo.Id != 0)
                            {
                                int code = ApiClient.VerifyUserPhone(userInfo.Phone);
                                bool done = false;
                                // Repeats until the typed code matches. Dismissing the popup, or
                                // typing something that is not a number (ShowNumericPopup returns
                                // null for both), gives up verification and leads to a purchase
                                // without points.
                                do
                                {
                                    var inputInt = ShowNumericPopup(
                                        _rm.GetString("SmsPopup", Thread.CurrentThread.CurrentCulture),
                                        4);
                                    if (inputInt == null)
                                    {
                                        sms_success = false;
                                        done = true;
                                    }
                                    else if (inputInt == code) done = true;
                                    else
                                    {
                                        ShowMessagePopup(_rm.GetString("ErrorCode", Thread.CurrentThread.CurrentCulture));
                                    }
                                } while (!done);
                            }
                            if (sms_success)
                            {
                                // SpendBonuses sets BonusToPay, which is then passed to the
                                // service as whole points. Convert.ToInt32 rounds a fractional
                                // value to the nearest even integer.
                                SpendBonuses(userInfo, order, bonusCount);
                                purchase = CalculateAndAddPurchase(userInfo, order, orderProducts, Convert.ToInt32(BonusToPay));
                            }
                            else purchase = CalculateAndAddPurchase(userInfo, order, orderProducts);
                        }
                        else
                        {
                            // The guest declined to spend points, so the purchase is registered
                            // with zero points and only accrues.
                            purchase = CalculateAndAddPurchase(userInfo, order, orderProducts);
                        }

                        // BonusToPay becomes the discount the service actually applied, not the
                        // amount typed. For example, ResultSum 1000, gifts 120 and Total 580 give
                        // 300. OnPaymentAdded then adds the 120 back, so the item is 420.
                        BonusToPay = order.ResultSum - PluginContext.Operations.GetGiftsPriceSumByOrder(order)
                                     - purchase["Total"];

                        PluginContext.Log.Info("Purchase Added");
                        // Delta from the purchase is shown as the points the guest will earn.
                        ShowMessagePopup(purchase["Delta"] + _rm.GetString("BonusToAdd", Thread.CurrentThread.CurrentCulture));
                    }
                    else throw new PaymentActionCancelledException();
                }
                else if (
                    ShowYesNoPopup(
                        _rm.GetString("AlreadyRegisteredPopup", Thread.CurrentThread.CurrentCulture)
                        + _rm.GetString("AlreadyRegisteredMessage", Thread.CurrentThread.CurrentCulture)))
                {
                    // The cashier chose to keep the existing purchase. ProcessRegisteredOrder
                    // checks it against the current order and rebuilds it if the sums differ.
                    ProcessRegisteredOrder(order, orderProducts, purchase);
                }
                else
                {
                    // Deleting also drops the order's gifts cache entry. The payment is then
                    // cancelled, so no payment item of this type is kept.
                    DeletePurchase(order.Id);
                    PluginContext.Log.Info("Purchase Deleted");
                    ShowMessagePopup(_rm.GetString("OrderDeletedPopup", Thread.CurrentThread.CurrentCulture));
                    throw new PaymentActionCancelledException();
                }
            }
            else
            {
                // Offline path: no purchase is made now. The cart is cached under the order id for
                // ProcessOfflineOrders.
                var order = GetOrderSafe(orderId);

                // The first time, the cashier is asked whether the guest is in the loyalty
                // program. Declining cancels this payment type for the order.
                if (!_offlineOrders.Contains(order.Id))
                {
                    var userChoice = ShowYesNoPopup(
                        _rm.GetString("LoyaltyPopup", Thread.CurrentThread.CurrentCulture)
                        + _rm.GetString("LoyaltyUser", Thread.CurrentThread.CurrentCulture));

                    if (userChoice)
                    {
                        var phoneInput = ShowPhonePopup(_rm.GetString("PhonePopup", Thread.CurrentThread.CurrentCulture));
                        if (phoneInput == null)
                        {
                            throw new PaymentActionCancelledException();
                        }

                        var cart = ApiClient.ConstructCart(PluginContext.Operations.GetProductsByOrder(order), phoneInput);
                        _offlineOrders.AddOrUpdate(order.Id, cart);
                        ShowMessagePopup(_rm.GetString("OfflineOrderCached", Thread.CurrentThread.CurrentCulture));
                        // No points are spent offline. Since offline orders also count no gift
                        // price, OnPaymentAdded sets the item to 0.
                        BonusToPay = 0;

                    }
                    else throw new PaymentActionCancelledException();

                }
                else
                {
                    // On a later pass, the cart is rebuilt from the current products with the
                    // phone cached earlier, so edits to the order since then are included.
                    _offlineOrders.TryGetById(order.Id, out var offlineOrder);
                    offlineOrder.TryGetValue("user_phone", out var phoneInput);

                    var cart = ApiClient.ConstructCart(PluginContext.Operations.GetProductsByOrder(order), phoneInput);
                    _offlineOrders.AddOrUpdate(order.Id, cart);
                    BonusToPay = 0;

                }
            }
        }

        /// <summary>
        /// Runs after the front adds the payment item. Pending gifts are turned into order items
        /// first, then the item is set to BonusToPay plus the gift prices and BonusToPay is stored
        /// per order. Any exception is only logged, so a failure leaves the item at the sum the
        /// front gave it.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                decimal priceSum;
                // Gifts chosen in SpendBonuses are issued here, because order items can be added
                // only through an edit session of the operation service.
                if (UnprocessedGifts != null)
                {
                    var giftItemIds = new List<Guid>();
                    // Every gift goes to the first guest. An order with no guests throws, and the
                    // catch below logs it.
                    var guest = order.Guests.First();
                    var session = operations.CreateEditSession();

                    foreach (var gift in UnprocessedGifts.Item2)
                    {
                        // The item id is created before the service call and passed to GetGift, so
                        // the service record and the order item share one id that DeleteGift can
                        // use later.
                        var newItemId = Guid.NewGuid();
                        if (ApiClient.GetGift(UnprocessedGifts.Item1, gift.Id.ToString(), newItemId))
                        {
                            // Only gifts the service confirmed are added to the order. A refused
                            // gift is reported to the cashier by name and skipped.
                            session.AddOrderProductItem(newItemId, 1, gift, order, guest);
                            giftItemIds.Add(newItemId);
                        }
                        else
                        {
                            ShowMessagePopup(_rm.GetString("ErrorAddingGift", Thread.CurrentThread.CurrentCulture) + gift.Name);
                        }
                    }

                    // Cleared before submitting, so the same gifts are not issued twice if this
                    // runs again. The cache keeps only the ids that were added, and the list may
                    // be empty.
                    UnprocessedGifts = null;
                    _giftsCache.AddOrUpdate(order.Id, giftItemIds);

                    operations.SubmitChanges(operations.GetCredentials(), session);
                    // The order is reloaded after submitting, so its payments and gift price sum
                    // include the new items.
                    order = operations.TryGetOrderById(order.Id);
                }

                // Gifts are counted into this payment only for online orders. A cached offline
                // order adds 0.
                priceSum = _offlineOrders.Contains(order.Id) ? 0 : PluginContext.Operations.GetGiftsPriceSumByOrder(order);

                PluginContext.Log.Info("Trying to add purchase, bonus: " + BonusToPay);

                // Ищем и корректируем  элемент запланированной оплаты текущего заказа
                paymentItem = order.Payments.First(p => p.Id == paymentItem.Id);
                // The same total is passed for all three sums. For example, 300 points plus gifts
                // worth 120 makes the item 420.
                operations.ChangePaymentItemSum(
                    BonusToPay + priceSum,
                    BonusToPay + priceSum,
                    BonusToPay + priceSum,
                    paymentItem,
                    order,
                    operations.GetCredentials());

                // The bonus amount is stored per order so that code outside this class, and a
                // later payment of the same order, can read what was paid with points.
                OrderBonusCache.AddOrUpdate(order.Id, BonusToPay);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error occured", e);
            }

        }

        /// <summary>
        /// No money moves here: the purchase was registered while collecting data. This only checks
        /// that the service is enabled when the front actually pays.
        /// </summary>
        public void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, [NotNull] IPointOfSale pointOfSale, [NotNull] IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if (!ApiClient.Enabled)
            {
                throw new PaymentActionFailedException(_rm.GetString("ErrorLoyalty", Thread.CurrentThread.CurrentCulture));
            }
        }

        /// <summary>
        /// Silent payment is refused. CanPaySilently also returns false, which tells the front not
        /// to try it.
        /// </summary>
        public void PaySilently(decimal sum, Guid orderId, Guid paymentTypeId, Guid transactionId, [NotNull] IPointOfSale pointOfSale, [NotNull] IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Emergency cancel makes no call to the service.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, [NotNull] IPointOfSale pointOfSale, [NotNull] IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Not supported, like the other silent operations.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, [NotNull] IPointOfSale pointOfSale, [NotNull] IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A return with an order makes no call to the service.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, [NotNull] IPointOfSale pointOfSale, [NotNull] IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// A return without an order is not supported.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid transactionId, [NotNull] IPointOfSale pointOfSale, [NotNull] IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }
        #endregion
        /// <summary>
        /// The guest is found only by phone number.
        /// </summary>
        private ApiUser FindUser(out string phoneInput)
        {
            return FindUserByPhone(out phoneInput);
        }

        /// <summary>
        /// Prompts for a phone and throws a cancellation if the prompt is dismissed. The service is
        /// asked for the full user only after TryGetUserSafe reports the phone exists, and the
        /// result is null otherwise.
        /// </summary>
        private ApiUser FindUserByPhone(out string phoneInput)
        {
            phoneInput = ShowPhonePopup(_rm.GetString("PhonePopup", Thread.CurrentThread.CurrentCulture));
            if (phoneInput == null)
            {
                throw new PaymentActionCancelledException();
            }
            PluginContext.Log.Info(phoneInput);
            ApiUser userInfo = null;

            if (ApiClient.TryGetUserSafe(phoneInput))
            {
                userInfo = ApiClient.GetUserByPhone(phoneInput);
            }

            return userInfo;
        }

        /// <summary>
        /// Asks how the guest spends bonusCount points. With the gifts option on, a menu loops
        /// until the cashier closes it or no options are left. Each gift deducts its price from the
        /// running balance, and paying with points can be chosen once. Without the option, only the
        /// points amount is asked. The points result goes to BonusToPay and the gifts to
        /// UnprocessedGifts, and BonusToPay is not reset here, since callers set it to 0 first.
        /// </summary>
        private void SpendBonuses(ApiUser userInfo, IOrder order, decimal bonusCount)
        {
            int userChoice;
            var gifts = new List<IProduct>();

            if (Properties.Settings.Default.Gifts_Option)
            {
                var options = new List<string>();
                // The gift option is offered only if at least one gift is affordable with the
                // points at the start.
                if (ApiClient.Available_gifts(bonusCount, order).Count > 0)
                {
                    options.Add(_rm.GetString("GetGift", Thread.CurrentThread.CurrentCulture));
                }

                // Paying with points is always added last, so the later options.Last() removal
                // removes this entry.
                options.Add(_rm.GetString("PayBonus", Thread.CurrentThread.CurrentCulture));

                do
                {
                    // -1 means the menu was closed or failed to open, and it ends the loop.
                    userChoice = ShowChooserPopup(
                        _rm.GetString("AvailableBonus", Thread.CurrentThread.CurrentCulture) + bonusCount + ".",
                        options);
                    if (userChoice != -1)
                    {
                        // Options are matched by their localized text, so the two resource strings
                        // must differ.
                        if (options[userChoice]
                            == _rm.GetString("GetGift", Thread.CurrentThread.CurrentCulture))
                        {
                            // The list is fetched again with the reduced balance, so gifts that
                            // can no longer be afforded drop out after each choice.
                            var prizes = ApiClient.Available_gifts(bonusCount, order);

                            if (prizes.Count > 0)
                            {
                                List<string> giftOptions = new List<string>();
                                foreach (var type in prizes)
                                {
                                    giftOptions.Add(type.Name + Environment.NewLine + Convert.ToDouble(type.Price) + _rm.GetString(
                                                 "Bonus",
                                                 Thread.CurrentThread.CurrentCulture));
                                }

                                int giftChoice = ShowChooserPopup(
                                    _rm.GetString(
                                        "AvailableBonus",
                                        Thread.CurrentThread.CurrentCulture) + bonusCount
                                    + _rm.GetString("AvailableGifts", Thread.CurrentThread.CurrentCulture),
                                    giftOptions);

                                // A negative choice means the gift list was closed. The menu then
                                // shows again with no change.
                                if (giftChoice >= 0)
                                {
                                    var prize = prizes[giftChoice];
                                    if (
                                        ShowYesNoPopup(
                                            userInfo.FirstName + " " + userInfo.MiddleName + " " + userInfo.LastName
                                            + _rm.GetString("GiftConfirm", Thread.CurrentThread.CurrentCulture) + prize.Name
                                            + "?"))
                                    {
                                        gifts.Add(prize);
                                        // The price is deducted as a whole number. For example,
                                        // 380 points minus a gift priced 150 leaves 230.
                                        bonusCount -= Convert.ToInt32(prize.Price);
                                    }
                                }
                            }
                            else
                            {
                                ShowMessagePopup(_rm.GetString("ErrorListingGifts", Thread.CurrentThread.CurrentCulture));
                            }
                        }
                        else if (options[userChoice]
                                 == _rm.GetString("PayBonus", Thread.CurrentThread.CurrentCulture))
                        {
                            // The service limits how many points can pay for the non-gift products
                            // of this order.
                            int maxDiscount = CalculateMaxDiscount(order, userInfo.Id.ToString());

                            do
                            {
                                // The shown limit is the smaller of the service maximum and the
                                // whole points available. For example, a maximum of 250 with 230.5
                                // points shows 230.
                                int maxBonus = Math.Min(maxDiscount, Convert.ToInt32(Math.Floor(bonusCount)));
                                var bonusInput = ShowNumericPopup(
                                        _rm.GetString("BonusToPay", Thread.CurrentThread.CurrentCulture) + Environment.NewLine 
                                        + _rm.GetString("MaxBonus", Thread.CurrentThread.CurrentCulture)
                                        + maxBonus);
                                // A dismissed popup or a value that is not a number counts as 0
                                // points. That passes the loop test and ends the prompt without
                                // spending points.
                                if (bonusInput == null) BonusToPay = 0;
                                else BonusToPay = bonusInput.Value;

                                // Both messages can show for one input. The loop repeats until the
                                // value fits both limits.
                                if (BonusToPay > bonusCount)
                                {
                                    ShowMessagePopup(_rm.GetString("ErrorBonus", Thread.CurrentThread.CurrentCulture));
                                }

                                if (BonusToPay > maxBonus)
                                {
                                    ShowMessagePopup(maxBonus + _rm.GetString("BonusTooMuch", Thread.CurrentThread.CurrentCulture));
                                }
                            }
                            while (BonusToPay > maxDiscount || BonusToPay > bonusCount);

                            // Input is whole, so testing against bonusCount and maxDiscount
                            // rejects exactly the values above maxBonus. The balance is then
                            // reduced for any later gift choice.
                            bonusCount -= BonusToPay;
                            // Removes the pay-with-points entry so it cannot be picked twice. If
                            // only that entry was offered, the list empties and the menu loop
                            // ends.
                            options.Remove(options.Last());
                        }
                    }
                }
                while (userChoice != -1 && options.Any());
            }
            else
            {
                // Same bounded points prompt as in the menu branch, used when the gifts option is
                // off.
                int maxDiscount = CalculateMaxDiscount(order, userInfo.Id.ToString());

                do
                {
                    int maxBonus = Math.Min(maxDiscount, Convert.ToInt32(Math.Floor(bonusCount)));
                    var bonusInput = ShowNumericPopup(
                            _rm.GetString("BonusToPay", Thread.CurrentThread.CurrentCulture) + Environment.NewLine 
                            + _rm.GetString("MaxBonus", Thread.CurrentThread.CurrentCulture)
                            + maxBonus);
                    if (bonusInput == null) BonusToPay = 0;
                    else BonusToPay = bonusInput.Value;

                    if (BonusToPay > bonusCount)
                    {
                        ShowMessagePopup(_rm.GetString("ErrorBonus", Thread.CurrentThread.CurrentCulture));
                    }

                    if (BonusToPay > maxBonus)
                    {
                        ShowMessagePopup(maxBonus + _rm.GetString("BonusTooMuch", Thread.CurrentThread.CurrentCulture));
                    }
                }
                while (BonusToPay > maxDiscount || BonusToPay > bonusCount);

                bonusCount -= BonusToPay;
            }

            // Gifts are only recorded here, together with the user id. They are issued to the
            // service and the order when the payment item is written.
            if (gifts.Count > 0)
            {
                UnprocessedGifts = new Tuple<string, List<IProduct>>(userInfo.Id.ToString(), gifts);
            }
        }

        /// <summary>
        /// Asks for a phone only when none is passed, and throws a cancellation if that prompt is
        /// dismissed. It adds the user only if the service does not know the phone yet, otherwise
        /// it tells the cashier the phone is already registered. Either way, it returns the user
        /// the service holds for the phone.
        /// </summary>
        private ApiUser RegisterUser(string phoneInput)
        {
            if (phoneInput == null)
            {
                phoneInput = ShowPhonePopup(_rm.GetString("PhonePopup", Thread.CurrentThread.CurrentCulture));
                if (phoneInput == null)
                {
                    throw new PaymentActionCancelledException();
                }
                PluginContext.Log.Info(phoneInput);
            }

            if (!ApiClient.TryGetUserSafe(phoneInput))
            {
                ApiClient.PJaddUser(phoneInput);
            }
            else
            {
                ShowMessagePopup(_rm.GetString("ErrorRegistered", Thread.CurrentThread.CurrentCulture));
            }

            return ApiClient.GetUserByPhone(phoneInput);
        }

        /// <summary>
        /// Asks the service what the guest pays after spending bonusToPay points, then registers
        /// the purchase under that cart. The result dictionary supplies "Total", "Delta", "Bonus"
        /// and "UID" to callers.
        /// </summary>
        private Dictionary<string, decimal> CalculateAndAddPurchase(ApiUser userInfo, IOrder order,
            List<IikoProduct> orderProducts, int bonusToPay = 0, bool force = false)
        {
            // The service calculates a cart for the non-gift products with the requested points
            // for this user. Its id links the purchase added next to that calculation.
            var cartId = ApiClient.CalculateAvailableBonuses(orderProducts, bonusToPay, userInfo.Id.ToString());

            return ApiClient.PurchaseAdd(userInfo.Id, cartId.ToString(), order.Id, force);
        }

        /// <summary>
        /// Reuses a purchase the service already holds for the order. If the order no longer
        /// matches the purchase total, the purchase is deleted and added again: with a new points
        /// prompt if points had been spent, or without points otherwise. BonusToPay is then set
        /// from the resulting Total.
        /// </summary>
        private void ProcessRegisteredOrder(IOrder order, List<IikoProduct> orderProducts, Dictionary<string, decimal> purchase)
        {
            // The guest is found from the user id stored with the purchase, not by asking for a
            // phone again.
            var userInfo = ApiClient.GetUserById(purchase["UID"].ToString());
            // The points paid on this order are the ones OrderBonusCache kept when its payment
            // item was added.
            OrderBonusCache.TryGetById(order.Id, out var bonusPaid);
            // The expected total is the order sum minus points paid and gifts. For example, 1000
            // minus 300 minus 120 is 580, and a Total of 580 keeps the purchase as is. Without a
            // cached value, the points paid count as 0.
            if (order.ResultSum - bonusPaid - PluginContext.Operations.GetGiftsPriceSumByOrder(order) != purchase["Total"])
            {
                // A nonzero Bonus means points were spent on the old purchase, so the cashier is
                // asked again how many to spend.
                if (purchase["Bonus"] != 0)
                {
                    ShowMessagePopup(_rm.GetString("PurchaseChanged", Thread.CurrentThread.CurrentCulture));
                    // Points spent on the old purchase are counted as available again, since that
                    // purchase is deleted below before the new one is added. Confirmed points are
                    // rounded to a whole number first.
                    decimal bonusCount = Convert.ToInt32(userInfo.Points.Confirmed) + purchase["Bonus"];
                    int maxDiscount = CalculateMaxDiscount(order, userInfo.Id.ToString());

                    do
                    {
                        int maxBonus = Math.Min(maxDiscount, Convert.ToInt32(Math.Floor(bonusCount)));
                        var bonusInput = ShowNumericPopup(
                                _rm.GetString("BonusToPay", Thread.CurrentThread.CurrentCulture) + Environment.NewLine
                                + _rm.GetString("MaxBonus", Thread.CurrentThread.CurrentCulture)
                                + maxBonus);
                        if (bonusInput == null) BonusToPay = 0;
                        else BonusToPay = bonusInput.Value;

                        if (BonusToPay > bonusCount)
                        {
                            ShowMessagePopup(_rm.GetString("ErrorBonus", Thread.CurrentThread.CurrentCulture));
                        }

                        if (BonusToPay > maxBonus)
                        {
                            ShowMessagePopup(maxBonus + _rm.GetString("BonusTooMuch", Thread.CurrentThread.CurrentCulture));
                        }
                    }
                    while (BonusToPay > maxDiscount || BonusToPay > bonusCount);

                    // The old purchase is removed first, so the new one can be registered under
                    // the same order id.
                    ApiClient.DeletePurchase(order.Id.ToString());
                    purchase = CalculateAndAddPurchase(userInfo, order, orderProducts, Convert.ToInt32(BonusToPay));
                }
                else
                {
                    // The old purchase had no points, so it is recreated for the changed order
                    // without points.
                    BonusToPay = 0;
                    ApiClient.DeletePurchase(order.Id.ToString());
                    purchase = CalculateAndAddPurchase(userInfo, order, orderProducts);
                }
            }

            // Same derivation as when a new purchase is added: order sum minus gifts minus the
            // service Total gives the points actually applied.
            BonusToPay = order.ResultSum - PluginContext.Operations.GetGiftsPriceSumByOrder(order) - purchase["Total"];

            PluginContext.Log.Info("Purchase Added");
            ShowMessagePopup(purchase["Delta"] + _rm.GetString("BonusToAdd", Thread.CurrentThread.CurrentCulture));
        }

        /// <summary>
        /// Returns null for a null id, and also when the front returns null for the order id.
        /// </summary>
        [CanBeNull]
        public static IOrder GetOrderSafe(Guid? orderId)
        {
            return orderId.HasValue ? PluginContext.Operations.TryGetOrderById(orderId.Value) : null;
        }

        /// <summary>
        /// Session closing is only logged.
        /// </summary>
        private void CafeSessionClosing([NotNull] IReceiptPrinter printer, [NotNull] IViewManager viewManager)
        {
            PluginContext.Log.Info("Cafe Session Closing.");
        }

        /// <summary>
        /// Passes straight through to the service client's Sync.
        /// </summary>
        public static void Sync()
        {
            ApiClient.Sync();
        }
        #region overridenPaymentProcessor

        /// <summary>
        /// Drops the order's gifts cache entry before asking the service to confirm. The cache
        /// entry is gone even if confirmation returns false.
        /// </summary>
        internal static bool PurchaseConfirm(Guid orderId)
        {
            ProcessSailPlayOrder(orderId);
            return ApiClient.PurchaseConfirm(orderId.ToString());
        }

        /// <summary>
        /// Adds a forced purchase with an empty user id and no points, only if the service holds no
        /// purchase for this order yet. Otherwise nothing is changed.
        /// </summary>
        internal static void TryAddAnonymousPurchase(IOrder order)
        {
            var purchase = ApiClient.PurchaseGet(order.Id);
            if (purchase.Count == 0)
            {
                var cartId = ApiClient.CalculateAvailableBonuses(PluginContext.Operations.GetProductsByOrder(order), 0, String.Empty);

                purchase = ApiClient.PurchaseAdd(String.Empty, cartId.ToString(), order.Id, true);
            }
        }

        /// <summary>
        /// Deletes the purchase on the service, then drops the order's gifts cache entry.
        /// </summary>
        internal static void DeletePurchase(Guid orderId)
        {
            ApiClient.DeletePurchase(orderId.ToString());
            ProcessSailPlayOrder(orderId);
        }

        /// <summary>
        /// Deletes by a raw string id and leaves all local caches untouched.
        /// </summary>
        internal static void DeleteDelivery(string orderId)
        {
            ApiClient.DeletePurchase(orderId);
        }

        /// <summary>
        /// Confirms by a raw string id without touching the gifts cache, unlike PurchaseConfirm.
        /// </summary>
        internal static bool ConfirmDelivery(string orderId)
        {
            return ApiClient.PurchaseConfirm(orderId);
        }

        /// <summary>
        /// True whenever the order has a gifts entry, even when the entry holds an empty list
        /// because every gift was refused.
        /// </summary>
        internal static bool HasGifts(IOrder order)
        {
            return _giftsCache.Contains(order.Id);
        }

        /// <summary>
        /// True while a cart cached during an outage is still waiting to be sent.
        /// </summary>
        internal static bool IsOfflineProcessing(IOrder order)
        {
            return _offlineOrders.Contains(order.Id);
        }

        /// <summary>
        /// For each id, the gift is deleted on the service and the cache is rewritten without it.
        /// If a later delete throws, the cache still lists only the gifts that were not deleted.
        /// </summary>
        internal static void DeleteGifts(IOrder order, List<Guid> gifts)
        {
            foreach (var id in gifts)
            {
                ApiClient.DeleteGift(id);
                var orderGifts = GetOrderGifts(order).ToList();
                orderGifts.Remove(id);
                _giftsCache.AddOrUpdate(order.Id, orderGifts);
            }
        }

        /// <summary>
        /// Only drops the gifts cache entry. The purchase itself is untouched.
        /// </summary>
        internal static void ProcessSailPlayOrder(Guid orderId)
        {
            _giftsCache.Delete(orderId);
        }

        /// <summary>
        /// Gifts are deleted before the purchase. DeletePurchase then removes the now-empty gifts
        /// entry.
        /// </summary>
        internal static void DeletePurchaseAndGifts(IOrder order)
        {
            var gifts = GetOrderGifts(order).ToList();
            DeleteGifts(order, gifts);
            DeletePurchase(order.Id);
        }

        /// <summary>
        /// The gift items are excluded, so the service limits points only against products the
        /// guest pays for.
        /// </summary>
        internal static int CalculateMaxDiscount(IOrder order, string userId)
        {
            var orderProducts = PluginContext.Operations.GetProductsByOrder(order).Except(PluginContext.Operations.GetGiftsByOrder(order)).ToList();
            return ApiClient.CalculateMaxBonuses(orderProducts, userId);
        }

        /// <summary>
        /// Drops the cached offline cart for the order, so it is not sent later.
        /// </summary>
        internal static void DeleteOfflineOrder(IOrder order)
        {
            _offlineOrders.Delete(order.Id);
        }

        /// <summary>
        /// Sends cached offline orders in the background once they are closed or gone from the
        /// front, then retries failed confirmations. Processing is set before the task starts, so
        /// a call made while a run is busy does not start another.
        /// </summary>
        internal static void ProcessOfflineOrders()
        {
            if (!Processing)
            {
                Processing = true;
                Task.Run(() =>
                {
                    // The online check is made again inside the task before any cart is sent.
                    ApiClient.CheckIfOnline();
                    var processedOrder = new List<Guid>();

                    // Each cached cart is handled on its own, so one failing order does not stop
                    // the rest.
                    foreach (var data in _offlineOrders)
                    {
                        try
                        {
                            var order = PluginContext.Operations.TryGetOrderById(data.Key);
                            // Only carts for orders that are closed or no longer on the front are
                            // sent. Open orders stay cached, because CollectData or
                            // NavigatingToPaymentScreen may still rebuild their carts.
                            if (order == null || order.Status == OrderStatus.Closed)
                            {
                                // The service calculates the cached cart, and the phone cached
                                // with it is passed as the user for the purchase.
                                var cartId = ApiClient.CalculateBonuses(data.Value);
                                data.Value.TryGetValue("user_phone", out var phoneInput);
                                
                                ApiClient.PurchaseAdd(phoneInput, cartId.ToString(), data.Key);
                                // A refused confirmation keeps the order cached, so the next run
                                // finds the purchase (-3006) and confirms it again.
                                if (ApiClient.PurchaseConfirm(data.Key.ToString()))
                                    processedOrder.Add(data.Key);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed order is logged and stays cached, so the next run tries it
                            // again.
                            PluginContext.Log.Error("Error while processing offline order #" + data.Key, e);
                        }
                    }

                    // Ids are deleted after the loop rather than during it, so the cache is not
                    // changed while it is being enumerated. Orders that failed or were not
                    // confirmed stay cached for the next run.
                    foreach (var orderId in processedOrder)
                    {
                        _offlineOrders.Delete(orderId);
                    }

                    // Failed confirmations and deletions are retried on the same background task,
                    // after the offline carts.
                    ProcessFailedOrders();

                    // Clearing the flag lets the next call start a new run.
                    Processing = false;
                });
            }
        }

        internal static bool CheckOnlineStatus()
        {
            return ApiClient.CheckIfOnline();
        }

        /// <summary>
        /// Returns an empty list rather than null when the order has no gifts entry.
        /// </summary>
        public static List<Guid> GetOrderGifts(IOrder order)
        {
            _giftsCache.TryGetById(order.Id, out var gifts);
            return gifts ?? new List<Guid>();
        }

        /// <summary>
        /// The first element of the status decides how ProcessFailedOrders retries: true confirms,
        /// false deletes.
        /// </summary>
        internal static void AddFailedOrder(IOrder order, List<bool> status)
        {
            _failedCache.AddOrUpdate(order.Id, status);
        }

        /// <summary>
        /// Retries each entry of _failedCache: it confirms the purchase or deletes purchase and
        /// gifts, based on the first status flag. An entry that completes without an exception is
        /// removed even if the service refused. One that throws, including one with an empty status
        /// list, is logged and kept for the next run.
        /// </summary>
        private static void ProcessFailedOrders()
        {
            var ProcessedOrders = new List<Guid>();
            foreach (var item in _failedCache)
            {
                try
                {
                    if (item.Value.First())
                    {
                        PluginContext.Log.Info($"Order #{item.Key} confirmation.");
                        // PurchaseConfirm also drops the order's gifts cache entry before
                        // confirming.
                        var result = SailPlayPaymentProcessor.PurchaseConfirm(item.Key);
                        if (!result)
                        {
                            // If the confirmation was refused and the order is still on the front,
                            // an anonymous purchase is added, but only if the service holds none
                            // for the order.
                            var operationOrder = PluginContext.Operations.TryGetOrderById(item.Key);
                            if (operationOrder != null)
                            {
                                SailPlayPaymentProcessor.TryAddAnonymousPurchase(operationOrder);
                                PluginContext.Log.Info("Order not exist, confirmed.");
                            }
                        }
                        else PluginContext.Log.Info($"Order #{item.Key} confirmed.");
                    }
                    else
                    {
                        // Deleting needs the order to list its gifts. When the front no longer has
                        // it, the cached gift ids are used directly.
                        var order = SailPlayPaymentProcessor.GetOrderSafe(item.Key);
                        // An order gone from the front has its cached gifts and purchase deleted
                        // by its id.
                        if (order != null)
                            SailPlayPaymentProcessor.DeletePurchaseAndGifts(order);
                        else
                        {
                            _giftsCache.TryGetById(item.Key, out var gifts);
                            gifts?.ForEach(ApiClient.DeleteGift);
                            SailPlayPaymentProcessor.DeletePurchase(item.Key);
                        }
                        PluginContext.Log.Info($"Order #{item.Key} deletion confirmed.");
                    }

                    // Marked as processed only when no exception was thrown. The entries are
                    // removed after the loop, so the cache is not changed while it is being
                    // enumerated.
                    ProcessedOrders.Add(item.Key);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error($"Failed to process order #{item.Key}", e);
                }
            }

            foreach (var orderId in ProcessedOrders)
            {
                _failedCache.Delete(orderId);
            }
        }

        #endregion

        /// <summary>
        /// Session opening is only logged.
        /// </summary>
        private void CafeSessionOpening([NotNull] IReceiptPrinter printer, [NotNull] IViewManager viewManager)
        {
            PluginContext.Log.Info("Cafe Session Opening.");
        }

        /// <summary>
        /// Runs the same guest and purchase flow as CollectData when the payment screen opens.
        /// Declines end it with a return instead of an exception, and the operation service passed
        /// by the front is used. It then itself issues pending gifts and adds or resizes the
        /// payment item of PaymentType. Every exception is caught and logged, so navigation is
        /// never blocked.
        /// </summary>
        private void NavigatingToPaymentScreen([NotNull] IOrder order, [NotNull] IPointOfSale pos, [NotNull] IOperationService operationService, [NotNull] IViewManager viewManager)
        {
            try
            {
                if (ApiClient.CheckIfOnline())
                {
                    if (!ApiClient.Enabled)
                    {
                        // With the service disabled, the cashier is told and the screen opens with
                        // no loyalty payment item.
                        ShowMessagePopup(_rm.GetString("ErrorLoyalty", Thread.CurrentThread.CurrentCulture));
                        return;
                    }

                    // As in CollectData, being online drops any cart cached for this order.
                    _offlineOrders.Delete(order.Id);

                    if (order is IDeliveryOrder)
                    {
                        // Delivery orders get no loyalty dialog and no payment item here.
                        return;
                    }

                    ProcessOfflineOrders();

                    // An empty result means no purchase exists yet, and the guest must be found or
                    // registered.
                    var purchase = ApiClient.PurchaseGet(order.Id);

                    var orderProducts = operationService.GetProductsByOrder(order)
                        .Except(operationService.GetGiftsByOrder(order))
                        .ToList();
                    string phoneInput = null;
                    ApiUser userInfo = null;

                    PluginContext.Log.Info("Count: " + purchase.Count);

                    #region discount adding

                    if (purchase.Count == 0)
                    {
                        // A dismissed phone prompt throws a cancellation. The outer catch logs it,
                        // and the screen opens without a loyalty payment.
                        userInfo = FindUser(out phoneInput);
                        if (userInfo == null || userInfo.Id == 0)
                        {
                            bool userChose = ShowYesNoPopup(
                                _rm.GetString(
                                    "UserNotFound",
                                    Thread.CurrentThread.CurrentCulture) + _rm.GetString(
                                    "RegisterOption",
                                    Thread.CurrentThread.CurrentCulture));
                            // Declining registration returns before any payment item is added.
                            if (userChose)
                            {
                                userInfo = RegisterUser(phoneInput);
                            }
                            else return;
                        }

                        if (userInfo != null && userInfo.Id != 0)
                        {
                            BonusToPay = 0;
                            // As in CollectData, points already covered by gifts are held back.
                            // For example, 500 points with gifts worth 120 leaves 380.
                            decimal bonusCount = userInfo.Points.Confirmed - operationService.GetGiftsPriceSumByOrder(order);

                            if (bonusCount >= 1 && ShowYesNoPopup(
                                    userInfo.FirstName + " " + userInfo.MiddleName
                                    + bonusCount
                                    + _rm.GetString("UseBonuses", Thread.CurrentThread.CurrentCulture)
                                    + Environment.NewLine
                                    + _rm.GetString("SmsAlert", Thread.CurrentThread.CurrentCulture)))
                            {
                                bool sms_success = true;
                                if (Properties.Settings.Default.SMS_Option && userInfo.Id != 0)
                                {
                                    int code = ApiClient.VerifyUserPhone(userInfo.Phone);
                                    bool done = false;
                                    // Same SMS loop as in CollectData: a dismissed or non-numeric
                                    // entry gives up and registers a purchase without points.
                                    do
                                    {
                                        var inputInt = ShowNumericPopup(
                                            _rm.GetString("SmsPopup", Thread.CurrentThread.CurrentCulture),
                                            4);
                                        if (inputInt == null)
                                        {
                                            sms_success = false;
                                            done = true;
                                        }
                                        else if (inputInt == code) done = true;
                                        else
                                        {
                                            ShowMessagePopup(_rm.GetString("ErrorCode", Thread.CurrentThread.CurrentCulture));
                                        }
                                    } while (!done);
                                }
                                if (sms_success)
                                {
                                    SpendBonuses(userInfo, order, bonusCount);
                                    purchase = CalculateAndAddPurchase(userInfo, order, orderProducts, Convert.ToInt32(BonusToPay));
                                }
                                else purchase = CalculateAndAddPurchase(userInfo, order, orderProducts);
                            }
                            else
                            {
                                purchase = CalculateAndAddPurchase(userInfo, order, orderProducts);
                            }

                            // The points actually applied are derived from the service Total in
                            // the same way as in CollectData.
                            BonusToPay = order.ResultSum - operationService.GetGiftsPriceSumByOrder(order)
                                         - purchase["Total"];

                            PluginContext.Log.Info("Purchase Added");
                            ShowMessagePopup(purchase["Delta"] + _rm.GetString("BonusToAdd", Thread.CurrentThread.CurrentCulture));
                        }
                        else return;
                    }
                    else if (
                        ShowYesNoPopup(
                             _rm.GetString("AlreadyRegisteredPopup", Thread.CurrentThread.CurrentCulture)
                             + _rm.GetString("AlreadyRegisteredMessage", Thread.CurrentThread.CurrentCulture)))
                    {
                        // Keeps the existing purchase, rebuilt by ProcessRegisteredOrder if the
                        // order changed since it was made.
                        ProcessRegisteredOrder(order, orderProducts, purchase);
                    }
                    else
                    {
                        // The purchase is deleted and the method returns, so no payment item is
                        // added or resized for this order.
                        DeletePurchase(order.Id);
                        PluginContext.Log.Info("Purchase Deleted");
                        ShowMessagePopup(_rm.GetString("OrderDeletedPopup", Thread.CurrentThread.CurrentCulture));
                        return;
                    }

                    #endregion
                }
                else
                {
                    // Offline path, as in CollectData: a cart is cached on the first pass and
                    // rebuilt with the cached phone on later passes.
                    if (!_offlineOrders.Contains(order.Id))
                    {
                        var userChoice = ShowYesNoPopup(
                            _rm.GetString("LoyaltyPopup", Thread.CurrentThread.CurrentCulture)
                            + _rm.GetString("LoyaltyUser", Thread.CurrentThread.CurrentCulture));

                        if (userChoice)
                        {
                            var phoneInput = ShowPhonePopup(_rm.GetString("PhonePopup", Thread.CurrentThread.CurrentCulture));
                            if (phoneInput == null)
                            {
                                return;
                            }

                            var cart = ApiClient.ConstructCart(operationService.GetProductsByOrder(order), phoneInput);
                            _offlineOrders.AddOrUpdate(order.Id, cart);
                            ShowMessagePopup(_rm.GetString("OfflineOrderCached", Thread.CurrentThread.CurrentCulture));
                            // No points are spent offline, and the gift sum counts as 0, so the
                            // payment item written below is 0.
                            BonusToPay = 0;

                        }
                        else return;

                    }
                    else
                    {
                        _offlineOrders.TryGetById(order.Id, out var offlineOrder);
                        offlineOrder.TryGetValue("user_phone", out var phoneInput);

                        var cart = ApiClient.ConstructCart(operationService.GetProductsByOrder(order), phoneInput);
                        _offlineOrders.AddOrUpdate(order.Id, cart);
                        BonusToPay = 0;

                    }
                }

                // The payment item step has its own catch, so a failure here is logged apart from
                // the guest dialog.
                try
                {
                    decimal priceSum;
                    if (UnprocessedGifts != null)
                    {
                        var giftItemIds = new List<Guid>();
                        // Gifts go to the first guest. They are issued exactly as in
                        // OnPaymentAdded, and the service and the order item share one id.
                        var guest = order.Guests.First();
                        var session = operationService.CreateEditSession();

                        foreach (var gift in UnprocessedGifts.Item2)
                        {
                            var newItemId = Guid.NewGuid();
                            if (ApiClient.GetGift(UnprocessedGifts.Item1, gift.Id.ToString(), newItemId))
                            {
                                session.AddOrderProductItem(newItemId, 1, gift, order, guest);
                                giftItemIds.Add(newItemId);
                            }
                            else
                            {
                                ShowMessagePopup(_rm.GetString("ErrorAddingGift", Thread.CurrentThread.CurrentCulture) + gift.Name);
                            }
                        }

                        // Cleared before submitting, so a later OnPaymentAdded does not issue the
                        // same gifts again.
                        UnprocessedGifts = null;
                        _giftsCache.AddOrUpdate(order.Id, giftItemIds);

                        operationService.SubmitChanges(operationService.GetCredentials(), session);
                        // The order is reloaded so the gift items just added are in its payments
                        // and gift price sum.
                        order = operationService.TryGetOrderById(order.Id);
                    }

                    // Offline orders count no gift price in this payment.
                    priceSum = _offlineOrders.Contains(order.Id) ? 0 : operationService.GetGiftsPriceSumByOrder(order);

                    PluginContext.Log.Info("Trying to add purchase, bonus: " + BonusToPay);

                    // An existing item of this payment type is resized; otherwise one is added.
                    if (order.Payments.Any(p => p.Type == PaymentType))
                    {
                        // Ищем и корректируем  элемент запланированной оплаты текущего заказа
                        var paymentItem = order.Payments.First(p => p.Type == PaymentType);
                        // The same total goes into all three sums. For example, 300 points and 120
                        // in gifts make 420.
                        operationService.ChangePaymentItemSum(
                            BonusToPay + priceSum,
                            BonusToPay + priceSum,
                            BonusToPay + priceSum,
                            paymentItem,
                            order,
                            operationService.GetCredentials());
                    }
                    else
                        operationService.AddPaymentItem(BonusToPay + priceSum, new ExternalPaymentItemAdditionalData(), PaymentType, order, operationService.GetCredentials());

                    // ProcessRegisteredOrder reads this value back to test whether the order still
                    // matches the service purchase.
                    OrderBonusCache.AddOrUpdate(order.Id, BonusToPay);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error("Error occured", e);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error occured in Navigating to payment screen observer", e);
            }
        }



        /// <summary>
        /// Shows a modal message through the UI dispatcher and waits for it to close. A failure is
        /// only logged, so the calling flow carries on as if the message had been seen.
        /// </summary>
        public void ShowMessagePopup(string message)
        {
            try
            {
                UiDispatcher.Execute(
                    () =>
                    {
                        var messagePopup = new MessagePopUp(message) { AllowsTransparency = true };
                        messagePopup.Owner = null;
                        messagePopup.ShowDialog();
                    });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Failed to show dialogs.", e);
            }
        }

        /// <summary>
        /// Returns the typed phone only when the dialog ends with DialogResult true. A cancel or
        /// failure gives null, and every caller treats null as the cashier backing out.
        /// </summary>
        public string ShowPhonePopup(string message)
        {
            try
            {
                return UiDispatcher.Execute(
                    () =>
                    {
                        var numPopup = new NumericPopUp(message, NumericPopupStyle.Phone) { AllowsTransparency = true };
                        numPopup.Owner = null;
                        numPopup.ShowDialog();
                        if (numPopup.DialogResult == true)
                        {
                            return (numPopup.InputResult);
                        }

                        return null;
                    });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Failed to show dialogs.", e);
                return null;
            }
        }

        /// <summary>
        /// A failure to show the dialog returns false, so it counts as the answer "no".
        /// </summary>
        public bool ShowYesNoPopup(string message)
        {
            try
            {
                return UiDispatcher.Execute(
                    () =>
                    {
                        var YesNoPopup = new YesNoPopUp(message) { AllowsTransparency = true };
                        YesNoPopup.Owner = null;
                        YesNoPopup.ShowDialog();
                        return YesNoPopup.InputResult;
                    });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Failed to show dialogs.", e);
                return false;
            }
        }

        /// <summary>
        /// Returns the index chosen in options. A failure gives -1, the same value callers handle
        /// as a closed menu.
        /// </summary>
        public int ShowChooserPopup(string message, List<string> options)
        {
            try
            {
                return UiDispatcher.Execute(
                    () =>
                    {
                        var ChooserPopup = new ChooserPopUp(message, options) { AllowsTransparency = true };
                        ChooserPopup.Owner = null;
                        ChooserPopup.ShowDialog();
                        return ChooserPopup.InputResult;
                    });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Failed to show dialogs.", e);
                return -1;
            }
        }

        /// <summary>
        /// Returns the typed number only on a confirmed dialog whose text parses as an Int32. For
        /// example, "12a", an empty entry or a value too large for Int32 gives null. maxLength
        /// defaults to 6, and SMS codes use 4.
        /// </summary>
        public int? ShowNumericPopup(string message, int maxLength = 6)
        {
            try
            {
                return UiDispatcher.Execute<int?>(
                    () =>
                    {
                        int result;
                        var numPopup = new NumericPopUp(message, maxLength) { AllowsTransparency = true };
                        numPopup.Owner = null;
                        numPopup.ShowDialog();
                        if (numPopup.DialogResult == true)
                        {
                            if (Int32.TryParse(numPopup.InputResult, out result))
                            {
                                return result;
                            }
                        }
                        return null;
                    });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Failed to show dialogs.", e);
                return null;
            }
        }

        public void Dispose()
        {
            // Ending the subscriptions stops the payment-screen and session handlers. The static
            // caches are left as they are.
            _subscriptions?.Dispose();
            PluginContext.Log.Info(GetType() + " disposed");
        }

        /// <summary>
        /// Always throws PaymentActionFailedException, so every attempt to edit a preliminary
        /// payment of this type fails.
        /// </summary>
        public bool OnPreliminaryPaymentEditing([NotNull] IOrder order, [NotNull] IPaymentItem paymentItem, [NotNull] IUser cashier, [NotNull] IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new PaymentActionFailedException();
        }
    }
}
