/*
 * Holds five decimal point totals, each defaulting to 0 when never set.
 */
namespace LormeDor.Payment.SailPlay.API.Data
{
    public class Points
        {
        public decimal spent_extra { get; set; }
        public decimal Confirmed { get; set; }
        public decimal total { get; set; }
        public decimal spent { get; set; }
        public decimal unconfirmed { get; set; }
        }
}
