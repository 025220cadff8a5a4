namespace TRuDI.HanAdapter.Interface
{
    /// <summary>
    /// A progress report: Progress in percent, -1 when unknown, and a message for the user.
    /// </summary>
    public class ProgressInfo
    {
        public ProgressInfo(string message) : this(-1, message)
        {
        }

        public ProgressInfo(int progress, string message)
        {
            Progress = progress;
            Message = message;
        }

        public int Progress { get; set; }
        public string Message { get; set; }
    }
}
