/*
 * Holds one line, linking an API_Category and API_Product; points is decimal but price, new_price,
 * points_rate and quantity are strings that callers must parse.
 */
namespace LormeDor.Payment.SailPlay.API.Data
{
    public class Position
        {
        public API_Category category { get; set; }
        public API_Product product { get; set; }
        public int num { get; set; }
        public string[] marketing_actions { get; set; }
        public string price { get; set; }
        public string new_price { get; set; }
        public decimal points { get; set; }
        public string points_rate { get; set; }
        public string quantity { get; set; }
        }
}
