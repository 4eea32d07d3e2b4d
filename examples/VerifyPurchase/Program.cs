// The example: plays the engine's and the game's part around BillingVerificator. It adds the
// component, sets it up, writes one purchase and runs frames until the verification result
// comes or 30 seconds pass.
using System;
using System.Diagnostics;
using System.Threading;
using GALMEZA.Billing.Verification;
using UnityEngine;

namespace VerifyPurchase
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Nine arguments, in the order the usage line gives; exit code 2 marks wrong usage, 1
            // means no result in time, and 0 means any result came, whatever its value.
            if (args.Length != 9)
            {
                Console.WriteLine("usage: HOST PORT CERT.pfx PASSWORD PRODUCT TOKEN EMAIL PURCHASE_TYPE STORE");
                return 2;
            }

            GameObject billing = new GameObject("Billing");
            BillingVerificator verificator = billing.AddComponent<BillingVerificator>();
            bool answered = false;
            // Any result ends the wait, Error or TryAgain as much as success, since the handler
            // only sets the flag that the loop polls.
            verificator.OnVerificationResult += (result, data) =>
            {
                Console.WriteLine("Verification result: {0} for product {1}, token {2}", result, data.ProductID, data.Token);
                answered = true;
            };

            verificator.Setup(3, new VerificationTimers(1, 600, 60),
                              new ConnectionInfo(args[0], int.Parse(args[1])),
                              new ExternalCertificateStorage(args[2], args[3]));
            // int.Parse and Enum.Parse throw on text they cannot read, before any frame runs;
            // Enum.Parse accepts the enum member names or their numbers.
            verificator.WritePurchaseData(new VerificationData(args[4], args[5], args[6],
                                                               Enum.Parse<PurchaseType>(args[7]),
                                                               Enum.Parse<StoreType>(args[8])));

            Stopwatch clock = Stopwatch.StartNew();
            // The engine moves components and coroutines on only inside Engine.RunFrame, so the
            // loop runs one frame about every 16 ms until the handler fires or 30 seconds pass.
            while (!answered && clock.Elapsed.TotalSeconds < 30)
            {
                Engine.RunFrame();
                Thread.Sleep(16);
            }
            // Destroy calls OnDisable on the verificator and stops its coroutines before the
            // process exits.
            UnityEngine.Object.Destroy(billing);

            if (!answered)
            {
                Console.WriteLine("No verification result within 30 seconds.");
            }
            return answered ? 0 : 1;
        }
    }
}
