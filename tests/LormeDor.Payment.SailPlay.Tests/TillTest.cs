/*
 * Provides a shared base for till tests. The service is started once per run on a free loopback
 * port, after its cached JSON files are deleted. Its address and credentials are written into the
 * plug-in's settings before any test runs. Each test instance builds a fresh till with a payment
 * type and a small menu, then creates the plug-in, which Dispose unloads. Helpers create members
 * with random phones and poll for background sending, locking on the service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LormeDor.Payment.SailPlay.Properties;
using Resto.Front.StandIn;
using SailPlayStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeDor.Payment.SailPlay.Tests
{
    /// <summary>
    /// One stand-in service for the whole run, started before the plug-in reads its settings; each test
    /// gets a new till with a small menu and the plug-in loaded into it.
    /// </summary>
    public abstract class TillTest : IDisposable
    {
        protected const string GiftSku = "0d0b6a52-52a3-4b8e-9d5f-6a2f2b9a0c11";
        protected static readonly SailPlayService Service = StartService();
        private static readonly Random Random = new Random();

        protected readonly Till Till = new Till();
        protected readonly ProductGroup Kitchen;
        protected readonly ProductGroup Soups;
        protected readonly Product Borscht;
        protected readonly Product Pie;
        protected readonly Product Mors;
        private SailPlayPlugin _plugin;

        protected TillTest()
        {
            Till.AddPaymentType("SailPlay", "SailPlay");
            Kitchen = Till.AddGroup("Кухня");
            Soups = Till.AddGroup("Супы", Kitchen);
            Borscht = Till.AddProduct("Борщ", 300, Soups);
            Pie = Till.AddProduct("Пирог", 700, Kitchen);
            Mors = Till.AddProduct("Морс", 90, Kitchen);
            // Mors gets the fixed GiftSku id, so tests can refer to it through that constant.
            Mors.Id = Guid.Parse(GiftSku);
            _plugin = new SailPlayPlugin();
        }

        private static SailPlayService StartService()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            // Removes cache files left by an earlier run so the run starts empty; File.Delete does
            // nothing when a file is absent.
            foreach (var cache in new[] { "Failed.json", "Gifts.json", "OfflineOrders.json", "BonusToSpend.json" })
                File.Delete(Path.Combine(directory, cache));
            var service = new SailPlayService(Path.Combine(directory, "seed.json"));
            // Binding a listener to port 0 lets the OS pick a free port, which is released again
            // and handed to the service.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            service.Start(port);

            // The settings are written here, before any test constructor creates a plug-in, so the
            // plug-in talks to the local service.
            var settings = Settings.Default;
            settings.SailPlay_Address = $"http://127.0.0.1:{port}/api/v2/";
            settings.OnlineCheck_Address = $"http://127.0.0.1:{port}/generate_204";
            settings.PJSite = $"http://127.0.0.1:{port}/";
            settings.PJUser = service.Data.Shop.Username;
            settings.PJPassword = service.Data.Shop.Password;
            settings.SailPlay_Pin = service.Data.Department.Pin;
            settings.SailPlay_DepartmentKey = service.Data.Department.Key;
            settings.SailPlay_DepartmentId = service.Data.Department.Id;
            return service;
        }

        /// <summary>Unloads the plug-in and loads it again, as a restart of the till does.</summary>
        protected void RestartPlugin()
        {
            _plugin.Dispose();
            _plugin = new SailPlayPlugin();
        }

        /// <summary>
        /// Gives 79 followed by nine digits, e.g. 79123456789; the upper bound of Next is
        /// exclusive.
        /// </summary>
        protected static string NewPhone() => "79" + Random.Next(100000000, 999999999);

        protected static Member NewMember(decimal points)
        {
            // The lock keeps members from being added while WaitFor checks a condition against the
            // service.
            lock (Service)
            {
                var member = Service.AddMember(NewPhone(), "Ирина", "Орлова", "Павловна");
                member.Confirmed = points;
                return member;
            }
        }

        /// <summary>
        /// Waits for the plug-in's background sending, starting it again now and then: a start is
        /// skipped while an earlier run is still busy.
        /// </summary>
        protected static void WaitFor(Func<bool> condition, Action start)
        {
            var clock = Stopwatch.StartNew();
            for (var i = 0; ; i++)
            {
                // Calls start on the first pass and on every tenth pass after it, about every half
                // second given the 50 ms sleep.
                if (i % 10 == 0)
                    start();
                Thread.Sleep(50);
                lock (Service)
                    if (condition())
                        return;
                // Fails the test after 20 seconds of polling.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out");
            }
        }

        public void Dispose()
        {
            // xUnit calls this after each test to unload the plug-in.
            _plugin.Dispose();
        }
    }
}
