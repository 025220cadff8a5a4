namespace TRuDI.HanAdapter.Interface
{
    /// <summary>
    /// An error an adapter reports instead of throwing; Message is optional.
    /// </summary>
    public class AdapterError
    {
        public AdapterError(ErrorType type, string message = null)
        {
            Type = type;
            Message = message;
        }

        public ErrorType Type { get; }
        public string Message { get; }

        public override string ToString()
        {
            return Message == null ? Type.ToString() : $"{Type}: {Message}";
        }
    }
}
