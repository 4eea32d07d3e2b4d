/*
 * Kind of purchase; VerificationData.ToBytes maps these to wire flags.
 */
namespace GALMEZA.Billing.Verification
{
    public enum PurchaseType : byte
    {
        NonConsumable = 0,
        Consumable = 1,
        Subscription = 2
    }
}
