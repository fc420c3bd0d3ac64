/*
 * Stand-in for the product's licence server check, which is not part of this project. It always
 * refuses: no key, setting or date makes it answer Success. It is compiled into the service
 * assembly because it uses the service's own RegistrationResponseTypes.
 */
using Services.Definitions;

namespace Services.Utils
{
    public class SubscriptionUtils
    {
        public RegistrationResponseTypes getRegistrationStatus(string key, bool refresh)
        {
            return RegistrationResponseTypes.NotRegistered;
        }
    }
}
