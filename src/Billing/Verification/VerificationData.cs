/*
 * Serializable purchase record that encodes itself for verification. ToBytes writes type, email,
 * receipt token and product ID, each string length-prefixed, then application ID, consumable flag
 * and store, and encrypts the result.
 */
namespace GALMEZA.Billing.Verification
{
    using System;
    using System.Text;
    using System.IO;
    
    [Serializable]
    public class VerificationData : IPurchaseData
    {
        public string Email { get; set; }
        public string ProductID { get; set; }
        public string Token { get; set; }
        public PurchaseType Type { get; set; }
        public StoreType Store { get; set; }
        public long PaymentID { get; set; }

        public VerificationData(string productID, string token, string email, PurchaseType type, StoreType store)
        {
            ProductID = productID;
            Token = token;
            Email = email;
            Type = type;
            Store = store;
        }

        /// <summary>
        /// Leaves all strings null; set Email, Token and ProductID before ToBytes, which reads
        /// their lengths.
        /// </summary>
        public VerificationData()
        {
            
        }

        public byte[] ToBytes(byte applicationID)
        {
            var email = Email;
            var token = Token;
            var productId = ProductID;
            
            // Subscription maps to 3 and both other kinds to 1; consumability travels separately
            // in a trailing flag.
            byte type = Type == PurchaseType.Subscription ? (byte)3 : (byte)1;
            byte isConsumable = (Type == PurchaseType.Consumable) ? (byte) 1 : (byte) 0;
            
            var encoding = Encoding.UTF8;
            // Starts at 1 for the type byte, with 3 added later for the trailing bytes; it only
            // sets the stream's initial capacity.
            int bufferSize = 1;
            
            byte[] emailCountBuffer = new byte[1] { (byte)email.Length }; bufferSize++;
            byte[] emailBuffer = encoding.GetBytes(email); bufferSize += emailBuffer.Length;

            // Tokens up to 255 characters get a two-byte prefix {0, length}, e.g. 100 gives {0,
            // 100}; longer ones get BitConverter's four bytes, e.g. 300 gives {44, 1, 0, 0} on
            // little-endian hardware.
            byte[] receiptLengthBuffer = token.Length > 255 ? BitConverter.GetBytes(token.Length) : new byte[2] { 0,  (byte)token.Length }; bufferSize += 2;
            byte[] receiptBuffer = encoding.GetBytes(token); bufferSize += receiptBuffer.Length;

            byte[] productIDLengthBuffer = new byte[1] { (byte)productId.Length }; bufferSize++;
            byte[] productIDBuffer = encoding.GetBytes(productId); bufferSize += productIDBuffer.Length;

            bufferSize += 3;

            using (var ms = new MemoryStream(bufferSize))
            {
                ms.WriteByte(type);
                ms.Write(emailCountBuffer, 0, emailCountBuffer.Length);
                ms.Write(emailBuffer, 0, emailBuffer.Length);
                ms.Write(receiptLengthBuffer, 0, receiptLengthBuffer.Length);
                ms.Write(receiptBuffer, 0, receiptBuffer.Length);
                ms.Write(productIDLengthBuffer, 0, productIDLengthBuffer.Length);
                ms.Write(productIDBuffer, 0, productIDBuffer.Length);
                
                ms.WriteByte(applicationID);
                ms.WriteByte(isConsumable);
                ms.WriteByte((byte)Store);
                
                // The plain layout is not returned; callers receive whatever Utils.EncryptCommand
                // produces.
                return Utils.EncryptCommand(ms.ToArray()); 
            }
        }
    }
}
