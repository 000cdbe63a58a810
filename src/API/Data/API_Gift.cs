/*
 * Holds one gift record; points is a decimal, while pic, pic_full and id are object, so callers
 * must check their runtime type before use.
 */
using System;

namespace LormeDor.Payment.SailPlay.API.Data
{
    public class API_Gift
    {
        public string sku { get; set; }
        public DateTime update_date { get; set; }
        public string name { get; set; }
        public object pic { get; set; }
        public object pic_full { get; set; }
        public decimal points { get; set; }
        public object id { get; set; }
        public string description { get; set; }
        }
}
