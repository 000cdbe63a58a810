/*
 * Holds one purchase record with ids, order number and points_delta; completed_date is object
 * while purchase_date is a non-nullable DateTime.
 */
namespace LormeDor.Payment.SailPlay.API.Data
{
    public class Purchase
        {
        public bool is_completed { get; set; }
        public int store_department_id { get; set; }
        public object completed_date { get; set; }
        public string order_num { get; set; }
        public int id { get; set; }
        public decimal points_delta { get; set; }
        public string public_key { get; set; }
        public int user_id { get; set; }
        public System.DateTime purchase_date { get; set; }
        public string clerk_pin { get; set; }
        /// <summary>
        /// A string, unlike the decimal points_delta, so callers parse it before doing arithmetic.
        /// </summary>
        public string price { get; set; }
        }
}
