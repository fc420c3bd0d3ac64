/*
 * A minimal logging contract with one Debug method, implemented by the NLog and no-op loggers.
 */
namespace Services.Interfaces
{
    public interface ILog
    {
        void Debug(string message);
    }
}
