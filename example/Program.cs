// The host's part, to watch the plug-in work: the stand-in till gets a small menu, loads the plug-in,
// presses "SailPlay Sync", takes an order and closes it, closes the shift and unloads the plug-in.
// The SailPlay stand-in must listen on port 5081 (see the README); the plug-in's log goes to the console.
using System;
using System.Configuration;
using System.Globalization;
using System.Threading;
using LormeDor.Payment.SailPlay;
using LormeDor.Payment.SailPlay.Properties;
using Resto.Front.Api.V6.Data.Orders;
using Resto.Front.StandIn;

namespace Example
{
    internal static class Program
    {
        private static void Main()
        {
            // The plug-in's settings come from App.config. Mono leaves user-scoped values in the file
            // unread, so the host hands them to the plug-in's settings itself.
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("userSettings/" + typeof(Settings).FullName);
            foreach (SettingElement element in section.Settings)
                Settings.Default[element.Name] = Convert.ChangeType(element.Value.ValueXml.InnerText,
                    Settings.Default.Properties[element.Name].PropertyType, CultureInfo.InvariantCulture);

            var till = new Till();
            till.AddPaymentType("SailPlay", "SailPlay");
            var kitchen = till.AddGroup("Кухня");
            var soups = till.AddGroup("Супы", kitchen);
            var borscht = till.AddProduct("Борщ", 300, soups);
            var pie = till.AddProduct("Пирог", 700, kitchen);
            till.AddProduct("Морс", 90, kitchen);

            var plugin = new SailPlayPlugin();
            till.Press("SailPlay Sync");

            var order = till.OpenOrder((borscht, 2), (pie, 1));
            till.SetStatus(order, OrderStatus.Closed);

            till.CloseShift();
            Thread.Sleep(1000);
            plugin.Dispose();
        }
    }
}
