/*
 * Logging contract with info and warning levels, and a way to clear the log.
 */
namespace CompareRegistry.Infrastructure
{
    public interface ILogger
    {
        void Info(string message);
        void Warning(string message);
        void Clear();
    }
}
