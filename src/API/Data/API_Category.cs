/*
 * Holds one category record in settable properties; pic, parent_sku and points_rate are object,
 * leaving their runtime type open.
 */
using System;

namespace LormeDor.Payment.SailPlay.API.Data
{
    public class API_Category
    {
        public string sku { get; set; }
        public DateTime create_date { get; set; }
        public string name { get; set; }
        public object pic { get; set; }
        public object parent_sku { get; set; }
        public object points_rate { get; set; }
        }
}
