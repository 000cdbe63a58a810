/*
 * Adds one button to the host application that runs the payment processor's Sync when pressed, and
 * removes that button again when disposed.
 */
using System;
using System.Reactive.Disposables;
using Resto.Front.Api.V6;

namespace LormeDor.Payment.SailPlay.iiko
{
    internal sealed class Buttons : IDisposable
    {
        private readonly CompositeDisposable _subscriptions;

        public Buttons()
        {
            var syncButton = new Resto.Front.Api.V6.UI.Button("SailPlay Sync", SyncNomenclature);
            // The button registration is kept in the composite so that Dispose removes it from the
            // host.
            _subscriptions = new CompositeDisposable {
                PluginContext.Integration.AddButton(syncButton)
            };
        }

        private void SyncNomenclature(Resto.Front.Api.V6.UI.IViewManager viewManager, IReceiptPrinter receiptPrinter)
        {
            SailPlayPaymentProcessor.Sync();
        }

        public void Dispose()
        {
            _subscriptions?.Dispose();
            PluginContext.Log.Info(GetType() + " disposed");
        }
    }
}
