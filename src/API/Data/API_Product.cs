/*
 * Holds one product record, carrying category_sku and category_name beside its own fields;
 * attributes is an untyped object array.
 */
using System;

namespace LormeDor.Payment.SailPlay.API.Data
{
    public class API_Product
    {
        public string sku { get; set; }
        public string category_sku { get; set; }
        public DateTime create_date { get; set; }
        public string name { get; set; }
        public object[] attributes { get; set; }
        /// <summary>
        /// Nullable, so a missing price stays distinct from zero.
        /// </summary>
        public decimal? price { get; set; }
        public object pic { get; set; }
        public object points_rate { get; set; }
        public string category_name { get; set; }
        }
}
