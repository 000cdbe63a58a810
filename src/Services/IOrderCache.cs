using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace LormeDor.Payment.SailPlay.Services
{
    /// <summary>
    /// Сервис кэширования заказа.
    /// </summary>
    public interface IOrderCache<T>: IDisposable, IEnumerable<KeyValuePair<Guid, T>>
    {
        /// <summary>
        /// Признак наличия заказа в базе.
        /// </summary>
        /// <param name="orderId">Идентификатор заказа.</param>
        bool Contains(Guid orderId);

        /// <summary>
        /// Поиск заказа в кэше по идентификатору.
        /// </summary>
        /// <param name="orderId">Идентификатор заказа.</param>
        /// <param name="param">Кэшируемый объект.</param>
        bool TryGetById(Guid orderId, out T param);

        /// <summary>
        /// Сохранение в кэше.
        /// </summary>
        /// <param name="orderId">Идентификатор заказа.</param>
        /// <param name="param">Кэшируемый объект.</param>
        void AddOrUpdate(Guid orderId, [NotNull] T param);

        /// <summary>
        /// Удаление заказа из кэша.
        /// </summary>
        /// <param name="orderId">Идентификатор заказа.</param>
        void Delete(Guid orderId);
    }
}
