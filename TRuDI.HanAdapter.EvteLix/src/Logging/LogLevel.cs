namespace TRuDI.HanAdapter.EvteLix.Logging
{
	/// <summary>
	/// The log level.
	/// </summary>
	public enum LogLevel
	{
		/// <summary>
		/// Tracing aid.
		/// </summary>
		Trace,

		/// <summary>
		/// Debugging aid.
		/// </summary>
		Debug,

		/// <summary>
		/// Informational messages.
		/// </summary>
		Info,

		/// <summary>
		/// Warnings about potential issues.
		/// </summary>
		Warn,

		/// <summary>
		/// Errors.
		/// </summary>
		Error,

		/// <summary>
		/// Critical error.
		/// </summary>
		Fatal
	}
}
