using System;

namespace LormeDor.Payment.SailPlay.iiko.Data
{
    /// <summary>
    /// Holds one line's amount and resulting sum; no checks are made here.
    /// </summary>
    public class IikoProduct
    {
        public Guid Id { get; set; }
        public Guid ProductId { get; set; }
        public string Name { get; set; }

        public decimal Amount { get; set; }
        public decimal ResultSum { get; set; }

        /// <summary>
        /// Lines are the same when their item ids are, so Except removes gift lines from a cart.
        /// </summary>
        public override bool Equals(object obj) => obj is IikoProduct other && other.Id == Id;

        public override int GetHashCode() => Id.GetHashCode();
    }
}
