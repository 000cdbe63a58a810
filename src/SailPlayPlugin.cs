using System;
using System.Reactive.Disposables;
using LormeDor.Payment.SailPlay.iiko;
using LormeDor.Payment.SailPlay.Observer;
using LormeDor.Payment.SailPlay.SailPlay.API;
using Resto.Front.Api.V6;

namespace LormeDor.Payment.SailPlay
{
    /// <summary>
    /// Класс плагина, который создаёт касса: тип оплаты SailPlay, кнопка синхронизации и наблюдатель
    /// заказов. Dispose снимает всё это с кассы.
    /// </summary>
    public sealed class SailPlayPlugin : IFrontPlugin
    {
        private readonly CompositeDisposable _resources = new CompositeDisposable();

        public SailPlayPlugin()
        {
            var processor = new SailPlayPaymentProcessor();
            _resources.Add(processor);
            _resources.Add(PluginContext.Operations.RegisterPaymentSystem(processor));
            _resources.Add(new Buttons());
            _resources.Add(new SailPlayObserver());
            ApiClient.StartTimer();
        }

        public void Dispose()
        {
            _resources.Dispose();
        }
    }
}
