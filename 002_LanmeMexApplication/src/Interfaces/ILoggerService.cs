namespace LanmeMex.Application.Interfaces;

public interface ILoggerService
{
    /// <summary>
    /// Both take a composite format string and its arguments, as string.Format does.
    /// </summary>
    void Info(string format, params object[] args);

    void Warn(string format, params object[] args);
}
