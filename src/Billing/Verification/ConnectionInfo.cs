/*
 * Immutable pair of IP address and port, passed to IVerificator.Setup to say where to connect.
 */
namespace GALMEZA.Billing.Verification
{
    public sealed class ConnectionInfo
    {
        public readonly string IPAddress;
        public readonly int Port;

        public ConnectionInfo(string ipAddress, int port)
        {
            IPAddress = ipAddress;
            Port = port;
        }
    }
}
