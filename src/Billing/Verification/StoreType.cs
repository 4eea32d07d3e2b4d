/*
 * Store the purchase came from; ToBytes writes its byte value last.
 */
namespace GALMEZA.Billing.Verification
{
    public enum StoreType : byte
    {
        GooglePlay = 0,
        AppStore = 1
    }
}
