/*
 * Moves purchases through a two-step server check: register a purchase to obtain a payment ID,
 * then ask for that payment's verification result, retrying later when told to. Purchases wait in
 * _writeQueue, encrypted commands in _messageDataQueue, and registered purchases in
 * _purchaseResultsDictionary, keyed by payment ID. RequestVerification opens a connection whenever
 * commands wait, and OnSocketAvailableHandler sends the head command. OnDataReceivedHandler
 * removes that command and acts on the reply's first byte. Unfinished purchases are saved to
 * PlayerPrefs as XML and reloaded on enable, and three timers drive resends, reconnects and
 * delayed re-checks.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using GALMEZA.Dispatcher;


namespace GALMEZA.Billing.Verification
{
    public sealed class BillingVerificator : MonoBehaviour, IVerificator
    {
        private const float CHECK_RECONNECT_TIME = 5f;
        private const float CHECK_MESSAGE_QUEUE_TIME = 1.5f;
        /// <summary>
        /// PlayerPrefs key under which SerializeMessageQueue stores the XML list of unfinished
        /// purchases.
        /// </summary>
        private const string MESSAGE_KEY = "BillingMessageQueue";

        /// <summary>
        /// Payment IDs the server answered TryAgain for, plus restored ones; OnDelayedPaymentsTimer
        /// sends a verify command for each.
        /// </summary>
        private List<long> _delayedPaymentIdList = new List<long>();
        /// <summary>
        /// Purchases not yet registered. A register reply (command byte 1) always consumes the
        /// head, so replies are matched to purchases by order.
        /// </summary>
        private Queue<IPurchaseData> _writeQueue = new Queue<IPurchaseData>();
        private ConnectionInfo _connectionInfo;
        private VerificationTimers _timersConfig = new VerificationTimers(1, 600, 60);
        /// <summary>
        /// Encrypted commands in send order. Only the head is written per connection, and it is
        /// dequeued when any reply arrives.
        /// </summary>
        private Queue<PaymentNetData> _messageDataQueue = new Queue<PaymentNetData>(10);
        /// <summary>
        /// Passed to ToBytes until Setup supplies another value.
        /// </summary>
        private byte _applicationID = 3;

        /// <summary>
        /// Registered purchases awaiting a final result, keyed by the server's payment ID and
        /// looked up when a result reply arrives.
        /// </summary>
        private Dictionary<long, IPurchaseData> _purchaseResultsDictionary = new Dictionary<long, IPurchaseData>();

        private Timer _reconnectionTimer;
        private Timer _cmdTimer;
        private Timer _delayedPaymentsTimer;

        private BillingSocketWrapper _socketWrapper = new BillingSocketWrapper();

        public event VerificationResultDelegate OnVerificationResult;

        #region Unity


        private void Start()
        {
            // Socket notifications and certificate loading go through Dispatcher.Invoke, which
            // needs a DispatcherMonoWrapper in the scene to run queued work; one is added here if
            // none exists.
            if (FindObjectOfType<DispatcherMonoWrapper>() == null)
            {
                gameObject.AddComponent<DispatcherMonoWrapper>();
            }
        }

        private void OnEnable()
        {
            // Restores saved purchases before the handlers are attached. Any re-registration this
            // starts cannot connect until Setup has set _connectionInfo.
            DeserializeMessageQueue();

            _socketWrapper.OnDataReceived += OnDataReceivedHandler;
            _socketWrapper.OnSocketAvailable += OnSocketAvailableHandler;
            _socketWrapper.OnSocketRelease += OnSocketReleaseHandler;
        }

        private void OnDisable()
        {
            // Persists pending purchases so that they survive the component being disabled.
            SerializeMessageQueue();

            _socketWrapper.OnDataReceived -= OnDataReceivedHandler;
            _socketWrapper.OnSocketAvailable -= OnSocketAvailableHandler;
            _socketWrapper.OnSocketRelease -= OnSocketReleaseHandler;
        }

        #endregion


        private void AddCommand(PaymentNetData data)
        {
            if (data == null)
            {
                return;
            }

            // Duplicates are skipped by Queue.Contains, which uses PaymentNetData's equality.
            if (!_messageDataQueue.Contains(data))
            {
                _messageDataQueue.Enqueue(data);
            }
        }

        public void WritePurchaseData(IPurchaseData data)
        {
            if (data == null)
            {
                Debug.LogError("CAN'T WRITE EMPTY DATA!");
                return;
            }

            //check input data already existed
            List<IPurchaseData> tmpList = new List<IPurchaseData>(_writeQueue); 
            // Treats data as a duplicate when the same object is already queued or when a queued
            // purchase has an equal Token.
            if (!_writeQueue.Contains(data) && tmpList.Find((d) => { return d.Token.Equals(data.Token); }) == null)
            {
                _writeQueue.Enqueue(data);

                // The command is built from the queue head, not necessarily from data. Example:
                // with A already queued, writing B enqueues B but queues A's command again,
                // subject to AddCommand's duplicate check.
                IPurchaseData purchaseData = _writeQueue.Peek();
                byte[] commandBytes = purchaseData.ToBytes(_applicationID);
                PaymentNetData netData = new PaymentNetData(purchaseData.Token, commandBytes);

                AddCommand(netData);
                // Saved before any send, so the purchase is persisted even if the connection
                // fails.
                SerializeMessageQueue();
                RequestVerification();
            }
        }

        /// <summary>
        /// Must be called before any traffic: it wires the socket wrapper, recreates the timers and
        /// drops a connection left busy. Calling it again stops the old timers before replacing
        /// them.
        /// </summary>
        public void Setup(byte applicationID,
                          VerificationTimers timersConfig,
                          ConnectionInfo info,
                          ICertificateStorage certificateStorage)
        {
            _timersConfig = timersConfig;
            _connectionInfo = info;
            _applicationID = applicationID;

            _socketWrapper.Setup(info, certificateStorage);

            SetupTimers();
            
            if (_socketWrapper.IsBusy)
            {
                _socketWrapper.CloseSocket();
            }
        }

        private void SetupTimers()
        {
            if (_reconnectionTimer != null)
                _reconnectionTimer.Stop();

            if (_cmdTimer != null)
                _cmdTimer.Stop();

            if (_delayedPaymentsTimer != null)
                _delayedPaymentsTimer.Stop();

            _reconnectionTimer = new BasicTimer(this, OnReconnectTimer, false, CHECK_RECONNECT_TIME);
            _cmdTimer = new BasicTimer(this, OnCMDCheckTimer, true, CHECK_MESSAGE_QUEUE_TIME);
            // The delayed-payment interval comes from the config, while the other two intervals
            // come from the constants above.
            _delayedPaymentsTimer = new BasicTimer(this, OnDelayedPaymentsTimer, true, _timersConfig.FirstMinuteVerifyTime);

            // The reconnect timer is not started here; RequestVerification starts it with each
            // connection attempt, and OnDataReceivedHandler stops it.
            _cmdTimer.Run();
            _delayedPaymentsTimer.Run();
        }

        private void RequestVerification()
        {
            // Connects only when the wrapper is not busy, a command waits and Setup has run. The
            // timer then acts as a watchdog: with no reply in time, OnReconnectTimer closes the
            // socket and tries again.
            if (!_socketWrapper.IsBusy
                && _messageDataQueue != null
                && _messageDataQueue.Count > 0
                && _connectionInfo != null)
            {
                _reconnectionTimer.Run();
                _socketWrapper.Connect();
            }
        }

        private void OnSocketReleaseHandler()
        {
        }

        private void OnSocketAvailableHandler()
        {
            if (_messageDataQueue != null && _messageDataQueue.Count > 0 )
            {
                PaymentNetData peekData = _messageDataQueue.Peek();

                if (peekData != null)
                {
                    // Writes the head command but leaves it queued. It is removed only when a
                    // reply arrives, so after a failure the same command goes out on the next
                    // connection.
                    _socketWrapper.Write(peekData.CommandData);
                }
            }
        }

        private void OnDataReceivedHandler(byte[] answerDataBytes)
        {
            _reconnectionTimer.Stop();
            // Removes the command just answered, whatever the reply, including a null reply from a
            // zero-byte read.
            _messageDataQueue.Dequeue();

            if (answerDataBytes != null)
            {
                // Reply layouts: byte 0 is the command. For 1, bytes 1 to 8 hold the big-endian
                // payment ID. For 2, byte 1 is the result and bytes 2 to 9 the payment ID. Other
                // command bytes are ignored.
                byte cmdByte = answerDataBytes[0];

                if (cmdByte == 1)
                {   
                    long paymentId = ConversionRules.GetLongFromBytes(answerDataBytes, 1);
                    OnServerRegisterTransactionCallback(paymentId);
                }
                else if (cmdByte == 2)
                {
                    byte resultByte = answerDataBytes[1];
                    long paymentId = ConversionRules.GetLongFromBytes(answerDataBytes, 2);

                    OnServerVerificationResultCallback(paymentId, resultByte);
                }
            }
        }

        private void VerifyProduct(long paymentId, bool isSubscription)
        {
            const int COMMAND_BYTES_LEN = 1;
            byte[] paymentIdBytes = ConversionRules.LongToBytes(paymentId);
            int dataLen = COMMAND_BYTES_LEN + paymentIdBytes.Length;
            byte[] commandBytes = null;
            
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(dataLen))
            {
                // Layout: one command byte, 4 for a subscription and 2 otherwise, then the 8-byte
                // big-endian payment ID. Example: payment 258, not a subscription, gives 02 00 00
                // 00 00 00 00 01 02 before encryption.
                stream.WriteByte(isSubscription ? (byte)4 : (byte)2);
                stream.Write(paymentIdBytes, 0, paymentIdBytes.Length);
                // The stream's capacity equals the 9 bytes written, so GetBuffer returns exactly
                // those bytes.
                commandBytes = Utils.EncryptCommand(stream.GetBuffer());
            }

            if (commandBytes != null)
            {
                // Verify commands use the payment ID's text as their token.
                PaymentNetData netData = new PaymentNetData(paymentId.ToString(), commandBytes);
                AddCommand(netData);
            }

            RequestVerification();
        }

        private void OnServerRegisterTransactionCallback(long paymentID)
        {
            // Takes the oldest queued purchase as the one this reply registered.
            IPurchaseData purchaseData = _writeQueue.Dequeue();

            // A negative ID sends the purchase back through WritePurchaseData, which appends it at
            // the tail and queues a fresh register command.
            if (paymentID < 0)
            {
                WritePurchaseData(purchaseData);
                return;
            }

            purchaseData.PaymentID = paymentID;

            // A payment ID that is already tracked keeps its first stored purchase.
            if (!_purchaseResultsDictionary.ContainsKey(paymentID))
            {
                _purchaseResultsDictionary.Add(paymentID, purchaseData);
            }

            // Registration is followed at once by a verify command for the new payment ID.
            VerifyProduct(paymentID, purchaseData.Type == PurchaseType.Subscription);
        }

        private void OnServerVerificationResultCallback(long paymentID, byte purchaseStatus)
        {
            IPurchaseData purchaseData = null;

            // An unknown ID leaves purchaseData null; the state changes below still run, but no
            // event is raised.
            if (_purchaseResultsDictionary.ContainsKey(paymentID))
            {
                purchaseData = _purchaseResultsDictionary[paymentID];
            }

            // Result values outside the three cases change nothing here but are still reported.
            switch ((VerificationResult)purchaseStatus)
            {
                case VerificationResult.Error:
                    VerificationError(paymentID);
                    break;
                case VerificationResult.TryAgain:
                    VerificationTryAgain(paymentID, purchaseData);
                    break;
                case VerificationResult.Success:
                    VerificationSuccess(paymentID, purchaseData);
                    break;
            }

            RaiseOnVerificationResult((VerificationResult) purchaseStatus, purchaseData);
        }

        /// <summary>
        /// Stops tracking the payment and saves, so it is neither retried nor restored later.
        /// </summary>
        private void VerificationSuccess(long paymentID, IPurchaseData purchaseData)
        {
            _delayedPaymentIdList.Remove(paymentID);
            _purchaseResultsDictionary.Remove(paymentID);

            SerializeMessageQueue();
        }

        /// <summary>
        /// Only schedules the payment for the delayed timer; the dictionary entry is kept so that a
        /// later result can be matched.
        /// </summary>
        private void VerificationTryAgain(long paymentID, IPurchaseData purchaseData)
        {
            if (!_delayedPaymentIdList.Contains(paymentID))
            {
                _delayedPaymentIdList.Add(paymentID);
            }
        }

        /// <summary>
        /// An error is final: the payment is dropped exactly as on success and is not retried.
        /// </summary>
        private void VerificationError(long paymentID)
        {
            Debug.LogError("###### Verify error payment id : " + paymentID);
            VerificationSuccess(paymentID, null);
        }
        #region SerializationMessageQueue

        /// <summary>
        /// Writes every queued purchase and every registered purchase; the snapshot constructor
        /// stores any that are not VerificationData as null entries.
        /// </summary>
        private void SerializeMessageQueue()
        {
            List<IPurchaseData> purchaseDatas = new List<IPurchaseData>(_writeQueue);
            
            foreach (IPurchaseData purchaseData in _purchaseResultsDictionary.Values)
            {
                purchaseDatas.Add(purchaseData);
            }

            BillingVerificatorSnapshot snapshot = new BillingVerificatorSnapshot(purchaseDatas);
            if (snapshot != null)
            {
                try
                {
                    string serializedData = snapshot.SerializeToString();
                    PlayerPrefs.SetString(MESSAGE_KEY, serializedData);

                }
                catch (Exception ex)
                {
                    Debug.LogError("ERROR WITH SAVING:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// A missing or unreadable value gives an empty snapshot, so nothing is restored. Entries
        /// with a positive payment ID come back as registered and delayed; the rest are registered
        /// again.
        /// </summary>
        private void DeserializeMessageQueue()
        {
            string serializedSnapshot = PlayerPrefs.GetString(MESSAGE_KEY);
            BillingVerificatorSnapshot snapshot = BillingVerificatorSnapshot.From(serializedSnapshot);

            foreach (VerificationData verifData in snapshot.Data)
            {
                if (verifData.PaymentID > 0 && !_purchaseResultsDictionary.ContainsKey(verifData.PaymentID))
                {
                    _purchaseResultsDictionary.Add(verifData.PaymentID, verifData);

                    if (!_delayedPaymentIdList.Contains(verifData.PaymentID))
                    {
                        _delayedPaymentIdList.Add(verifData.PaymentID);
                    }

                }
                else
                {
                    WritePurchaseData(verifData);
                }
            }
        }

        #endregion

        #region Check_Timers

        /// <summary>
        /// Rotates the queue: the head is removed and passed back to WritePurchaseData, which
        /// appends it and queues a command for the new head. Example: A, B becomes B, A with a
        /// command for B.
        /// </summary>
        private void OnCMDCheckTimer(Timer timer)
        {
            if (_writeQueue != null && _writeQueue.Count > 0)
            {
                WritePurchaseData(_writeQueue.Dequeue());
            }

            RequestVerification();
        }

        /// <summary>
        /// Runs when no reply came in time. A stuck connection is closed so that
        /// RequestVerification can open a new one.
        /// </summary>
        private void OnReconnectTimer(Timer timer)
        {
            if (_socketWrapper.IsBusy)
            {
                _socketWrapper.CloseSocket();
            }

            RequestVerification();
        }

        /// <summary>
        /// Queues a verify command for each delayed payment, always with command byte 2; each
        /// VerifyProduct call also calls RequestVerification.
        /// </summary>
        private void OnDelayedPaymentsTimer(Timer timer)
        {
            foreach (long paymentID in _delayedPaymentIdList)
            {
                VerifyProduct(paymentID, false);
            }
        }

        #endregion

        private void RaiseOnVerificationResult(VerificationResult result, IPurchaseData data)
        {
            // Payments not found in the dictionary are not reported.
            if (data == null)
            {
                return;
            }

            if (OnVerificationResult != null)
            {
                OnVerificationResult(result, data);
            }
        }
    }


    /// <summary>
    /// Serializable holder for the saved purchases. XmlSerializer works on
    /// List&lt;VerificationData&gt; directly, and failures on either side are logged and produce an
    /// empty value.
    /// </summary>
    [Serializable]
    public class BillingVerificatorSnapshot
    {
        public List<VerificationData> Data;

        public BillingVerificatorSnapshot(List<IPurchaseData> data)
        {
            Data = new List<VerificationData>();

            foreach(IPurchaseData purchaseData in data)
            {
                // The as cast yields null for any IPurchaseData that is not a VerificationData.
                Data.Add(purchaseData as VerificationData);
            }
        }

        public string SerializeToString()
        {
            try
            {
                string result = "";
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                {
                    System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(List<VerificationData>));
                    // Serializes only the list, not the snapshot, so From must deserialize the
                    // same list type.
                    xmlSerializer.Serialize(stream, Data);
                    result = System.Text.Encoding.UTF8.GetString(stream.ToArray());
                }

                return result;
            }
            catch(Exception ex)
            {
                Debug.Log("serialization err:" + ex);
                // A failed save writes an empty string, which From later reads as an empty
                // snapshot.
                return "";
            }
        }

        public static BillingVerificatorSnapshot From(string rawData)
        {
            if (!String.IsNullOrEmpty(rawData))
            {
                try
                {
                    // Turned back into UTF-8 bytes, the encoding SerializeToString used.
                    byte[] rawDataBytes = System.Text.Encoding.UTF8.GetBytes(rawData);
                    System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(List<VerificationData>));

                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(rawDataBytes))
                    {
                        List<VerificationData> verificationDataList = xmlSerializer.Deserialize(stream) as List<VerificationData>;
         
                        List<IPurchaseData> tmpList = new List<IPurchaseData>();

                        foreach (VerificationData verifData in verificationDataList)
                        {
                            tmpList.Add(verifData);
                        }

                        return new BillingVerificatorSnapshot(tmpList);
                    }
                }
                catch(Exception ex)
                {
                    Debug.Log("deserialization err:" + ex);
                }
            }

            return new BillingVerificatorSnapshot(new List<IPurchaseData>());
        }
    }
}
