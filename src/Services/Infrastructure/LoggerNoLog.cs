using Services.Interfaces;

namespace Services.Infrastructure
{
    /// <summary>
    /// Logs nothing; used when there is no install folder to log into.
    /// </summary>
    public class LoggerNoLog : ILog
    {
        public void Debug(string message)
        {
        }
    }
}
