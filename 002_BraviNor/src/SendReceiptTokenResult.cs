/*
 * Result type for a receipt-token send that adds nothing to EmptyWebResult.
 */
using IdentityMine.Xbox.ServiceAccess;

namespace BraviNor
{
    public class SendReceiptTokenResult : EmptyWebResult
    {
    }
}
