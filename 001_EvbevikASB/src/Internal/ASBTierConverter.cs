/*
 * Maps the SDK messaging SKU to ASBTier one to one for Basic, Standard and Premium.
 */
using Microsoft.ServiceBus.Messaging;

namespace Evbevik.ASB.Internal
{
    internal static class ASBTierConverter
    {
        public static ASBTier GetFromSKU(MessagingSKUs sku)
        {
            switch (sku)
            {
                case MessagingSKUs.Basic: return ASBTier.Basic;
                case MessagingSKUs.Premium: return ASBTier.Premium;
                case MessagingSKUs.Standard: return ASBTier.Standard;
            }
            // Any other SKU value falls back to Standard.
            return ASBTier.Standard;
        }
    }
}
