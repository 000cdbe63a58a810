/*
 * Checks that the plug-in registers its SailPlay payment system and sync button on load, and
 * removes both on disposal.
 */
using Resto.Front.Api.V6.Data.Orders;
using Xunit;

namespace LormeDor.Payment.SailPlay.Tests
{
    public class PluginTests : TillTest
    {
        [Fact]
        public void TheTillLoadsAndUnloadsThePlugin()
        {
            Assert.True(Till.PaymentSystems.ContainsKey("SailPlay"));
            Assert.Contains(Till.Buttons, b => b.Caption == "SailPlay Sync");

            Dispose();
            Assert.Empty(Till.PaymentSystems);
            Assert.Empty(Till.Buttons);

            var order = Till.OpenOrder((Pie, 1));
            Till.SetStatus(order, OrderStatus.Closed);
            // Once the plug-in is unloaded, closing an order must no longer record a purchase
            // under its id.
            Assert.False(Service.Purchases.ContainsKey(order.Id.ToString()));
        }
    }
}
