/*
 * Results of a registration status check: success or not registered.
 */
namespace Services.Definitions
{
    public enum RegistrationResponseTypes
    {
        Success,
        NotRegistered
    }
}
