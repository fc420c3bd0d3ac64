/*
 * How leftover files are removed; plain deletion is the only mode.
 */
namespace Services.Definitions
{
    public enum ShredType
    {
        Delete
    }
}
