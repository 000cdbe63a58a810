/*
 * Pairs a status string with an array of API_Category records.
 */
namespace LormeDor.Payment.SailPlay.API.Data
{
    public class API_CategoryList
    {
        public string status { get; set; }
        public API_Category[] categories { get; set; }
    }
}
