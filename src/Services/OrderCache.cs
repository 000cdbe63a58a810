/*
 * Stores one value per order id in memory and mirrors the whole dictionary to a JSON file after
 * each change. Every read and write locks the dictionary, and each file write happens inside that
 * lock, so the file never lags behind or mixes two updates. T must round-trip through Json.NET,
 * since the file is read back into Dictionary<Guid, T> when the cache is next created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace LormeDor.Payment.SailPlay.Services
{
    /// <summary>
    /// Кэш заказов в JSON-файле в папке плагина: читается при создании и записывается при каждом
    /// изменении, так что записи переживают перезапуск кассы.
    /// </summary>
    public class OrderCache<T> : IOrderCache<T>
    {
        /// <summary>
        /// The file name is resolved against the application's base directory, not the current
        /// working directory.
        /// </summary>
        private readonly string _path;
        private readonly Dictionary<Guid, T> _items;

        public OrderCache(string fileName)
        {
            _path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            // The file is read only here; later edits to it on disk are not seen by this instance,
            // and a missing file starts an empty cache.
            _items = File.Exists(_path)
                ? JsonConvert.DeserializeObject<Dictionary<Guid, T>>(File.ReadAllText(_path))
                : new Dictionary<Guid, T>();
        }

        public bool Contains(Guid orderId)
        {
            lock (_items) return _items.ContainsKey(orderId);
        }

        public bool TryGetById(Guid orderId, out T param)
        {
            lock (_items) return _items.TryGetValue(orderId, out param);
        }

        public void AddOrUpdate(Guid orderId, T param)
        {
            lock (_items)
            {
                // The indexer overwrites an existing entry, so adding the same order id twice
                // keeps only the last value.
                _items[orderId] = param;
                // The whole dictionary is serialized on every call, so each write costs time in
                // proportion to the number of cached orders.
                File.WriteAllText(_path, JsonConvert.SerializeObject(_items));
            }
        }

        public void Delete(Guid orderId)
        {
            lock (_items)
            {
                // Removing an id that is not present changes nothing in memory, but the file is
                // still rewritten.
                _items.Remove(orderId);
                File.WriteAllText(_path, JsonConvert.SerializeObject(_items));
            }
        }

        /// <summary>
        /// Перебирается копия, поэтому кэш можно менять во время перебора.
        /// </summary>
        public IEnumerator<KeyValuePair<Guid, T>> GetEnumerator()
        {
            // The snapshot is taken under the lock, so an enumeration that has already started
            // does not see later changes.
            lock (_items) return _items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Nothing is held open: the file is already up to date after each change.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
