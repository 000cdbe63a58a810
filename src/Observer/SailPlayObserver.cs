/*
 * Listens to the host's order change, delivery change and cafe-session-closing notifications and
 * passes each event on to SailPlayPaymentProcessor. A closed order with a positive sum is
 * confirmed, a deleted or zero-sum order has its purchase and gifts removed, and any other order
 * has gifts that dropped out of it removed. When the processor reports offline, the order is
 * queued instead. A delivery first has its number fetched over HTTP from the configured site; that
 * number is then confirmed or deleted. All subscriptions live in one CompositeDisposable, which
 * Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using LormeDor.Payment.SailPlay.Properties;
using LormeDor.Payment.SailPlay.iiko;
using Resto.Front.Api.V6;
using Resto.Front.Api.V6.Data.Brd;
using Resto.Front.Api.V6.Data.Orders;

namespace LormeDor.Payment.SailPlay.Observer
{
	internal sealed class SailPlayObserver : IDisposable
	{
        /// <summary>
        /// The relative addresses in ConfirmDelivery and CancelDelivery resolve against the
        /// BaseAddress set in the constructor.
        /// </summary>
        WebClient _PJClient = new WebClient();
        JavaScriptSerializer _serializer = new JavaScriptSerializer();
        readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        ResourceManager rm = new ResourceManager("LormeDor.Payment.SailPlay.Resources.Resources", System.Reflection.Assembly.GetExecutingAssembly());
        

        public SailPlayObserver()
		{
            // A failure here logs only the stack trace, and any subscriptions added before it stay
            // active.
            try
            {
                // Rx treats OnError as the end of a stream. Exceptions thrown by the handler
                // itself are caught inside OnOrderChanged, so they do not end it.
                _subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged,
                    (ex) => PluginContext.Log.Error("Error occured in Order Observer:", ex)));

                _subscriptions.Add(PluginContext.Notifications.DeliveryChanged.Subscribe(OnDeliveryChanged,
                    (ex) => PluginContext.Log.Error("Error occured in Delivery Observer:", ex)));

                _subscriptions.Add(PluginContext.Notifications.SubscribeOnCafeSessionClosing(OnCafeSessionClosing));

                PluginContext.Log.Info("Observer created.");

                _PJClient.BaseAddress = Settings.Default.PJSite;
                _PJClient.Headers["Content-Type"] = "application/json;charset=UTF-8";



                // This callback is process-wide, so it applies to every HTTPS request in the
                // process. A certificate is accepted only when there are no policy errors.
                ServicePointManager.ServerCertificateValidationCallback =
                    (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
                PluginContext.Log.Info("Observer initiated.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.StackTrace);
            }
		}

        private void OnOrderChanged(IOrder order)
		{
            try
            {
                if(order != null)
                {
                    // Deliveries are left to OnDeliveryChanged. Orders under offline processing
                    // skip to the else-if below.
                    if (((order as IDeliveryOrder) == null) && (!SailPlayPaymentProcessor.IsOfflineProcessing(order)))
                    {
                        // Online status is read once per event and serves both the confirmation
                        // branch and the deletion branch. The gift branch does not use it.
                        bool online = SailPlayPaymentProcessor.CheckOnlineStatus();
                        if (order.Status == OrderStatus.Closed && order.ResultSum > 0)
                        {
                            // When offline, the order is queued with a single flag of true, where
                            // the deletion branch passes false. OnCafeSessionClosing later calls
                            // ProcessOfflineOrders if the processor is online by then.
                            if (!online)
                                SailPlayPaymentProcessor.AddFailedOrder(order, new List<bool> { true });
                            else
                            {
                                PluginContext.Log.Info($"Order #{order.Id.ToString()} confirmation.");
                                bool confirmed = SailPlayPaymentProcessor.PurchaseConfirm(order.Id);
                                // When PurchaseConfirm returns false, the order is recorded
                                // through TryAddAnonymousPurchase instead.
                                if (!confirmed)
                                {
                                    SailPlayPaymentProcessor.TryAddAnonymousPurchase(order);
                                    PluginContext.Log.Info("Order not exist, confirmed.");
                                }
                                else
                                    PluginContext.Log.Info($"Order #{order.Id.ToString()} confirmed.");
                            }
                        }
                        else if ((order.Status == OrderStatus.Deleted) || ((order.Status == OrderStatus.Closed) && (order.ResultSum == 0)))
                        {
                            if (!online)
                                SailPlayPaymentProcessor.AddFailedOrder(order, new List<bool> { false });
                            else
                            {
                                SailPlayPaymentProcessor.DeletePurchaseAndGifts(order);
                                PluginContext.Log.Info($"Order #{order.Id.ToString()} deletion confirmed.");
                            }
                        }
                        else if (SailPlayPaymentProcessor.HasGifts(order))
                        {
                            // Gifts recorded for the order that are no longer among its products
                            // get deleted. For example, gifts {A, B} and products {A, C} leave
                            // [B], so DeleteGifts(order, [B]) runs.
                            List<Guid> giftProducts = SailPlayPaymentProcessor.GetOrderGifts(order)
                                .Except(PluginContext.Operations.GetProductsGuidsByOrder(order))
                                .ToList();
                            SailPlayPaymentProcessor.DeleteGifts(order, giftProducts);
                        }
                    }
                    else if ((SailPlayPaymentProcessor.IsOfflineProcessing(order)) && (order.Status == OrderStatus.Deleted))
                    {
                        SailPlayPaymentProcessor.DeleteOfflineOrder(order);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the subscription keeps receiving
                // later order events.
                PluginContext.Log.Info(ex.Data.ToString());
                PluginContext.Log.Info(ex.Message);
                PluginContext.Log.Error(ex.StackTrace);
            }
        }


        /// <summary>
        /// Обработчик событий изменения объекта доставки
        /// </summary>
        /// <param name="delivery">Заказ на доставку</param>
        private void OnDeliveryChanged(IDelivery delivery)
        {
            try
            {
                PluginContext.Log.Info($"Delivery changed on {DateTime.Now}");
                if (delivery != null)
                {
                    // SourceId is used when present and Id otherwise. This id becomes the lookup's
                    // query parameter.
                    Guid deliveryId = delivery.SourceId ?? delivery.Id;
                    // Deliveries in any other status are ignored.
                    if (delivery.Status == DeliveryStatus.Closed)
                    {
                        bool confirmed = ConfirmDelivery(deliveryId);
                        if (confirmed)
                            PluginContext.Log.Info("Delivery confirmed");
                        else
                            PluginContext.Log.Info("Delivery not confirmed");
                    }
                    else if (delivery.Status == DeliveryStatus.Cancelled)
                    {
                        CancelDelivery(deliveryId);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info(ex.Data.ToString());
                PluginContext.Log.Info(ex.Message);
                PluginContext.Log.Error(ex.StackTrace);
            }
        }

        private void OnCafeSessionClosing(IReceiptPrinter receiptPrinter, Resto.Front.Api.V6.UI.IViewManager viewManager)
        {
            try
            {
                if(SailPlayPaymentProcessor.CheckOnlineStatus())
                {
                    SailPlayPaymentProcessor.ProcessOfflineOrders();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error occured on closing:", ex);
            }
        }

        /// <summary>
        /// Fetches the order number for the delivery id, deserializes the JSON into
        /// OrderNumberResponse and returns SailPlayPaymentProcessor.ConfirmDelivery's result for
        /// that number. Only a WebException yields false. Other failures, such as an unparsable
        /// reply, propagate to OnDeliveryChanged's catch.
        /// </summary>
        public bool ConfirmDelivery(Guid deliveryId)
        {
            try
            {
                string address = $"api/iiko/clientNumber?token=YOUR_API_TOKEN&secret=YOUR_API_SECRET&iikoId={deliveryId.ToString()}";
                // The logged path leaves out the token and secret parameters of the real request.
                PluginContext.Log.Info($"api/iiko/clientNumber?iikoId={deliveryId.ToString()}");
                string response = _PJClient.DownloadString(address);
                OrderNumberResponse number = _serializer.Deserialize<OrderNumberResponse>(response);
                PluginContext.Log.Info(number.Number);
                PluginContext.Log.Info("Delivery confirmation: ");
                return SailPlayPaymentProcessor.ConfirmDelivery(number.Number);
            }
            catch (WebException wex)
            {
                PluginContext.Log.Error("Exception:", wex);
                PluginContext.Log.Error(wex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Uses the same number lookup as ConfirmDelivery, then calls DeleteDelivery. A
        /// WebException is only logged, so the caller cannot tell whether deletion happened.
        /// </summary>
        public void CancelDelivery(Guid deliveryId)
        {
            try
            {
                string address = $"api/iiko/clientNumber?token=YOUR_API_TOKEN&secret=YOUR_API_SECRET&iikoId={deliveryId.ToString()}";
                PluginContext.Log.Info($"api/iiko/clientNumber?iikoId={deliveryId.ToString()}");
                string response = _PJClient.DownloadString(address);
                OrderNumberResponse number = _serializer.Deserialize<OrderNumberResponse>(response);
                PluginContext.Log.Info(number.Number);
                PluginContext.Log.Info("Delivery deletion: ");
                SailPlayPaymentProcessor.DeleteDelivery(number.Number);
                PluginContext.Log.Info("Delivery is deleted");
            }
            catch (WebException wex)
            {
                PluginContext.Log.Error("Exception:", wex);
                PluginContext.Log.Info("Delivery is not deleted");
            }
        }

        public void Dispose()
		{
            // Ends the order, delivery and session-closing subscriptions together.
            _subscriptions.Dispose();
			PluginContext.Log.Info($"{GetType()} disposed");
		}
	}
}
