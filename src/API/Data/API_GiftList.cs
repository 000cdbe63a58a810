/*
 * Pairs a status string with an array of API_Gift records.
 */
namespace LormeDor.Payment.SailPlay.API.Data
{
    public class API_GiftList
        {
        public string status { get; set; }
        public API_Gift[] gifts { get; set; }
        }
}
