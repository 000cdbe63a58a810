/*
 * JSON reply shape whose Number field SailPlayObserver reads after a delivery-number lookup.
 */
namespace LormeDor.Payment.SailPlay.Observer
{
    public class OrderNumberResponse
    {
        public string Number { get; set; }
    }
}
