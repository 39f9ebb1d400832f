using System.Diagnostics;
using System.Text;
using TelneBex.Application.Abstractions;

namespace TelneBex.Presentation
{
    /// <summary>
    /// Logs WPF binding errors ("System.Windows.Data Error: ...") to the application log instead of
    /// leaving them silently in the Visual Studio trace. Hooked up at startup.
    /// </summary>
    public sealed class BindingErrorTraceListener : TraceListener
    {
        private readonly IAppLogger _logger;
        /// <summary>
        /// WPF emits one message in several Write calls ending with WriteLine. The pieces collect
        /// here.
        /// </summary>
        private readonly StringBuilder _buffer = new();

        public BindingErrorTraceListener(IAppLogger logger)
        {
            _logger = logger;
        }

        public override void Write(string? message)
        {
            _buffer.Append(message);
        }

        public override void WriteLine(string? message)
        {
            _buffer.Append(message);
            // One log entry per complete message; the buffer is cleared for the next one.
            _logger.Log("BindingError", _buffer.ToString());
            _buffer.Clear();
        }
    }
}
