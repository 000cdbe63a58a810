/*
 * Holds a products array with four integer counters; each int field defaults to 0 when never set.
 */
namespace LormeDor.Payment.SailPlay.API.Data
{
    public class API_ProductList
        {
        public string status { get; set; }
        public int num_pages { get; set; }
        public int total_products_count { get; set; }
        public int items_per_page { get; set; }
        public int products_count { get; set; }
        public API_Product[] products { get; set; }
        }
}
