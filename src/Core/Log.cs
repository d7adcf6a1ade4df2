using System.Diagnostics;

namespace NortaTia.Core
{
    /// <summary>Diagnostic messages go to the trace listeners, so a debugger or a listener set up
    /// by the host sees them without the app writing files of its own.</summary>
    public static class Log
    {
        public static void Info(string message) => Trace.TraceInformation(message);
    }
}
