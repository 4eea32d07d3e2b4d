// Starts the verification server stand-in: dotnet run --project stubs/BillingServer -- PORT
using System;
using System.Threading;

namespace BillingServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            VerificationServer server = new VerificationServer(int.Parse(args[0]));
            server.Start();
            Console.WriteLine("Verification server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
