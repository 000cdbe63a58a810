/*
 * Both members_count and create_date are nullable, so either can be absent.
 */
using System;

namespace LormeDor.Payment.SailPlay.API.Data
{
    public class Category
        {
        public int? members_count { get; set; }

        public DateTime? create_date { get; set; }
        public string name { get; set; }
        }
}
