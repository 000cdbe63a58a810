/*
 * Lets a cashier pay part of an order with loyalty bonuses or gifts, as an external payment
 * processor for the POS front plugin API. CollectData runs first. When the remote service answers,
 * it identifies the guest by phone and SMS code, registers a purchase remotely, and leaves the
 * payment amount in BonusToPay and any chosen gifts in UnprocessedGifts; when the service does not
 * answer, it caches a cart under the order id instead. OnPaymentAdded then adds the gift items to
 * the order and sets the payment item's sum from BonusToPay plus gift prices, so these instance
 * members carry state from one call to the next. Static helpers confirm or delete purchases and
 * gifts, and ProcessOfflineOrders replays cached carts and failed-order entries on a background
 * task through a second request processor. The three JSON-backed order caches are static fields,
 * but every constructor call reassigns them.
 */
namespace LormeDor.Payment.SailPlay.Processor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Disposables;
    using System.Resources;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Media;
    using System.Reflection;
    using System.Windows;


    using JetBrains.Annotations;
    using Resto.Front.Api.V4.Data.Common;
    using Resto.Front.Api.V4.Data.Orders;
    using Resto.Front.Api.V4.Data.Payments;
    using Resto.Front.Api.V4.Data.Security;
    using Resto.Front.Api.V4.Exceptions;
    using Resto.Front.Api.V4.Extensions;
    using Resto.Front.Api.V4;
    using Resto.Front.Api.V4.Editors;
    using Resto.Front.Api.V4.Data.Assortment;
    using Resto.Front.Api.V4.Editors.Stubs;
    using Resto.Front.Api.V4.UI;
    using Resto.Framework.Common;

    using LormeDor.Payment.SailPlay.API.Processor;
    using LormeDor.Payment.SailPlay.API.Data;
    using Services;

    using Resto.Front.Api.V4.Data.View;

    /// <summary>
    /// Внешний задающий процессор оплаты.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal class SailPlayPaymentProcessor : MarshalByRefObject, IExternalPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Localized UI strings come from this manager. Every lookup passes the calling thread's
        /// current culture, so popups follow that thread's language.
        /// </summary>
        private readonly System.Resources.ResourceManager rm = new System.Resources.ResourceManager("LormeDor.Payment.SailPlay.Resources." +
            "Resources", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Returning null gives this remoting object an infinite lease, so the remoting lifetime
        /// manager never disconnects it while the front still holds a proxy to it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region Processor static fields

        /// <summary>
        /// Serves every interactive request made while the cashier goes through CollectData,
        /// OnPaymentAdded and Pay, and the static helpers that have no processor argument.
        /// </summary>
        private static readonly SailPlayRequestProcessor ReqProcessor = new SailPlayRequestProcessor();
        /// <summary>
        /// Only the background pass started by ProcessOfflineOrders uses this instance, together
        /// with the failed-order pass it calls. That pass never touches ReqProcessor, even while a
        /// cashier dialog may be using it.
        /// </summary>
        private static readonly SailPlayRequestProcessor SpareReqProcessor = new SailPlayRequestProcessor();

        #endregion

        #region Processor fields

        public string PaymentSystemKey { get; } = "SailPlay";
        public string PaymentSystemName { get; } = "SailPlay Api Payment";
        /// <summary>
        /// Carries the amount from CollectData to OnPaymentAdded. During the dialog it holds the
        /// bonuses the guest typed. It is then overwritten with order sum minus gift prices minus
        /// the purchase Total, and that value becomes the payment item's sum. The offline branches
        /// set it to 0.
        /// </summary>
        private decimal BonusToPay { get; set; }

        /// <summary>
        /// Holds a list of flags per order, and ProcessFailedOrders reads only the first one: true
        /// means confirm the purchase, false means delete the purchase and its gifts. An empty list
        /// makes First throw, so that entry is never removed.
        /// </summary>
        private static IOrderCache<List<bool>> _failedCache;
        /// <summary>
        /// Holds the ids of the gift order items that OnPaymentAdded created for an order.
        /// DeleteGifts and DeletePurchaseAndGifts read them back through GetOrderGifts.
        /// </summary>
        private static IOrderCache<List<Guid>> _giftsCache;
        /// <summary>
        /// Holds carts built while the service was unreachable, keyed by order id. Each cart
        /// carries a "user_phone" entry, which the repeat offline attempt and the background replay
        /// read back.
        /// </summary>
        private static IOrderCache<Dictionary<string, string>> _offlineOrders;

        /// <summary>
        /// The phone tab is switched on so that the extended numeric popup returns an
        /// IPhoneInputResult. Every phone prompt casts its result to that type.
        /// </summary>
        private ExtendedInputSettings numberInputSettings = new ExtendedInputSettings();

        /// <summary>
        /// Holds the cafe session notification subscriptions; Dispose releases them.
        /// </summary>
        private readonly CompositeDisposable _subscriptions;

        /// <summary>
        /// Holds the guest phone number and the gifts chosen in CollectData. It is set only when at
        /// least one gift was confirmed. OnPaymentAdded consumes it and resets it to null.
        /// </summary>
        private Tuple<String, List<IProduct>> UnprocessedGifts { get; set; }
        
        /// <summary>
        /// Copies the discount fraction from settings. CalculateMaxDiscount reads the setting
        /// directly rather than this property.
        /// </summary>
        private Decimal MaxDiscount { get; set; }

        /// <summary>
        /// Static flag that lets only one background pass of ProcessOfflineOrders run at a time
        /// across all instances.
        /// </summary>
        private static bool Processing { get; set; }

        #endregion

        #region Processor constructor
        /// <summary>
        /// Opens the three file-backed caches, subscribes to cafe session opening and closing, and
        /// prepares the phone input. Because the caches are static, a second instance replaces the
        /// cache objects with new ones over the same files.
        /// </summary>
        public SailPlayPaymentProcessor()
        {
            _failedCache = new OrderCache<List<bool>>("Failed.json");
            _giftsCache = new OrderCache<List<Guid>>("Gifts.json");
            _offlineOrders = new OrderCache<Dictionary<string, string>>("OfflineOrders.json");

            var subscriptions = new CompositeDisposable
                                    {
                                        PluginContext.Notifications.SubscribeOnCafeSessionClosing(CafeSessionClosing),
                                        PluginContext.Notifications.SubscribeOnCafeSessionOpening(CafeSessionOpening)
                                    };
            _subscriptions = subscriptions;

            numberInputSettings.EnablePhone = true;
            numberInputSettings.TabTitlePhone = LormeDor.Payment.SailPlay.Properties.Settings.Default.PaymentName;
            MaxDiscount = LormeDor.Payment.SailPlay.Properties.Settings.Default.MaxDiscount;
            UnprocessedGifts = null;
        }
        #endregion

        #region CollectData
        /// <summary>
        /// Runs before the payment item exists and decides how much of the order the loyalty
        /// payment covers. Cancelling any popup throws PaymentActionCancelledException, and refused
        /// business rules throw PaymentActionFailedException with a localized text. On success it
        /// leaves BonusToPay, and possibly UnprocessedGifts, for OnPaymentAdded to use.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, [NotNull] IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
         
            if (ReqProcessor.CheckIfOnline())//Первый запрос, если проходит, то значит, что online.
            {

                // Enabled is checked only in the online branch. The offline branch below caches a
                // cart without checking it; Pay checks the flag later.
                if (!ReqProcessor.Enabled)
                {
                    throw new Resto.Front.Api.V4.Exceptions.PaymentActionFailedException(rm.GetString("ErrorLoyalty", System.Threading.Thread.CurrentThread.CurrentCulture));
                }

                // The order's offline cart is removed before the replay starts. The background
                // pass therefore cannot register this order from its cart while the order is being
                // handled online here.
                var order = GetOrderSafe(orderId);

                //Если payment line тоже кэшировалась ранее
                _offlineOrders.Delete(orderId);
                //Попытка отправить кэш
                ProcessOfflineOrders();

                // An empty dictionary means no purchase is registered yet for this order id.
                // Otherwise the code reads the keys "UID", "Total", "Delta" and "Bonus" from it.
                Dictionary<String, Decimal> purchase = ReqProcessor.PurchaseGet(orderId);
                // Gift items are left out, so only paid positions go into
                // CalculateAvailableBonuses below.
                List<IOrderItemProduct> nonGiftPositions = order.GetProducts(PluginContext.Operations).Except(PluginContext.Operations.GetGiftsByOrder(order)).ToList();
                if (purchase.Count == 0)//Заказ еще не регистрировался
                {
                    // First registration of this order: the cashier says whether the guest is a
                    // loyalty member, and the answer chooses between the member path and the
                    // registration offer below.
                    bool isLoyaltyUser = viewManager.ShowYesNoPopup(rm.GetString("LoyaltyPopup", System.Threading.Thread.CurrentThread.CurrentCulture),
                        rm.GetString("LoyaltyUser", System.Threading.Thread.CurrentThread.CurrentCulture));
                    if (isLoyaltyUser)
                    {
                        // If the phone popup is cancelled, or it returns a result that is not a
                        // phone input, the cast gives null and the payment is cancelled.
                        var phoneInput = viewManager.ShowExtendedNumericInputPopup(rm.GetString("PhonePopup", System.Threading.Thread.CurrentThread.CurrentCulture),
                                "", numberInputSettings)
                                as IPhoneInputResult;
                        if (phoneInput == null)
                        {
                            throw new PaymentActionCancelledException();
                        }
                        PluginContext.Log.Info(phoneInput.PhoneNumber);
                        // A known phone leads into the bonus dialog. An unknown phone leads to an
                        // offer to register it.
                        if (ReqProcessor.TryGetUserSafe(phoneInput.PhoneNumber))
                        {
                            API_User user = ReqProcessor.GetUser(phoneInput.PhoneNumber);
                            PluginContext.Log.Info("Count: " + purchase.Count);
                            BonusToPay = 0;
                            // Gift items already in the order are paid from the same balance. For
                            // example, 500 confirmed points with a gift priced 120 already in the
                            // order leave 380 to spend.
                            decimal availableBonus = user.points.confirmed - PluginContext.Operations.GetGiftsPriceSumByOrder(order);
                            // The service returns the code it sent to the guest, and this method
                            // compares the typed number with it locally.
                            int verify_code = ReqProcessor.VerifyUserPhone(phoneInput.PhoneNumber);//Запрос на верификацию пользователя.
                            bool code_state = false;
                            // Each wrong code shows an error box and opens the input again. The
                            // only way out without a match is cancelling, which throws.
                            do
                            {
                                var smsPopup = viewManager.ShowInputPopup(rm.GetString("SmsPopup", System.Threading.Thread.CurrentThread.CurrentCulture),
                                            InputTypes.Number) as INumberInputResult;
                                if (smsPopup == null) throw new PaymentActionCancelledException();
                                if (smsPopup.Number == verify_code) code_state = true;
                                else
                                {
                                    UiDispatcher.Execute(() =>
                                    {
                                        var window = new UI.MessageBox(rm.GetString("ErrorCode", System.Threading.Thread.CurrentThread.CurrentCulture))
                                        {
                                            AllowsTransparency = true,
                                            Owner = null
                                        };

                                        window.ShowDialog();
                                    });
                                }
                            }
                            while(!code_state);

                            // The popup title shows the guest's first and middle name, and the
                            // message starts with the bonus balance computed above.
                            bool useBonuses = viewManager.ShowYesNoPopup(String.Format("{0} {1}", user.first_name, user.middle_name),
                                availableBonus + rm.GetString("UseBonuses", System.Threading.Thread.CurrentThread.CurrentCulture));
                            if (useBonuses)
                            {
                                // The gift entry is offered only when at least one gift is
                                // affordable now. Entries are matched by their localized text
                                // rather than by index, because the list shrinks during the loop.
                                int choice;
                                var gifts = new List<IProduct>();
                                List<String> menu = new List<String>();
                                if (ReqProcessor.Available_gifts(availableBonus, order).Count > 0)
                                {
                                    menu.Add(rm.GetString("GetGift", System.Threading.Thread.CurrentThread.CurrentCulture));
                                }
                                menu.Add(rm.GetString("PayBonus", System.Threading.Thread.CurrentThread.CurrentCulture));
                                // The loop ends when the chooser is closed (-1) or no entries
                                // remain. Paying with bonuses removes its own entry, so it can be
                                // chosen once. Gifts can be picked repeatedly, each pick lowering
                                // availableBonus.
                                do
                                {
                                    choice = viewManager.ShowChooserPopup(rm.GetString("AvailableBonus", System.Threading.Thread.CurrentThread.CurrentCulture) + availableBonus + ".",
                                        menu, -1, ButtonWidth.Maximum);
                                    if (choice != -1)
                                    {
                                        if (menu[choice] == rm.GetString("GetGift", System.Threading.Thread.CurrentThread.CurrentCulture))
                                        {
                                            // Gifts are requested again with the already reduced
                                            // balance, so earlier picks narrow what is offered.
                                            List<IProduct> availableGifts = ReqProcessor.Available_gifts(availableBonus, order);
                                            if (availableGifts.Count > 0)
                                            {
                                                var giftNames = new List<String>();
                                                foreach (IProduct product in availableGifts)
                                                {
                                                    // Each button shows the gift name, a line break,
                                                    // then the price as a double followed by the
                                                    // localized bonus word.
                                                    giftNames.Add(product.Name + Environment.NewLine + Convert.ToDouble(product.Price) +
                                                        rm.GetString("Bonus", System.Threading.Thread.CurrentThread.CurrentCulture));
                                                }
                                                int giftChoice = viewManager.ShowChooserPopup(rm.GetString("AvailableBonus", System.Threading.Thread.CurrentThread.CurrentCulture) + availableBonus +
                                                    rm.GetString("AvailableGifts", System.Threading.Thread.CurrentThread.CurrentCulture), giftNames, -1, ButtonWidth.Maximum);
                                                if (giftChoice >= 0)
                                                {
                                                    IProduct gift = availableGifts[giftChoice];
                                                    if (viewManager.ShowYesNoPopup(String.Format("{0} {1} {2}", user.first_name, user.middle_name, user.last_name),
                                                        rm.GetString("GiftConfirm", System.Threading.Thread.CurrentThread.CurrentCulture) + gift.Name + "?"))
                                                    {
                                                        gifts.Add(gift);
                                                        // Convert.ToInt32 rounds a decimal price to the
                                                        // nearest integer with ties to even. A price of 99.5
                                                        // costs 100 bonuses, and 98.5 costs 98.
                                                        availableBonus -= Convert.ToInt32(gift.Price);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                UiDispatcher.Execute(() =>
                                                {
                                                    var window = new UI.MessageBox(rm.GetString("ErrorListingGifts", System.Threading.Thread.CurrentThread.CurrentCulture))
                                                    {
                                                        AllowsTransparency = true,
                                                        Owner = null
                                                    };
                                                    window.ShowDialog();
                                                    // Removes the first menu entry, which is the gift
                                                    // option whenever it is present, so it is not
                                                    // offered again after no gifts were found.
                                                    menu.Remove(menu.First());
                                                });
                                            }
                                        }
                                        else if (menu[choice] == rm.GetString("PayBonus", System.Threading.Thread.CurrentThread.CurrentCulture))
                                        {
                                            // Caps the spend per order, counting only non-gift
                                            // positions.
                                            int maxBonus = CalculateMaxDiscount(order);
                                            do
                                            {
                                                var bonusPopup = viewManager.ShowInputPopup(rm.GetString("BonusToPay", System.Threading.Thread.CurrentThread.CurrentCulture) + Environment.NewLine +
                                                    rm.GetString("AvailableBonus", System.Threading.Thread.CurrentThread.CurrentCulture) + availableBonus,
                                                    InputTypes.Number) as INumberInputResult;
                                                // A cancelled input counts as 0. That passes both
                                                // checks below and ends the loop without spending
                                                // anything.
                                                if (bonusPopup == null) BonusToPay = 0;
                                                else BonusToPay = bonusPopup.Number;
                                                // Asking for more than the balance aborts the
                                                // payment. Asking for more than maxBonus only shows
                                                // a warning, and the loop asks again.
                                                if (BonusToPay > availableBonus)
                                                {
                                                    throw new PaymentActionFailedException(rm.GetString("ErrorBonus", System.Threading.Thread.CurrentThread.CurrentCulture));
                                                }
                                                if (BonusToPay > maxBonus)
                                                {
                                                    UiDispatcher.Execute(() =>
                                                    {
                                                        var window = new UI.MessageBox(maxBonus + rm.GetString("BonusTooMuch", System.Threading.Thread.CurrentThread.CurrentCulture))
                                                        {
                                                            AllowsTransparency = true,
                                                            Owner = null
                                                        };
                                                        window.ShowDialog();
                                                    });
                                                }
                                            }
                                            while (BonusToPay > maxBonus);
                                            // Lowers the displayed balance by the amount spent.
                                            // The last menu entry is always the pay option, so
                                            // removing it stops it from being chosen twice.
                                            availableBonus -= BonusToPay;
                                            menu.Remove(menu.Last());
                                        }
                                    }
                                }
                                while (choice != -1 && menu.Any());
                                // Gifts are only remembered here with the phone number. The
                                // service is asked for each gift later, in OnPaymentAdded.
                                if (gifts.Count > 0)
                                {
                                    UnprocessedGifts = new Tuple<String, List<IProduct>>(phoneInput.PhoneNumber, gifts);
                                }
                                // The bonus amount to spend is rounded to an integer before the
                                // calculation. The string result is then sent with the purchase,
                                // and that call returns the new purchase dictionary.
                                int bonus = ReqProcessor.CalculateAvailableBonuses(nonGiftPositions, Convert.ToInt32(BonusToPay), phoneInput.PhoneNumber);
                                purchase = ReqProcessor.PurchaseAdd(phoneInput.PhoneNumber, bonus.ToString(), orderId, false);
                            }
                            else
                            {
                                int bonus = ReqProcessor.CalculateAvailableBonuses(nonGiftPositions, 0, phoneInput.PhoneNumber);
                                purchase = ReqProcessor.PurchaseAdd(phoneInput.PhoneNumber, bonus.ToString(), orderId, false);
                            }
                            // Turns the purchase into the payment amount. For example, an order
                            // sum of 1000 with gifts worth 120 and a returned Total of 780 gives a
                            // payment of 100.
                            BonusToPay = order.ResultSum - PluginContext.Operations.GetGiftsPriceSumByOrder(order) - purchase["Total"];
                            PluginContext.Log.Info("Purchase Added");
                            UiDispatcher.Execute(() =>
                            {
                                var window = new UI.MessageBox(purchase["Delta"] + rm.GetString("BonusToAdd", System.Threading.Thread.CurrentThread.CurrentCulture))
                                {
                                    AllowsTransparency = true,
                                    Owner = null
                                };
                                window.ShowDialog();
                            });
                        }
                        else
                        {
                            // For an unknown phone the cashier either registers the guest now or
                            // cancels the payment.
                            bool registerNeeded = viewManager.ShowYesNoPopup(rm.GetString("UserNotFound", System.Threading.Thread.CurrentThread.CurrentCulture),
                                rm.GetString("RegisterOption", System.Threading.Thread.CurrentThread.CurrentCulture));
                            if (registerNeeded)
                            {
                                // The guest is added first, and then a purchase with no bonuses
                                // spent is registered, with true as the last argument.
                                ReqProcessor.PJaddUser(phoneInput.PhoneNumber);
                                int bonus = ReqProcessor.CalculateAvailableBonuses(nonGiftPositions, 0, phoneInput.PhoneNumber);
                                purchase = ReqProcessor.PurchaseAdd(phoneInput.PhoneNumber, bonus.ToString(), orderId, true);
                                UiDispatcher.Execute(() =>
                                {
                                    var window = new UI.MessageBox(rm.GetString("OnRegister", System.Threading.Thread.CurrentThread.CurrentCulture) + phoneInput.PhoneNumber)
                                    {
                                        AllowsTransparency = true,
                                        Owner = null
                                    };
                                    window.ShowDialog();
                                });
                                BonusToPay = order.ResultSum - PluginContext.Operations.GetGiftsPriceSumByOrder(order) - purchase["Total"];
                                PluginContext.Log.Info("Purchase Added");
                                UiDispatcher.Execute(() =>
                                {
                                    var window = new UI.MessageBox(purchase["Delta"] + rm.GetString("BonusToAdd", System.Threading.Thread.CurrentThread.CurrentCulture))
                                    {
                                        AllowsTransparency = true,
                                        Owner = null
                                    };
                                    window.ShowDialog();
                                });
                            }
                            else throw new PaymentActionCancelledException();
                        }
                    }
                    else
                    {
                        // A guest who is not a member can still be registered on the spot.
                        // Declining cancels the payment.
                        bool registerNeeded = viewManager.ShowYesNoPopup("", rm.GetString("RegisterOption", System.Threading.Thread.CurrentThread.CurrentCulture));
                        if (registerNeeded)
                        {
                            var phoneInput = viewManager.ShowExtendedNumericInputPopup(rm.GetString("PhonePopup", System.Threading.Thread.CurrentThread.CurrentCulture),
                                    "", numberInputSettings)
                                    as IPhoneInputResult;
                            if (phoneInput == null)
                            {
                                throw new PaymentActionCancelledException();
                            }
                            // This path requires an unregistered phone. A phone the service
                            // already knows fails the payment instead of continuing on the member
                            // path.
                            if (!ReqProcessor.TryGetUserSafe(phoneInput.PhoneNumber))
                            {
                                ReqProcessor.PJaddUser(phoneInput.PhoneNumber);
                                int bonus = ReqProcessor.CalculateAvailableBonuses(nonGiftPositions, 0, phoneInput.PhoneNumber);
                                purchase = ReqProcessor.PurchaseAdd(phoneInput.PhoneNumber, bonus.ToString(), orderId, true);
                                BonusToPay = order.ResultSum - PluginContext.Operations.GetGiftsPriceSumByOrder(order) - purchase["Total"];
                                UiDispatcher.Execute(() =>
                                {
                                    var window = new UI.MessageBox(rm.GetString("OnRegister", System.Threading.Thread.CurrentThread.CurrentCulture) + phoneInput.PhoneNumber)
                                    {
                                        AllowsTransparency = true,
                                        Owner = null
                                    };
                                    window.ShowDialog();
                                });
                            }
                            else
                            {
                                throw new Resto.Front.Api.V4.Exceptions.PaymentActionFailedException(rm.GetString("ErrorRegistered", System.Threading.Thread.CurrentThread.CurrentCulture));
                            }
                        }
                        else throw new PaymentActionCancelledException();
                    }
                }
                else if (viewManager.ShowYesNoPopup(rm.GetString("AlreadyRegisteredPopup", System.Threading.Thread.CurrentThread.CurrentCulture),
                     rm.GetString("AlreadyRegisteredMessage", System.Threading.Thread.CurrentThread.CurrentCulture)))//Уже есть с таким id какая-то запись
                {
                    // A purchase already exists for this order id and the cashier chose to keep
                    // it. The phone is asked again to check that the purchase belongs to the same
                    // user.
                    var phonePopup = viewManager.ShowExtendedNumericInputPopup(rm.GetString("PhonePopup", System.Threading.Thread.CurrentThread.CurrentCulture),
                            "", numberInputSettings)
                            as IPhoneInputResult;
                    // Without a phone the existing purchase cannot be checked, so its gifts and
                    // the purchase itself are removed before the payment fails.
                    if (phonePopup == null)
                    {
                        PluginContext.Log.Info("No Phone Input");
                        DeletePurchaseAndGifts(order);
                        PluginContext.Log.Info("Purchase Deleted");
                        throw new Resto.Front.Api.V4.Exceptions.PaymentActionFailedException(rm.GetString("ErrorWrongUser", System.Threading.Thread.CurrentThread.CurrentCulture));
                    }
                    PluginContext.Log.Info(phonePopup.PhoneNumber);
                    if (ReqProcessor.TryGetUserSafe(phonePopup.PhoneNumber))
                    {
                        API_User user = ReqProcessor.GetUser(phonePopup.PhoneNumber);
                        // The stored UID is a decimal, so the user id is cast to decimal before
                        // the two are compared. A mismatch removes the purchase and its gifts.
                        if (purchase["UID"] != (decimal) user.id)
                        {
                            PluginContext.Log.Info("Wrong User: " + purchase["UID"]);
                            DeletePurchaseAndGifts(order);
                            PluginContext.Log.Info("Purchase Deleted");
                            throw new Resto.Front.Api.V4.Exceptions.PaymentActionFailedException(rm.GetString("ErrorWrongUser", System.Threading.Thread.CurrentThread.CurrentCulture));
                        }
                        // BonusToPay still holds the value left by the previous CollectData on
                        // this instance. For example, order 1000, no gifts, bonus 100 and Total
                        // 900 match. If an item of 200 was added since, 1200 - 100 = 1100 no
                        // longer equals 900, so the bonus amount is asked again.
                        if (order.ResultSum - BonusToPay - PluginContext.Operations.GetGiftsPriceSumByOrder(order) != purchase["Total"])
                        {//кэшированные позиции отличаются от реального заказа
                            UiDispatcher.Execute(() =>
                            {
                                var window = new UI.MessageBox(rm.GetString("PurchaseChanged", System.Threading.Thread.CurrentThread.CurrentCulture))
                                {
                                    AllowsTransparency = true, 
                                    Owner = null
                                };
                                window.ShowDialog();
                            });
                            // The old purchase's Bonus value is added to the rounded confirmed
                            // points, because that purchase is deleted and registered again below.
                            decimal availableBonus = Convert.ToInt32(user.points.confirmed) + purchase["Bonus"];
                            int maxBonus = CalculateMaxDiscount(order);
                            do
                            {
                                var bonusPopup = viewManager.ShowInputPopup(rm.GetString("BonusToPay", System.Threading.Thread.CurrentThread.CurrentCulture) + Environment.NewLine +
                                    rm.GetString("AvailableBonus", System.Threading.Thread.CurrentThread.CurrentCulture) + availableBonus,
                                    InputTypes.Number) as INumberInputResult;
                                if (bonusPopup == null) BonusToPay = 0;
                                else BonusToPay = bonusPopup.Number;
                                // Unlike the first registration, exceeding the balance here also
                                // removes the existing purchase and its gifts before the payment
                                // fails.
                                if (BonusToPay > availableBonus)
                                {
                                    DeletePurchaseAndGifts(order);
                                    UiDispatcher.Execute(() =>
                                    {
                                        var window = new UI.MessageBox(rm.GetString("PurchaseChanged", System.Threading.Thread.CurrentThread.CurrentCulture))
                                        {
                                            AllowsTransparency = true,
                                            Owner = null
                                        };
                                        window.ShowDialog();
                                    });
                                    throw new PaymentActionFailedException(rm.GetString("ErrorBonus", System.Threading.Thread.CurrentThread.CurrentCulture));
                                }
                                if (BonusToPay > maxBonus)
                                {
                                    UiDispatcher.Execute(() =>
                                    {
                                        var window = new UI.MessageBox(maxBonus + rm.GetString("BonusTooMuch", System.Threading.Thread.CurrentThread.CurrentCulture))
                                        {
                                            AllowsTransparency = true,
                                            Owner = null
                                        };
                                        window.ShowDialog();
                                    });
                                }
                            }
                            while (BonusToPay > maxBonus);
                            // The old purchase is deleted by order id before the new one is added
                            // under the same id.
                            ReqProcessor.DeletePurchase(order.Id.ToString());
                            int bonus = ReqProcessor.CalculateAvailableBonuses(nonGiftPositions, Convert.ToInt32(BonusToPay), phonePopup.PhoneNumber);
                            purchase = ReqProcessor.PurchaseAdd(phonePopup.PhoneNumber, bonus.ToString(), orderId, false);
                        }
                    }
                    // Also reached when the phone is unknown to the service. The existing purchase
                    // is then kept as it is, and its Total alone sets the payment amount.
                    BonusToPay = order.ResultSum - PluginContext.Operations.GetGiftsPriceSumByOrder(order) - purchase["Total"];
                    PluginContext.Log.Info("Purchase Added");
                    UiDispatcher.Execute(() =>
                    {
                        var window = new UI.MessageBox(purchase["Delta"] + rm.GetString("BonusToAdd", System.Threading.Thread.CurrentThread.CurrentCulture))
                        {
                            AllowsTransparency = true,
                            Owner = null
                        };
                        window.ShowDialog();
                    });
                }
                else
                {
                    // Declining the existing purchase deletes it remotely and clears the order's
                    // gift cache entry; gift items in the order stay. The payment is then
                    // cancelled.
                    DeletePurchase(order.Id);
                    PluginContext.Log.Info("Purchase Deleted");
                    UiDispatcher.Execute(() =>
                    {
                        var window = new UI.MessageBox(rm.GetString("OrderDeletedPopup", System.Threading.Thread.CurrentThread.CurrentCulture)) { AllowsTransparency = true, Owner = null };
                        window.ShowDialog();
                    });
                    throw new Resto.Front.Api.V4.Exceptions.PaymentActionCancelledException();
                }
            }
            else //WhenOffline
            {
                // Offline branch: the first attempt for an order asks for the phone and caches a
                // cart. Later attempts rebuild the cart from the cached phone.
                var order = GetOrderSafe(orderId);
                if (!_offlineOrders.Contains(orderId))
                {
                    bool isLoyaltyUser = viewManager.ShowYesNoPopup(rm.GetString("LoyaltyPopup", System.Threading.Thread.CurrentThread.CurrentCulture),
                        rm.GetString("LoyaltyUser", System.Threading.Thread.CurrentThread.CurrentCulture));
                    if (isLoyaltyUser)
                    {
                        var phonePopup = viewManager.ShowExtendedNumericInputPopup(rm.GetString("PhonePopup", System.Threading.Thread.CurrentThread.CurrentCulture),
                                        "", numberInputSettings)
                                        as IPhoneInputResult;
                        if (phonePopup == null)
                        {
                            throw new PaymentActionCancelledException();
                        }
                        // The cart is built from every product of the order with the phone number,
                        // and stored under the order id for the background replay.
                        var offer = ReqProcessor.ConstructCart(PluginContext.Operations.GetProductsByOrder(order), phonePopup.PhoneNumber);
                        _offlineOrders.AddOrUpdate(orderId, offer);
                        UiDispatcher.Execute(() =>
                        {
                            var window = new UI.MessageBox(rm.GetString("OfflineOrderCached", System.Threading.Thread.CurrentThread.CurrentCulture)) { AllowsTransparency = true, Owner = null };
                            window.ShowDialog();
                        });

                        // An offline payment is recorded with sum 0, because OnPaymentAdded also
                        // adds no gift prices for orders in the offline cache.
                        BonusToPay = 0;
                    }
                    else throw new PaymentActionCancelledException();
                }
                else
                {
                    Dictionary<String, String> cachedOffer;
                    // The cart is rebuilt from the order's current products with the phone cached
                    // earlier, so the stored cart follows changes made to the order between
                    // attempts.
                    _offlineOrders.TryGetById(orderId, out cachedOffer);
                    String phoneNumber;
                    cachedOffer.TryGetValue("user_phone", out phoneNumber);
                    var offer = ReqProcessor.ConstructCart(PluginContext.Operations.GetProductsByOrder(order), phoneNumber);
                    _offlineOrders.AddOrUpdate(orderId, offer);
                    BonusToPay = 0;
                }
            }

        }
        #endregion

        #region After payment added
        /// <summary>
        /// Runs after the payment item is added to the order. Any exception is logged and
        /// swallowed, so the payment keeps whatever sum it had when the failure happened.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            try {

                #region Gifts
                // Each gift is requested from the service under a new Guid, which also becomes the
                // order item id. Only gifts the service accepts are added, in one edit session, to
                // the first guest of the order.
                if (UnprocessedGifts != null)
                {
                    var giftsIds = new List<Guid>();
                    IExistingOrderStub orderStub = order.ToEntityStub();
                    // If the order has no guest, First throws before any item is added. The outer
                    // catch logs it, and the payment sum is left unchanged.
                    IExistingOrderItemGuestStub guestStub = PluginContext.Operations.TryGetGuestsByOrder(order).First().ToEntityStub();
                    IEditSession session = operations.CreateEditSession();
                    foreach (IProduct gift in UnprocessedGifts.Item2)
                    {
                        Guid giftId = Guid.NewGuid();
                        if (ReqProcessor.GetGift(UnprocessedGifts.Item1, gift.Id.ToString(), giftId))
                        {
                            session.AddOrderItemProduct(giftId, (Decimal)1, gift, orderStub, guestStub);
                            giftsIds.Add(giftId);
                        }
                        else
                        {
                            UiDispatcher.Execute(() =>
                            {
                                var window = new UI.MessageBox(rm.GetString("ErrorAddingGift", System.Threading.Thread.CurrentThread.CurrentCulture) + gift.Name) { AllowsTransparency = true, Owner = null};
                                window.ShowDialog();
                            });
                        }
                    }
                    UnprocessedGifts = null;
                    // The ids are cached before submitting, so later deletion can find the gift
                    // items through GetOrderGifts.
                    _giftsCache.AddOrUpdate(order.Id, giftsIds);
                    operations.SubmitChanges(operations.GetCredentials(), session);
                    // The order is read again after submitting, so the gift prices and the payment
                    // lookup below see the new items.
                    order = operations.TryGetOrderById(order.Id);//Обновление заказ

                }
                #endregion
                // The payment covers bonuses plus gift prices. For example, 100 bonuses and a gift
                // of 120 give 220, passed as all three sum arguments. Offline orders add no gift
                // prices.
                decimal giftsPriceSum = _offlineOrders.Contains(order.Id) ? 0 : PluginContext.Operations.GetGiftsPriceSumByOrder(order);
                PluginContext.Log.Info(String.Format("Trying to add purchase, bonus: {0}", BonusToPay));
                // The payment item is fetched again from the current order by its id before its
                // sum is changed.
                paymentItem = order.GetPayment(operations, paymentItem.Id);
                operations.ChangePaymentItemSum(BonusToPay + giftsPriceSum, BonusToPay + giftsPriceSum, BonusToPay + giftsPriceSum, paymentItem, order, operations.GetCredentials());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error occured", ex);
            }
        }
        #endregion

        /// <summary>
        /// Pay moves no money and sends no request. It only refuses the payment when the request
        /// processor is disabled; the amount was already fixed in OnPaymentAdded.
        /// </summary>
        public void Pay(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            if (!ReqProcessor.Enabled)
            {
                throw new Resto.Front.Api.V4.Exceptions.PaymentActionFailedException(rm.GetString("ErrorLoyalty", System.Threading.Thread.CurrentThread.CurrentCulture));
            }
        }

        /// <summary>
        /// The body is empty: cancelling the payment sends no request and changes no cache.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
        }

        /// <summary>
        /// The body is empty: returning the payment sends no request and changes no cache.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
        }

        #region Service functions
        /// <summary>
        /// Returns null when orderId has no value; otherwise it returns the result of
        /// TryGetOrderById.
        /// </summary>
        [CanBeNull]
        public static IOrder GetOrderSafe(Guid? orderId)
        {
            IOrder order = orderId.HasValue ? PluginContext.Operations.TryGetOrderById(orderId.Value) : null;
            return order;
        }

        /// <summary>
        /// Only logs when the cafe session closes.
        /// </summary>
        private void CafeSessionClosing([NotNull] IReceiptPrinter printer, [NotNull] IProgressBar progressBar)
        {
            PluginContext.Log.Info("Cafe Session Closing.");
        }

        /// <summary>
        /// Delegates to the interactive request processor.
        /// </summary>
        public static void Sync()
        {
            ReqProcessor.Sync();
        }

        /// <summary>
        /// Processes order confirmation with SailPlayRequestProcessor as argument
        /// </summary>
        internal static bool PurchaseConfirm(Guid orderId, SailPlayRequestProcessor processor)
        {
            // The order's gift cache entry is cleared before confirming, whatever the request
            // returns. The caller gets the confirmation result.
            ProcessSailPlayOrder(orderId);
            return processor.PurchaseConfirm(orderId.ToString());
        }

        internal static bool PurchaseConfirm(Guid orderId)
        {
            return PurchaseConfirm(orderId, ReqProcessor);
        }

        /// <summary>
        /// Processes anonymous (non-registered user) purchase with SailPlayRequestProcessor as argument
        /// </summary>
        internal static void TryAddAnonymousPurchase(IOrder order, SailPlayRequestProcessor processor)
        {
            // A purchase is registered only if none exists for the order yet. It uses an empty
            // phone, all products including gifts, no bonuses spent, and true as the last
            // argument.
            Dictionary<String, Decimal> purchase = processor.PurchaseGet(order.Id);
            if (purchase.Count == 0)
            {
                int bonus = processor.CalculateAvailableBonuses(order.GetProducts(PluginContext.Operations), 0, String.Empty);
                processor.PurchaseAdd(String.Empty, bonus.ToString(), order.Id, true);
            }
        }

        internal static void TryAddAnonymousPurchase(IOrder order)
        {
            TryAddAnonymousPurchase(order, ReqProcessor);
        }

        /// <summary>
        /// Removes purchase with SailPlayRequestProcessor as argument
        /// </summary>
        internal static void DeletePurchase(Guid orderId, SailPlayRequestProcessor processor)
        {
            // The remote purchase is deleted first, then the order's gift cache entry is cleared.
            // Gift items in the order itself are not touched.
            processor.DeletePurchase(orderId.ToString());
            ProcessSailPlayOrder(orderId);
        }

        internal static void DeletePurchase(Guid orderId)
        {
            DeletePurchase(orderId, ReqProcessor);
        }

        /// <summary>
        /// Takes the order id as a string and skips the gift cache, unlike DeletePurchase.
        /// </summary>
        internal static void DeleteDelivery(String orderId)
        {
            ReqProcessor.DeletePurchase(orderId);
        }

        /// <summary>
        /// Confirms by string id with the interactive processor, without touching the gift cache.
        /// </summary>
        internal static bool ConfirmDelivery(String orderId)
        {
            return ReqProcessor.PurchaseConfirm(orderId);
        }

        internal static bool HasGifts(IOrder order)
        {
            // True when OnPaymentAdded cached gift item ids for the order and no confirmation or
            // deletion has cleared them since.
            return _giftsCache.Contains(order.Id);
        }

        internal static bool IsOfflineProcessing(IOrder order)
        {
            // True while a cart is cached for the order, that is, until the replay or a later
            // online CollectData removes it.
            return _offlineOrders.Contains(order.Id);
        }

        /// <summary>
        /// Removes gifts and marks order as processed with SailPlayRequestProcessor as argument
        /// </summary>
        internal static void DeleteGifts(IOrder order, List<Guid> gifts, SailPlayRequestProcessor processor)
        {
            // For each gift the cached list is read again, the id removed and the list written
            // back before the remote deletion. If it fails midway, the ids not yet handled stay
            // cached.
            foreach (Guid gift in gifts)
            {
                List<Guid> giftsRemaining = GetOrderGifts(order).ToList();
                giftsRemaining.Remove(gift);
                _giftsCache.AddOrUpdate(order.Id, giftsRemaining);
                processor.DeleteGift(gift);
            }
        }

        internal static void DeleteGifts(IOrder order, List<Guid> gifts)
        {
            DeleteGifts(order, gifts, ReqProcessor);
        }

        internal static void ProcessSailPlayOrder(Guid orderId)
        {
            _giftsCache.Delete(orderId);
        }

        /// <summary>
        /// Removes order's gifts and purchase with SailPlayRequestProcessor as argument
        /// </summary>
        internal static void DeletePurchaseAndGifts(IOrder order, SailPlayRequestProcessor processor)
        {
            // The list is copied before DeleteGifts rewrites the cache entry. DeletePurchase then
            // clears that entry completely.
            var gifts = GetOrderGifts(order).ToList();
            DeleteGifts(order, gifts, processor);
            DeletePurchase(order.Id, processor);
        }

        internal static void DeletePurchaseAndGifts(IOrder order)
        {
            DeletePurchaseAndGifts(order, ReqProcessor);
        }

        internal static int CalculateMaxDiscount(IOrder order)
        {
            var nonGiftPositions = PluginContext.Operations.GetProductsByOrder(order).Except(PluginContext.Operations.GetGiftsByOrder(order));
            // Each non-gift position is floored on its own. With a fraction of 0.3, positions of
            // 155 and 99.9 give floor(46.5) + floor(29.97) = 46 + 29 = 75, one less than flooring
            // the total 76.47.
            return nonGiftPositions.Sum(position => Convert.ToInt32(Math.Floor(position.ResultSum * LormeDor.Payment.SailPlay.Properties.Settings.Default.MaxDiscount)));
        }

        internal static void DeleteOfflineOrder(IOrder order)
        {
            // Drops the cached cart, so neither the background replay nor a later offline attempt
            // sees it.
            _offlineOrders.Delete(order.Id);
        }

        // ПРоцессинг
        internal static void ProcessOfflineOrders()
        {
            // A pass that is already running makes later calls return at once. Processing is set
            // before the task starts, so a call right after this one does not start a second pass.
            if (Processing)
                return;
            Processing = true;
            // The work runs on a thread-pool task, so callers such as CollectData continue without
            // waiting for it.
            Task.Run(() =>
            {
                // The result of this check is not used. Each later request may still fail, and the
                // catch for that order handles it.
                SpareReqProcessor.CheckIfOnline();
                var orderIds = new List<Guid>();
                foreach (var pair in _offlineOrders)
                {
                    try
                    {
                        var iorder = PluginContext.Operations.TryGetOrderById(pair.Key);
                        // Only orders that are gone or closed are replayed. Carts of open orders
                        // stay cached for a later pass.
                        if (iorder == null || iorder.Status == OrderStatus.Closed)
                        {
                            // Bonuses are calculated from the cached cart. The phone comes from
                            // its "user_phone" entry and is null when that entry is absent.
                            int bonus = SpareReqProcessor.CalculateBonuses(pair.Value);
                            String phoneNumber;
                            pair.Value.TryGetValue("user_phone", out phoneNumber);
                            SpareReqProcessor.PurchaseAdd(phoneNumber, bonus.ToString(), pair.Key, false);
                            SpareReqProcessor.PurchaseConfirm(pair.Key.ToString());
                            //Предполагается, что заказ является закрытым.
                            orderIds.Add(pair.Key);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed order stays in the cache and is tried again on the next pass.
                        PluginContext.Log.Error("Error while processing offline order #" + pair.Key, e);
                    }
                }
                foreach (var orderId in orderIds)
                {
                    // Deletion waits until the loop has ended, so the cache is not changed while
                    // it is being enumerated.
                    _offlineOrders.Delete(orderId);
                }
                ProcessFailedOrders();//Обработка заказов, операции по которым не закончились в процессе оплаты
                // The flag is cleared only after both passes, so a call made meanwhile returns
                // without starting a second pass.
                Processing = false;
            });
        }

        internal static bool CheckOnlineStatus()
        {
            // Uses the interactive processor, so its result reflects the connection the cashier's
            // requests use.
            return ReqProcessor.CheckIfOnline();
        }



        #region public Service functions
        
        public static List<Guid> GetOrderGifts(IOrder order)
        {
            // A missing entry gives an empty list, so callers can iterate without checking for
            // null.
            _giftsCache.TryGetById(order.Id, out var gifts);
            return gifts ?? new List<Guid>();
        }


        internal static void AddFailedOrder(IOrder order, List<bool> status)
        {
            // Stores the flags for ProcessFailedOrders, which reads only the first one on the next
            // background pass.
            _failedCache.AddOrUpdate(order.Id, status);
        }

        private static void ProcessFailedOrders()
        {
            var toDelete = new List<Guid>();
            foreach (var pair in _failedCache)
            {
                try
                {
                    // A first flag of true confirms the purchase. If confirmation returns false
                    // and the order still exists, an anonymous purchase is registered for it
                    // instead.
                    if (pair.Value.First())
                    {
                        PluginContext.Log.Info(String.Format("Order #{0} confirmation.", pair.Key));
                        bool requestStatus = PurchaseConfirm(pair.Key, SpareReqProcessor);
                        if (!requestStatus)
                        {
                            IOrder order = PluginContext.Operations.TryGetOrderById(pair.Key);
                            if (order != null)
                            {
                                TryAddAnonymousPurchase(order, SpareReqProcessor);
                                PluginContext.Log.Info("Order not exist, confirmed.");
                            }
                            else PluginContext.Log.Warn(String.Format("Order #{0} returned null", pair.Key));
                        }
                        else PluginContext.Log.Info(String.Format("Order #{0} confirmed.", pair.Key));
                    }
                    else
                    {
                        // If the order is no longer found, this call throws on the null order. The
                        // error is logged, and the entry stays for the next pass.
                        DeletePurchaseAndGifts(GetOrderSafe(pair.Key), SpareReqProcessor);
                        PluginContext.Log.Info(String.Format("Order #{0} deletion confirmed.", pair.Key));
                    }
                    // An entry is removed only after its branch finished without an exception.
                    // Failed entries are retried on later passes.
                    toDelete.Add(pair.Key);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(String.Format("Failed to process order #{0}", pair.Key), e);
                }
            }
            foreach (var orderId in toDelete)
            {
                _failedCache.Delete(orderId);
            }
        }



        #endregion



        #endregion

        #region Notifications handlers
        /// <summary>
        /// Обработчик события - открытия кассовой смены.
        /// </summary>
        /// <param name="printer">Данные о принтере.</param>
        private void CafeSessionOpening([NotNull] IReceiptPrinter printer, [NotNull] IProgressBar progressBar)
        {
            // Only logs when the cafe session opens.
            PluginContext.Log.Info("Cafe Session Opening.");
        }



        #endregion
        /// <summary>
        /// Освобождение используемых ресурсов
        /// </summary>
        public void Dispose()
        {
            // Releases only the notification subscriptions. The static caches and request
            // processors remain in use by other instances and the background pass.
            _subscriptions?.Dispose();
            PluginContext.Log.Info(GetType() + " disposed");
        }

        /// <summary>
        /// Не используется - при оплате бонусами, оплата на сумму считается "предварительной", и меняется сумма.
        /// Так как предварительная оплата не может редактироваться, единственный способ решить эту проблему - установить, чтобы хотя бы один пользователь в системе мог резактировать (искюечение - сам кассир).
        /// Это неудобно, но это единственный способ внести измения 
        /// </summary>
        public bool OnPreliminaryPaymentEditing([NotNull] IOrder order, [NotNull] IPaymentItem paymentItem, [NotNull] IUser cashier, [NotNull] IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            // Throwing on every call refuses any editing of the preliminary payment through this
            // processor.
            throw new Resto.Front.Api.V4.Exceptions.PaymentActionFailedException();
        }


    }

}
