/*
 * Checks BillingVerificator end to end. A GameObject hosts it, an in-process VerificationServer
 * answers over TLS, and the Frames helper runs frames until results arrive or a time limit passes.
 * Every OnVerificationResult call is recorded in _results. The tests check the exact command bytes
 * the server received, results under each server answer, retries after TryAgain or a down server,
 * a purchase carried over a destroyed component, and certificate loading failures. xUnit makes a
 * new instance for each test, so the constructor and Dispose run around each one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BillingServer;
using GALMEZA.Billing.Verification;
using UnityEngine;
using Xunit;

namespace BillingVerification.Tests
{
    // Each test joins BillingVerificator as a game does, against the in-process server stand-in.
    public class BillingVerificatorTests : IDisposable
    {
        private readonly List<GameObject> _gameObjects = new List<GameObject>();
        private readonly List<VerificationServer> _servers = new List<VerificationServer>();
        private readonly List<Tuple<VerificationResult, IPurchaseData>> _results = new List<Tuple<VerificationResult, IPurchaseData>>();

        public BillingVerificatorTests()
        {
            // Empties the PlayerPrefs file, so data an earlier test left there cannot reach this
            // test's verificator.
            PlayerPrefs.DeleteAll();
        }

        public void Dispose()
        {
            // Destroying the hosts takes their verificators out of Engine's live list, so frames
            // run by later tests no longer drive them; stopping the servers ends their accept
            // loops.
            _gameObjects.ForEach(UnityEngine.Object.Destroy);
            _servers.ForEach(server => server.Stop());
        }

        private VerificationServer StartServer(int port)
        {
            VerificationServer server = new VerificationServer(port);
            server.Start();
            _servers.Add(server);
            return server;
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port; the probe is stopped at once, so nothing
            // listens there when a verificator first tries it.
            VerificationServer probe = new VerificationServer(0);
            probe.Start();
            int port = probe.Port;
            probe.Stop();
            return port;
        }

        private static string WritePfx(string path, string password)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, VerificationServer.MakeCertificate().Export(X509ContentType.Pfx, password));
            return path;
        }

        private static ICertificateStorage ExternalStorage()
        {
            // Every call rewrites the same temp file with a new self-signed certificate.
            return new ExternalCertificateStorage(WritePfx(Path.Combine(Path.GetTempPath(), "billing-client.pfx"), "secret"), "secret");
        }

        private BillingVerificator AddVerificator(int port, ICertificateStorage storage, float firstMinuteVerifyTime = 60)
        {
            GameObject billing = new GameObject("Billing");
            _gameObjects.Add(billing);
            BillingVerificator verificator = billing.AddComponent<BillingVerificator>();
            verificator.OnVerificationResult += (result, data) => _results.Add(Tuple.Create(result, data));
            // The 7 passed first reappears in the first test's expected registration bytes, as the
            // byte after the product.
            verificator.Setup(7, new VerificationTimers(1, 600, firstMinuteVerifyTime), new ConnectionInfo("127.0.0.1", port), storage);
            return verificator;
        }

        private static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        /// <summary>
        /// Debug.LogError writes to Console.Error, so swapping it catches the verificator's logs;
        /// the finally puts the console back even when the action throws.
        /// </summary>
        private static string CapturedErrors(Action action)
        {
            StringWriter errors = new StringWriter();
            TextWriter console = Console.Error;
            Console.SetError(errors);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(console);
            }
            return errors.ToString();
        }

        [Fact]
        public void PurchaseIsRegisteredOnceThenVerifiedAndTheResultComesWithItsData()
        {
            VerificationServer server = StartServer(0);
            BillingVerificator verificator = AddVerificator(server.Port, ExternalStorage());
            VerificationData coins = new VerificationData("coins_100", "token-1", "player@example.com", PurchaseType.Consumable, StoreType.AppStore);

            // A null purchase is only logged, and the two equal purchases that follow lead to a
            // single registration, as the exact command list below shows.
            Assert.Contains("CAN'T WRITE EMPTY DATA", CapturedErrors(() => verificator.WritePurchaseData(null)));
            verificator.WritePurchaseData(coins);
            verificator.WritePurchaseData(new VerificationData("coins_100", "token-1", "player@example.com", PurchaseType.Consumable, StoreType.AppStore));

            Assert.True(Frames.RunUntil(() => _results.Count == 1, 10));
            // Two more seconds of frames give any extra command time to reach the server before
            // the command list is compared.
            Frames.RunFor(2);
            Assert.Equal(VerificationResult.Error, _results[0].Item1);
            Assert.Same(coins, _results[0].Item2);
            Assert.True(coins.PaymentID > 0);
            // Expected registration: command 1, then the email after a one-byte length (18), the
            // token after a two-byte length (0, 7) and the product after a one-byte length (9),
            // then 7, 1 and 1 for the app id, the consumable flag and the AppStore store byte.
            byte[] registration = new byte[] { 1, 18 }.Concat(Ascii("player@example.com")).Concat(new byte[] { 0, 7 }).Concat(Ascii("token-1"))
                .Concat(new byte[] { 9 }).Concat(Ascii("coins_100")).Concat(new byte[] { 7, 1, 1 }).ToArray();
            // Verification is command 2 followed by the eight bytes of the payment id the server
            // handed out.
            byte[] verification = new byte[] { 2 }.Concat(ConversionRules.LongToBytes(coins.PaymentID)).ToArray();
            Assert.Equal(new[] { registration, verification }, server.Commands);

            server.Answer = VerificationResult.Success;
            VerificationData subscription = new VerificationData("vip", "token-2", "player@example.com", PurchaseType.Subscription, StoreType.GooglePlay);
            verificator.WritePurchaseData(subscription);

            Assert.True(Frames.RunUntil(() => _results.Count == 2, 10));
            Assert.Equal(VerificationResult.Success, _results[1].Item1);
            Assert.Same(subscription, _results[1].Item2);
            // A subscription registers with command 3 and verifies with command 4.
            Assert.Equal(3, server.Commands[2][0]);
            Assert.Equal(new byte[] { 4 }.Concat(ConversionRules.LongToBytes(subscription.PaymentID)), server.Commands[3]);
        }

        [Fact]
        public void TryAgainIsVerifiedAgainOnTheDelayedPaymentsTimerUntilSuccess()
        {
            VerificationServer server = StartServer(0);
            server.Answer = VerificationResult.TryAgain;
            // Resources.Load reads <path>.bytes under Resources beside the test binary, so the
            // certificate is written where the path Certificates/client is found.
            WritePfx(Path.Combine(AppContext.BaseDirectory, "Resources", "Certificates", "client.bytes"), "secret");
            BillingVerificator verificator = AddVerificator(server.Port, new ResourcesCertificateStorage("Certificates/client", "secret"), 0.3f);
            VerificationData gems = new VerificationData("gems", "token-3", "player@example.com", PurchaseType.NonConsumable, StoreType.GooglePlay);

            verificator.WritePurchaseData(gems);
            Assert.True(Frames.RunUntil(() => _results.Count == 2, 10));
            server.Answer = VerificationResult.Success;
            Assert.True(Frames.RunUntil(() => _results.Last().Item1 == VerificationResult.Success, 10));
            // After Success, the command count must stay the same for one more second, so a
            // successful purchase is not verified again.
            int commands = server.Commands.Count;
            Frames.RunFor(1);

            Assert.All(_results, result => Assert.Same(gems, result.Item2));
            Assert.All(_results.Take(_results.Count - 1), result => Assert.Equal(VerificationResult.TryAgain, result.Item1));
            Assert.Equal(commands, server.Commands.Count);
        }

        [Fact]
        public void ReconnectionTimerRetriesUntilTheServerIsUp()
        {
            // Nothing listens on this port until StartServer below, so the first connection
            // attempts fail and the result can come only from a later retry.
            int port = FreePort();
            BillingVerificator verificator = AddVerificator(port, ExternalStorage());
            VerificationData coins = new VerificationData("coins_100", "token-4", "player@example.com", PurchaseType.Consumable, StoreType.GooglePlay);

            verificator.WritePurchaseData(coins);
            Frames.RunFor(1);
            StartServer(port);

            Assert.True(Frames.RunUntil(() => _results.Count == 1, 15));
            Assert.Same(coins, _results[0].Item2);
        }

        [Fact]
        public void PurchaseWrittenWhileTheServerIsDownIsVerifiedAfterARestart()
        {
            int port = FreePort();
            AddVerificator(port, ExternalStorage())
                .WritePurchaseData(new VerificationData("coins_100", "token-5", "player@example.com", PurchaseType.Consumable, StoreType.GooglePlay));
            Frames.RunFor(0.5);
            // The host is destroyed before any server exists, so the first verificator never
            // reached the server.
            UnityEngine.Object.Destroy(_gameObjects[0]);

            StartServer(port).Answer = VerificationResult.Success;
            // No purchase is written to this second verificator, so the result it reports must
            // come from data the first one kept; the result is checked by token and product
            // because the test holds no reference to that data.
            AddVerificator(port, ExternalStorage());

            Assert.True(Frames.RunUntil(() => _results.Count == 1, 10));
            Assert.Equal(VerificationResult.Success, _results[0].Item1);
            Assert.Equal("token-5", _results[0].Item2.Token);
            Assert.Equal("coins_100", _results[0].Item2.ProductID);
        }

        [Fact]
        public void StoragesGiveNullAndLogWhenTheCertificateCannotBeLoaded()
        {
            string pfx = WritePfx(Path.Combine(Path.GetTempPath(), "billing-client.pfx"), "secret");

            Assert.Contains("Unable to load certificate", CapturedErrors(() => Assert.Null(new ExternalCertificateStorage(pfx + ".missing", "secret").GetCertificate())));
            Assert.Contains("Unable to load certificate", CapturedErrors(() => Assert.Null(new ExternalCertificateStorage(pfx, "wrong").GetCertificate())));
            Assert.Contains("not exists", CapturedErrors(() => Assert.Null(new ResourcesCertificateStorage("Certificates/missing", "secret").GetCertificate())));
        }
    }
}
