/*
 * Purchase details handed to verification; PaymentID is settable, the rest read-only, and ToBytes
 * builds the command bytes for an application.
 */
namespace GALMEZA.Billing.Verification
{
    public interface IPurchaseData
    {
        long PaymentID { get; set; }
        string Email { get; }
        string Token { get; }
        string ProductID { get; }
        PurchaseType Type { get; }
        StoreType Store { get; }
        
        byte[] ToBytes(byte applicationID);
    }
}
