/*
 * Pairs a payment ID with its encoded command bytes; equality and hashing use only the ID.
 */
namespace GALMEZA.Billing.Verification
{
    public sealed class PaymentNetData
    {
        public readonly string ID;
        public readonly byte[] CommandData;

        public PaymentNetData(string id, byte[] commandData)
        {
            ID = id;
            CommandData = commandData;
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var o = obj as PaymentNetData;
            if (o == null)
            {
                return false;
            }

            // CommandData is ignored, so two entries with the same ID count as duplicates in sets
            // or dictionaries.
            return ID.Equals(o.ID);
        }
    }
}
