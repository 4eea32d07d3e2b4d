/*
 * Opens a TLS connection to the billing server, sends one command and reads one reply, chaining
 * the asynchronous Begin/End socket and SslStream calls with RSG promises. Connect runs four steps
 * in order: socket connect, SslStream creation, client certificate loading and the handshake. It
 * then raises OnSocketAvailable through the Dispatcher. Write relies on the stream that Connect
 * authenticated, so it must follow that event. Write sends the bytes, does a single read into a
 * shared 1024-byte buffer, decrypts the reply, hands it to OnDataReceived and closes the socket,
 * so each connection carries one exchange. IsBusy stays true from socket creation until
 * CloseSocket.
 */
using RSG;
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;

using UnityEngine;

namespace GALMEZA.Billing.Verification
{
    public class BillingSocketWrapper
    {
        private const string RESOURCE_PATH = "Certificates/";
        private const string CERTIFICATE_FILE_NAME = "cert.pfx";
        private const string CERTIFICATE_PASSWORD = "<CERTIFICATE_PASSWORD>";

        /// <summary>
        /// OnSocketAvailable and OnDataReceived are raised through Dispatcher.Invoke, while
        /// OnSocketRelease is raised directly on whichever thread calls CloseSocket.
        /// </summary>
        public event Action OnSocketAvailable;
        public event Action<byte[]> OnDataReceived;
        public event Action OnSocketRelease;
        /// <summary>
        /// Set true only when ConnectSocket creates a new socket, and cleared by CloseSocket; the
        /// verificator checks it so that it never opens a second connection.
        /// </summary>
        public bool IsBusy { get; private set; }
        
        /// <summary>
        /// Target of the one read per exchange; only the bytes returned by that single read, at
        /// most 1024, are decoded.
        /// </summary>
        private byte[] _readBuffer = new byte[1024];

        private SslStream _sslStream;
        private ConnectionInfo _connectionInfo;
        private Socket _billingSocket;
            
        /// <summary>
        /// Decrypted reply of the latest read, or null when the read returned no bytes; Write
        /// passes it to OnDataReceived.
        /// </summary>
        private byte[] _resultBuffer;

        private ICertificateStorage _storage;

        /// <summary>
        /// Must run before Connect: ConnectSocket reads the address and port from info, and
        /// certificate loading calls storage.
        /// </summary>
        public void Setup(ConnectionInfo info, ICertificateStorage storage)
        {
            _connectionInfo = info;
            _storage = storage;
        }

        public void Write(byte[] data)
        {
            // Write and read run in sequence; the reply is forwarded and the socket closed only
            // after both succeed. A failure in either step is only logged, so the socket stays
            // open and IsBusy stays true until CloseSocket is called elsewhere, for example by the
            // verificator's reconnect timer.
            WriteData(data)
                .Then( () => { return ReadData(); })
                .Done(() =>
                      {
                          // NotifyDataReceived only queues the handler on the Dispatcher, so
                          // CloseSocket runs first on this thread; IsBusy becomes false and
                          // OnSocketRelease fires before the OnDataReceived handler runs.
                          NotifyDataReceived(_resultBuffer);
                          CloseSocket();
                      }, (ex) =>
                      {
                          Debug.Log("Read/Write Err:" + ex.Message);
                      });
        }

        private IPromise WriteData(byte[] data)
        {
            Promise promise = new Promise();

            // Rejects when Connect has not finished the handshake on this stream.
            if (_sslStream.IsAuthenticated)
            {
                if (data != null)
                {
                    _sslStream.BeginWrite(data, 0, data.Length, (asyncResult) =>
                    {
                        try
                        {
                            // The stream comes back through AsyncState, the last argument of
                            // BeginWrite; Flush after EndWrite pushes the bytes out before the
                            // read starts.
                            SslStream ssl = (SslStream)asyncResult.AsyncState;
                            ssl.EndWrite(asyncResult);
                            ssl.Flush();
                            promise.Resolve();
                        }
                        catch (Exception ex)
                        {
                            promise.Reject(ex);
                        }
                    }, _sslStream);
                }
            }
            else
            {
                promise.Reject(new ArgumentException("SSL stream not authenticated"));
            }

            return promise;
        }

        private IPromise ReadData()
        {
            Promise promise = new Promise();

            if (_sslStream.IsAuthenticated)
            {
                // Issues exactly one read, and OnReadComplete's outcome is relayed to the promise
                // returned here.
                _sslStream.BeginRead(_readBuffer, 0, _readBuffer.Length,
                    (asyncResult) =>
                    {
                        OnReadComplete(asyncResult)
                            .Done(() => { promise.Resolve(); }, (ex) => { promise.Reject(ex); });
                    },_sslStream);
            }
            else
            {
                promise.Reject(new ArgumentException("SSL stream not authenticated"));
            }

            return promise;
        }

        private IPromise OnReadComplete(IAsyncResult result)
        {
            Promise promise = new Promise();
            SslStream sslStream = (SslStream)result.AsyncState;
            int readBytes = -1;

            // Cleared first, so a zero-byte read (peer closed) or a failed read leaves null
            // instead of the previous reply.
            _resultBuffer = null;

            try
            {
                readBytes = sslStream.EndRead(result);

                // Example: 45 bytes received give a 44-byte array. The final byte is dropped,
                // matching the single newline byte that EncryptCommand appends to outgoing
                // commands. The rest is Base64-decoded and AES-decrypted.
                if (readBytes > 0)
                {
                    _resultBuffer = new byte[readBytes - 1];
                    Buffer.BlockCopy(_readBuffer, 0, _resultBuffer, 0, readBytes - 1);
                    _resultBuffer = Utils.DecryptCommandBytes(_resultBuffer);
                }

                // Reached only after decryption succeeds; an exception from DecryptCommandBytes
                // skips this log and rejects below.
                Debug.Log("RECEIVED BYTES:" + readBytes);

                promise.Resolve();

            }
            catch (Exception ex)
            {
                Debug.LogError("Socket async read err:" + ex.Message);
                promise.Reject(ex);
            }

            return promise;
        }

        /// <summary>
        /// Each stage starts only when the one before resolves. Any rejection jumps to the error
        /// handler, which only logs, so OnSocketAvailable is not raised for that attempt.
        /// </summary>
        public void Connect()
        {
            ConnectSocket()
                .Then((socket) => CreateSSLStream(socket))
                .Then(() => LoadSSLCertificates())
                .Then((collection) => AuthSSLStream(collection))

                .Done(() =>
                {
                    NotifySocketAvailable();
                },(ex) =>
                {
                    Debug.Log("Socket error occured:" + ex.Message);
                });
        }

        private IPromise<Socket> ConnectSocket()
        {
            Promise<Socket> promise = new Promise<Socket>();

            // An existing socket is reused as it is, with no new connect, and IsBusy is left
            // unchanged.
            if (_billingSocket != null)
            {
                promise.Resolve(_billingSocket);
                return promise;
            }

            try
            {
                _billingSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _billingSocket.NoDelay = true;

                // Set before BeginConnect so RequestVerification treats the wrapper as busy while
                // the connection is still pending.
                IsBusy = true;

                // The callback runs off the main thread. A failed EndConnect rejects without
                // closing the socket, so IsBusy stays true until CloseSocket.
                _billingSocket.BeginConnect(_connectionInfo.IPAddress, _connectionInfo.Port, asyncResult =>
                {
                    try
                    {
                        _billingSocket.EndConnect(asyncResult);
                    }
                    catch (Exception ex)
                    {
                        promise.Reject(ex);
                        return;
                    }
                    promise.Resolve(_billingSocket);

                }, null);
            }
            catch (Exception ex)
            {
                // A synchronous failure releases the socket, raising OnSocketRelease, before the
                // promise is rejected.
                CloseSocket();
                promise.Reject(ex);
            }

            return promise;
        }

        private IPromise CreateSSLStream(Socket billingSocket)
        {
            Promise promise = new Promise();

            try
            {
                // The single-argument constructor does not take ownership of the socket, so the
                // socket's lifetime stays with CloseSocket.
                NetworkStream networkStream = new NetworkStream(billingSocket);
                _sslStream = GetSSLStream(networkStream);

                promise.Resolve();
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }

            return promise;
        }

        private SslStream GetSSLStream(NetworkStream stream)
        {
                // With leaveInnerStreamOpen set to false, disposing the SslStream also closes the
                // NetworkStream. The two callbacks judge the server certificate and pick the
                // client certificate.
                return new SslStream(stream, false, 
                                        new RemoteCertificateValidationCallback(CertificateValidationCallback), 
                                        new LocalCertificateSelectionCallback (CertificateSelectionCallback));
        }

        private IPromise<X509Certificate2Collection> LoadSSLCertificates()
        {
            Promise<X509Certificate2Collection> promise = new Promise<X509Certificate2Collection>();

            // Certificate loading is handed to the main thread through the Dispatcher, so this
            // promise resolves only after a DispatcherMonoWrapper Update has run the queued
            // action. The rest of Connect's chain continues from there.
            Dispatcher.Dispatcher.Instance.Invoke(() =>
            {
				X509Certificate2Collection certsCollection = GetSSLCertificatesCollection(RESOURCE_PATH, CERTIFICATE_FILE_NAME);
                promise.Resolve(certsCollection);
            });

            return promise;
        }

        private X509Certificate2Collection GetSSLCertificatesCollection(string path, string name)
        {
            // A null certificate from storage yields an empty collection, and
            // CertificateSelectionCallback then has nothing to choose and returns null.
            X509Certificate2 cert = _storage.GetCertificate();
            X509Certificate2Collection collection = new X509Certificate2Collection();

            if (cert != null)
            {
                collection.Add(cert);
            }

            return collection;
        }

        private IPromise AuthSSLStream(X509Certificate2Collection certsCollection)
        {
            Promise promise = new Promise();

            // A reused stream that is already authenticated skips the handshake.
            if (_sslStream.IsAuthenticated)
            {
                promise.Resolve();
                return promise;
            }

            try
            {
                // The configured address serves as the target host, and name checks against it
                // reach CertificateValidationCallback. The true flag requests a certificate
                // revocation check.
                _sslStream.BeginAuthenticateAsClient(_connectionInfo.IPAddress, certsCollection, SslProtocols.Tls, true,
                    (asyncResult) => 
                        {
                            OnAuthComplete(asyncResult)
                            .Done(() =>
                                {
                                    promise.Resolve();
                                }, (ex) => { promise.Reject(ex); });
                        }, _sslStream);
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }

            return promise;
        }

        private IPromise OnAuthComplete(IAsyncResult result)
        {
            Promise promise = new Promise();

            try
            {
                SslStream sslStream = (SslStream)result.AsyncState;
                // EndAuthenticateAsClient rethrows any handshake failure, including a rejection by
                // CertificateValidationCallback, which becomes a rejected promise.
                sslStream.EndAuthenticateAsClient(result);

                promise.Resolve();
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }

            return promise;
        }

        private void NotifySocketAvailable()
        {
            // Queued so that subscribers run on Unity's main thread, not on the socket callback
            // thread; the null check runs when the queued action executes.
            Dispatcher.Dispatcher.Instance.Invoke(() =>
            {
                if (OnSocketAvailable != null)
                {
                    OnSocketAvailable();
                }
            });
        }

        private void NotifyDataReceived(byte[] data)
        {
            Dispatcher.Dispatcher.Instance.Invoke(() =>
            {
                if (OnDataReceived != null)
                {
                    OnDataReceived(data);
                }
            });
        }

        /// <summary>
        /// Called after each exchange, by the verificator's Setup and by its reconnect timer. With
        /// no socket, Shutdown throws a NullReferenceException that is logged, and the finally
        /// block still clears the field, resets IsBusy and raises OnSocketRelease on the calling
        /// thread.
        /// </summary>
        public void CloseSocket()
        {
            try
            {
                _billingSocket.Shutdown(SocketShutdown.Both);
                _billingSocket.Close();
            }
            catch (Exception ex)
            {
                Debug.LogError("SOCKET CLOSE ERR:" + ex.Message);
            }
            finally
            {
                _billingSocket = null;
                IsBusy = false;

                if (OnSocketRelease != null)
                {
                    OnSocketRelease();
                }
            }
        }

        private bool CertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (X509ChainStatus status in chain.ChainStatus)
                    {
                        if ((certificate.Subject == certificate.Issuer) && (status.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            // Self-signed certificates with an untrusted root are valid. 
                            continue;
                        }
                        else
                        {
                            if (status.Status != X509ChainStatusFlags.NoError)
                            {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the first local certificate whose Issuer string exactly matches one the server
        /// lists as acceptable. Failing that, it picks the first local certificate, and it returns
        /// null when there are none. Example: a single stored certificate is still sent when the
        /// server lists only other issuers.
        /// </summary>
        private X509Certificate CertificateSelectionCallback(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            if (acceptableIssuers != null && acceptableIssuers.Length > 0 && localCertificates != null && localCertificates.Count > 0)
            {
                foreach (X509Certificate certificate in localCertificates)
                {
                    string issuer = certificate.Issuer;
                    if (Array.IndexOf(acceptableIssuers, issuer) != -1)
                        return certificate;
                }
            }

            if (localCertificates != null && localCertificates.Count > 0)
                return localCertificates[0];

            return null;
        }
    }
}
