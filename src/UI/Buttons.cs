/*
 * Adds one "SailPlay Sync" button to the host, and clicking it runs SailPlayPaymentProcessor.Sync.
 * The registration is kept in a CompositeDisposable and removed on Dispose.
 */
using System;
using System.Reactive.Disposables;
using Resto.Front.Api.V4;
using Resto.Front.Api.V4.UI;
using LormeDor.Payment.SailPlay.Processor;

namespace LormeDor.Payment.SailPlay.UI
{
    internal sealed class Buttons : IDisposable
    {
        private readonly CompositeDisposable _subscriptions;
        public Buttons()
        {
            var syncButton = new Button("SailPlay Sync", SyncNomenclature);
            var buttonSubscription = new CompositeDisposable(PluginContext.Integration.AddButton(syncButton));
            _subscriptions = buttonSubscription;
        }

        /// <summary>
        /// The view manager, printer and progress bar go unused, and Sync runs directly inside the
        /// button callback.
        /// </summary>
        private void SyncNomenclature(IViewManager viewManager, IReceiptPrinter receiptPrinter, IProgressBar progressBar)
        {
            SailPlayPaymentProcessor.Sync();
        }
        public void Dispose()
        {
            _subscriptions?.Dispose();
            PluginContext.Log.Info($"{GetType()} disposed");
        }
    }
}
