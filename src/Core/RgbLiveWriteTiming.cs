namespace NortaTia.Core
{
    /// <summary>
    /// Formats the timing of one live RGB write for the log. Only writes slower than the live
    /// timer's 180 ms step get a line, as those are the ones that make edits lag.
    /// </summary>
    public static class RgbLiveWriteTiming
    {
        private const double SlowWriteMilliseconds = 180;

        public static string? FormatSample(DateTime started, DateTime finished, bool razer)
        {
            var milliseconds = (finished - started).TotalMilliseconds;
            if (milliseconds < SlowWriteMilliseconds) return null;
            return (razer ? "Razer " : "") + $"RGB live write: {milliseconds:0} ms";
        }
    }
}
