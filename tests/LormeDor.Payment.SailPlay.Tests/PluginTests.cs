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
        }
    }
}
