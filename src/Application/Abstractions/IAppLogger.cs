/*
 * Logging under a source name, for plain messages and for exceptions.
 */
namespace TelneBex.Application.Abstractions;

public interface IAppLogger
{
    void Log(string source, string message);

    void LogException(string source, Exception ex);
}
