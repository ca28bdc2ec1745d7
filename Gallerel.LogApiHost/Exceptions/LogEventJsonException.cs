namespace Gallerel.LogApiHost.Exceptions
{
	using System;

	/// <summary>
	/// The posted body is not a log event; the message is written for the client.
	/// </summary>
	public class LogEventJsonException : Exception
	{
		public LogEventJsonException(string message) : base(message)
		{
		}
	}
}
