// Stand-in for the purchase verification server (a billing service, not rebuilt). A TLS server
// on 127.0.0.1 with a self-signed certificate made at start, which refuses a client that brings
// no certificate. Each connection: one command line in, one answer line out, then it closes.
// Registrations (1, 3) get a new payment id; verifications (2, 4) get Answer, which is Error
// (unpaid) unless a test's own call on an in-process server sets it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using GALMEZA;
using GALMEZA.Billing.Verification;

namespace BillingServer
{
    public sealed class VerificationServer
    {
        private readonly TcpListener _listener;
        private readonly X509Certificate2 _certificate = MakeCertificate();
        private long _lastPaymentId;

        // The decoded commands, in the order they came; lock it to read.
        public readonly List<byte[]> Commands = new List<byte[]>();
        public VerificationResult Answer { get; set; }

        public VerificationServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public static X509Certificate2 MakeCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (SslStream ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => certificate != null))
            {
                try
                {
                    ssl.AuthenticateAsServer(_certificate, true, SslProtocols.Tls, false);
                    byte[] command = Utils.DecryptCommandBytes(ReadLine(ssl));
                    ssl.Write(Utils.EncryptCommand(Reply(command)));
                    ssl.Flush();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Connection closed: " + ex.Message);
                }
            }
        }

        private static byte[] ReadLine(Stream stream)
        {
            MemoryStream line = new MemoryStream();
            int next;
            while ((next = stream.ReadByte()) != '\n')
            {
                if (next < 0)
                {
                    throw new EndOfStreamException("The client sent no whole line.");
                }
                line.WriteByte((byte)next);
            }
            return line.ToArray();
        }

        private byte[] Reply(byte[] command)
        {
            lock (Commands)
            {
                Commands.Add(command);
            }

            byte[] answer;
            if (command[0] == 1 || command[0] == 3)
            {
                long paymentId = Interlocked.Increment(ref _lastPaymentId);
                // VerificationData.ToBytes: type, email, token (2-byte length), product, app id, consumable, store.
                int offset = 1;
                string email = ConversionRules.GetShortStringFromBytes(command, ref offset);
                offset += 2 + ConversionRules.GetShortFromBytes(command, offset);
                string product = ConversionRules.GetShortStringFromBytes(command, ref offset);
                Console.WriteLine("Registered payment {0}: email {1}, product {2}, app {3}, store {4}",
                                  paymentId, email, product, command[offset], (StoreType)command[offset + 2]);

                answer = new byte[9];
                answer[0] = 1;
                ConversionRules.LongToBytes(paymentId).CopyTo(answer, 1);
            }
            else if (command[0] == 2 || command[0] == 4)
            {
                long paymentId = ConversionRules.GetLongFromBytes(command, 1);
                VerificationResult result = Answer;
                Console.WriteLine("Verified payment {0}: {1}", paymentId, result);

                answer = new byte[10];
                answer[0] = 2;
                answer[1] = (byte)result;
                ConversionRules.LongToBytes(paymentId).CopyTo(answer, 2);
            }
            else
            {
                throw new InvalidDataException("Unknown command " + command[0]);
            }
            return answer;
        }
    }
}
