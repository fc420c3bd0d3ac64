/*
 * Kinds of problem a leftover item reports; only app leftovers exist.
 */
namespace Services.Definitions
{
    public enum ErrorType
    {
        AppLeftovers
    }
}
