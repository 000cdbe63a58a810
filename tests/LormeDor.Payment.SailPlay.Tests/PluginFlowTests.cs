/*
 * Drives the plug-in through the till that hosts it: catalogue sync, the payment dialogue, payment
 * items with gifts, order and delivery status changes, offline queuing and the online notices. A
 * few helpers prepare state: the dialogue's private outcome is set by reflection, a purchase is
 * registered through ApiClient, and the service is stopped around an action. Several tests seed
 * the plug-in's JSON order caches and then call RestartPlugin, so the plug-in reads them on load.
 * WaitFor covers work sent in the background once the service answers again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LormeDor.Payment.SailPlay.iiko;
using LormeDor.Payment.SailPlay.SailPlay.API;
using LormeDor.Payment.SailPlay.Services;
using Resto.Front.Api.V6;
using Resto.Front.Api.V6.Data.Assortment;
using Resto.Front.Api.V6.Data.Brd;
using Resto.Front.Api.V6.Data.Orders;
using Resto.Front.Api.V6.Exceptions;
using Resto.Front.StandIn;
using SailPlayStandIn;
using Xunit;

namespace LormeDor.Payment.SailPlay.Tests
{
    /// <summary>
    /// The plug-in's payment, sync, order and delivery flows, run through the till that loads it,
    /// against the stand-in service.
    /// </summary>
    public class PluginFlowTests : TillTest
    {
        /// <summary>
        /// The plug-in's processor is looked up under the name "SailPlay".
        /// </summary>
        private IExternalPaymentProcessor Processor => Till.PaymentSystems["SailPlay"];

        /// <summary>
        /// Counts the recorded service calls whose path ends with the given method, such as
        /// "products/edit/".
        /// </summary>
        private int CallCount(string method) => Service.Calls.Count(c => c.EndsWith(method));

        /// <summary>Registers the order's purchase for the member, as the payment dialogue does.</summary>
        private void RegisterPurchase(IOrder order, Member member)
        {
            var cartId = ApiClient.CalculateAvailableBonuses(Till.GetProductsByOrder(order), 0, member.Id.ToString());
            ApiClient.PurchaseAdd(member.Id, cartId.ToString(), order.Id);
        }

        /// <summary>
        /// Adds the SailPlay payment item and lets the plug-in handle it. The dialogue's outcome (points
        /// to pay and a chosen gift) is set as its WPF popups would leave it, since they cannot open here.
        /// </summary>
        private PaymentItem PayWithGift(Order order, Member member, decimal bonus)
        {
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // BonusToPay and UnprocessedGifts are private, so they are set by reflection; if
            // either is renamed, GetProperty returns null and the SetValue call throws
            // NullReferenceException.
            Processor.GetType().GetProperty("BonusToPay", flags).SetValue(Processor, bonus);
            Processor.GetType().GetProperty("UnprocessedGifts", flags)
                .SetValue(Processor, Tuple.Create(member.Id.ToString(), new List<IProduct> { Mors }));
            // The item is added with a sum of 0; OnPaymentAdded is expected to set its real sum
            // from the points and gifts.
            var item = (PaymentItem)Till.AddPaymentItem(0, null, Till.PaymentTypes[0], order, Till);
            Processor.OnPaymentAdded(order, item, null, Till, null, null, null);
            return item;
        }

        private void Offline(Action action)
        {
            // The restart sits in finally, so later steps and tests find the service running even
            // if the action throws.
            Service.Stop();
            try
            {
                action();
            }
            finally
            {
                Service.Restart();
            }
        }

        [Fact]
        public void SyncSendsTheCatalogueAndThenOnlyWhatChanged()
        {
            // The first sync sends the whole tree: the root category has no parent, and each
            // subcategory and product carries its parent's id as ParentSku.
            Till.Press("SailPlay Sync");
            Assert.Null(Service.Categories[Kitchen.Id.ToString()].ParentSku);
            Assert.Equal(Kitchen.Id.ToString(), Service.Categories[Soups.Id.ToString()].ParentSku);
            Assert.Equal(Soups.Id.ToString(), Service.Products[Borscht.Id.ToString()].ParentSku);
            Assert.Equal(700, Service.Products[Pie.Id.ToString()].Price);

            // Call counts before the price change, so the second sync can be shown to add nothing
            // and edit only Pie.
            var (added, edited) = (CallCount("products/add/"), CallCount("products/edit/"));
            Pie.Price = 750;
            Till.Press("SailPlay Sync");
            Assert.Equal(added, CallCount("products/add/"));
            Assert.Equal(edited + 1, CallCount("products/edit/"));
            Assert.Equal(750, Service.Products[Pie.Id.ToString()].Price);
        }

        [Fact]
        public void TheDialogueRefusesDeliveriesAndDeletesARegisteredPurchaseThatIsNotKept()
        {
            var delivery = new DeliveryOrder { Id = Guid.NewGuid() };
            Till.Orders.Add(delivery);
            // A delivery order is refused before any dialogue step.
            Assert.Throws<PaymentActionFailedException>(() => Processor.CollectData(delivery.Id, Guid.Empty, null, null, null, null));

            var order = Till.OpenOrder((Pie, 1));
            RegisterPurchase(order, NewMember(0));
            // The question whether to keep the purchase cannot open here, which the dialogue reads as "no".
            Assert.Throws<PaymentActionCancelledException>(() => Processor.CollectData(order.Id, Guid.Empty, null, null, null, null));
            // Answering no deletes the purchase registered for the order from the service.
            Assert.False(Service.Purchases.ContainsKey(order.Id.ToString()));
        }

        [Fact]
        public void APaymentItemCoversThePointsAndTheGiftsTaken()
        {
            var member = NewMember(200);
            var order = Till.OpenOrder((Pie, 1));

            var item = PayWithGift(order, member, 50);

            // 50 points plus the 90-point gift make the item's 140, and the gift is added to the
            // order as a Mors line. The member keeps 200 − 90 = 110.
            Assert.Equal(140, item.Sum);
            Assert.Contains(order.Items, i => i.Product == Mors);
            Assert.Equal(110, member.Confirmed);
            // 350 is expected for this order, whose Pie synced at 700; the 50 points paid are kept
            // per order in OrderBonusCache.
            Assert.Equal(350, SailPlayPaymentProcessor.CalculateMaxDiscount(order, member.Id.ToString()));
            Assert.True(SailPlayPaymentProcessor.OrderBonusCache.TryGetById(order.Id, out var bonus));
            Assert.Equal(50, bonus);
        }

        [Fact]
        public void PayIsRefusedWhilePointsAreDisabledAndSilentCallsAreNotSupported()
        {
            var order = Till.OpenOrder((Pie, 1));
            // Enabled is static on ApiClient, so it is restored in finally to keep other tests
            // from running with points disabled.
            ApiClient.Enabled = false;
            try
            {
                Assert.Throws<PaymentActionFailedException>(() => Processor.Pay(100, order, Guid.Empty, Guid.NewGuid(), null, null, Till, null, null, null));
            }
            finally
            {
                ApiClient.Enabled = true;
            }
            // Once enabled again, the same Pay call must go through without an exception.
            Processor.Pay(100, order, Guid.Empty, Guid.NewGuid(), null, null, Till, null, null, null);

            // The silent and order-less paths are not offered, and editing a preliminary payment
            // is refused.
            Assert.False(Processor.CanPaySilently(100, order.Id, Guid.Empty, null));
            Assert.Throws<NotSupportedException>(() => Processor.PaySilently(100, order.Id, Guid.Empty, Guid.NewGuid(), null, null, null, null));
            Assert.Throws<NotSupportedException>(() => Processor.EmergencyCancelPaymentSilently(100, order.Id, Guid.Empty, Guid.NewGuid(), null, null, null, null));
            Assert.Throws<NotSupportedException>(() => Processor.ReturnPaymentWithoutOrder(100, Guid.NewGuid(), null, null, null, null));
            Assert.Throws<PaymentActionFailedException>(() => Processor.OnPreliminaryPaymentEditing(order, order.Payments.FirstOrDefault(), null, Till, null, null, null));
        }

        [Fact]
        public void ClosedOrdersAreConfirmedOrAddedAsAnonymousPurchases()
        {
            var member = NewMember(0);
            var known = Till.OpenOrder((Pie, 1));
            RegisterPurchase(known, member);
            var unknown = Till.OpenOrder((Borscht, 2));

            Till.SetStatus(known, OrderStatus.Closed);
            Till.SetStatus(unknown, OrderStatus.Closed);

            // Closing an order with a registered purchase confirms it and credits the member 70
            // points for the Pie.
            Assert.True(Service.Purchases[known.Id.ToString()].Completed);
            Assert.Equal(70, member.Confirmed);
            // An order with no registered purchase is still sent as a completed purchase, with no
            // user attached.
            var anonymous = Service.Purchases[unknown.Id.ToString()];
            Assert.True(anonymous.Completed);
            Assert.Null(anonymous.User);
        }

        [Fact]
        public void ADeletedOrderLosesItsPurchaseAndGifts()
        {
            var member = NewMember(100);
            var order = Till.OpenOrder((Pie, 1));
            RegisterPurchase(order, member);
            PayWithGift(order, member, 0);

            // Deleting the order removes the purchase and the gift purchase and returns the gift's
            // points. Nothing is left unconfirmed.
            Till.SetStatus(order, OrderStatus.Deleted);

            Assert.False(Service.Purchases.ContainsKey(order.Id.ToString()));
            Assert.DoesNotContain(Service.GiftPurchases.Values, p => p.User == member);
            Assert.Equal(100, member.Confirmed);
            Assert.Equal(0, member.Unconfirmed);
        }

        [Fact]
        public void AGiftRemovedAtTheTillIsWithdrawn()
        {
            var member = NewMember(100);
            var order = Till.OpenOrder((Pie, 1));
            PayWithGift(order, member, 0);

            // Removing the Mors line alone is enough to withdraw the gift and give its points
            // back.
            Till.RemoveItem(order, order.Items.Single(i => i.Product == Mors).Id);

            Assert.DoesNotContain(Service.GiftPurchases.Values, p => p.User == member);
            Assert.Equal(100, member.Confirmed);
        }

        [Fact]
        public void OrdersClosedOrDeletedOfflineAreSentWhenTheServiceIsBack()
        {
            var member = NewMember(0);
            var closed = Till.OpenOrder((Pie, 1));
            var deleted = Till.OpenOrder((Borscht, 1));
            RegisterPurchase(closed, member);
            RegisterPurchase(deleted, member);

            Offline(() =>
            {
                Till.SetStatus(closed, OrderStatus.Closed);
                Till.SetStatus(deleted, OrderStatus.Deleted);
            });
            // While offline, the close cannot reach the service, so the purchase stays
            // uncompleted.
            Assert.False(Service.Purchases[closed.Id.ToString()].Completed);

            // A deletion queued for an order that the till no longer has.
            var gone = Guid.NewGuid();
            // The service gets a purchase under an id the till has no order for; the cache entry
            // below queues it for deletion.
            ApiClient.PurchaseAdd(member.Id, ApiClient.CalculateAvailableBonuses(Till.GetProductsByOrder(closed), 0, member.Id.ToString()).ToString(), gone);
            new OrderCache<List<bool>>("Failed.json").AddOrUpdate(gone, new List<bool> { false });
            // The restart makes the plug-in load the failed-orders cache, including the entry for
            // the unknown id.
            RestartPlugin();

            // Waits until the queued close is confirmed and both deletions are done.
            // Till.CloseShift is passed to WaitFor with the check.
            WaitFor(() => Service.Purchases[closed.Id.ToString()].Completed && !Service.Purchases.ContainsKey(deleted.Id.ToString())
                && !Service.Purchases.ContainsKey(gone.ToString()), Till.CloseShift);
        }

        [Fact]
        public void DeliveriesAreConfirmedOrDeletedUnderTheirWebsiteNumber()
        {
            // A closed delivery is expected to be confirmed under its website number, and a
            // cancelled one to have its website purchase deleted, without a till order being
            // involved.
            Till.SetStatus(new Delivery { Id = Guid.NewGuid(), SourceId = Guid.Parse("7a6b9c1e-3d2f-4e5a-8b7c-9d0e1f2a3b4c") }, DeliveryStatus.Closed);
            Till.SetStatus(new Delivery { Id = Guid.Parse("2b3c4d5e-6f70-4812-9a3b-4c5d6e7f8091") }, DeliveryStatus.Cancelled);

            Assert.True(Service.Purchases["W-1001"].Completed);
            Assert.False(Service.Purchases.ContainsKey("W-1002"));
        }

        [Fact]
        public void OfflineCartsKeptFromAnEarlierRunAreSentAtShiftClose()
        {
            var phone = NewPhone();
            var order = Till.OpenOrder((Pie, 1), (Borscht, 1));
            // The cart is cached as if built offline in an earlier run. The order is then marked
            // closed by setting Status directly, not through Till.SetStatus.
            new OrderCache<Dictionary<string, string>>("OfflineOrders.json")
                .AddOrUpdate(order.Id, ApiClient.ConstructCart(Till.GetProductsByOrder(order), phone));
            order.Status = OrderStatus.Closed;

            RestartPlugin();

            WaitFor(() => Service.Purchases.ContainsKey(order.Id.ToString()) && Service.Purchases[order.Id.ToString()].Completed, Till.CloseShift);
            // The purchase must go out under the cached phone, and the new guest ends with 100
            // confirmed points.
            Assert.Equal(phone, Service.Purchases[order.Id.ToString()].User.Phone);
            Assert.Equal(100, Service.Purchases[order.Id.ToString()].User.Confirmed);
        }

        [Fact]
        public void WhileOfflineTheCachedCartFollowsTheOrderAndThePaymentItemIsAddedOnce()
        {
            var phone = NewPhone();
            var order = Till.OpenOrder((Pie, 1));
            new OrderCache<Dictionary<string, string>>("OfflineOrders.json")
                .AddOrUpdate(order.Id, ApiClient.ConstructCart(Till.GetProductsByOrder(order), phone));
            RestartPlugin();

            Offline(() =>
            {
                // Borscht is added while offline. CollectData must then update the cached cart
                // rather than reach the service, and opening the payment screen twice must not add
                // a second payment item.
                order.ItemList.Add(new OrderProductItem(Guid.NewGuid(), Borscht, 1));
                Processor.CollectData(order.Id, Guid.Empty, null, null, null, null);
                Till.OpenPaymentScreen(order);
                Till.OpenPaymentScreen(order);
            });

            Assert.True(new OrderCache<Dictionary<string, string>>("OfflineOrders.json").TryGetById(order.Id, out var cart));
            // The cached cart keeps its phone and now lists the added Borscht.
            Assert.Equal(phone, cart["user_phone"]);
            Assert.Contains(Borscht.Id.ToString(), cart["cart"]);
            Assert.Single(order.Payments);
        }

        [Fact]
        public void TheOnlineStateIsAnnouncedOncePerChange()
        {
            Till.Notices.Clear();
            Offline(() =>
            {
                // Repeated offline checks must raise only one warning between them; the timer
                // callback is invoked by reflection with a null state.
                ApiClient.CheckIfOnline();
                ApiClient.CheckIfOnline();
                // The 11-hour token refresh, when it fires now.
                typeof(ApiClient).GetMethod("TimerCallBack", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { null });
            });
            ApiClient.CheckIfOnline();
            ApiClient.CheckIfOnline();

            // One warning for going offline and one notice for coming back, despite two checks on
            // each side.
            Assert.Single(Till.Warnings);
            Assert.Single(Till.Notices);
        }

        [Fact]
        public void CacheEntriesSurviveARestart()
        {
            var member = NewMember(100);
            var order = Till.OpenOrder((Pie, 1));
            // A gift and 30 points are recorded for the order before the restart.
            PayWithGift(order, member, 30);

            RestartPlugin();

            // After the restart the gift and the 30 points are still found for the order, so these
            // caches are read back from storage.
            Assert.True(SailPlayPaymentProcessor.HasGifts(order));
            Assert.Single(SailPlayPaymentProcessor.GetOrderGifts(order));
            Assert.True(SailPlayPaymentProcessor.OrderBonusCache.TryGetById(order.Id, out var bonus));
            Assert.Equal(30, bonus);
        }
    }
}
