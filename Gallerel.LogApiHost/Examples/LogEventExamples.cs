namespace Gallerel.LogApiHost.ApiControllers
{
	using System;
	using System.Collections.Generic;
	using IBSS.Libraries.Contracts.LogRestApi;
	using IBSS.Libraries.Models.Generic.Api.Collection_Json;
	using Newtonsoft.Json;
	using Swagger.Net.Examples;

	/// <summary>
	/// Swagger example of a log event as an agent posts it.
	/// </summary>
	internal class LogEventExample : IExamplesProvider
	{
		public object GetExamples()
		{
			return new LogEvent
			{
				LogAgentValueId = 2,
				LogDateTime = new DateTimeOffset(2026, 1, 31, 12, 0, 0, TimeSpan.Zero),
				EndPointName = "Orders.Receive",
				EndPointUri = "file:///in/orders/*.xml",
				EndPointTypeId = LogEventEndPointType.File,
				EndPointDirection = LogEventEndPointDirection.Receive,
				EventDirection = LogEventEventDirection.In_Ok,
				OriginalMessageTypeName = "Order",
				LogText = "Order received",
				ServiceInstanceActivityId = Guid.NewGuid(),
				LocalInterchangeId = Guid.NewGuid(),
				ProcessingMachineName = "server1",
				Body = System.Text.Encoding.UTF8.GetBytes("<Order />"),
				Context = new Dictionary<string, string> { ["OrderId"] = "42" }
			};
		}
	}

	/// <summary>
	/// Swagger example of the receipts for a batch that was logged.
	/// </summary>
	internal class LogReceiptsExampleOK : IExamplesProvider
	{
		public object GetExamples()
		{
			return new List<LogReceipt>
			{
				(LogReceipt)new LogReceiptExampleOK().GetExamples(),
				(LogReceipt)new LogReceiptExampleOK().GetExamples()
			};
		}
	}

	/// <summary>
	/// Swagger example of the receipt when the body is not a log event or the store cannot be reached.
	/// </summary>
	internal class LogReceiptExampleError500 : IExamplesProvider
	{
		public object GetExamples()
		{
			return new LogReceipt
			{
				Status = LogReceiptStatus.Error,
				ErrorMessage = "Log Event was not formated as a valid JSON: Unexpected character encountered while parsing value: x. Path '', line 0, position 0."
			};
		}
	}

	/// <summary>
	/// Swagger example of the one-item list a failed batch is answered with.
	/// </summary>
	internal class LogReceiptsExampleError500 : IExamplesProvider
	{
		public object GetExamples()
		{
			return new List<LogReceipt> { (LogReceipt)new LogReceiptExampleError500().GetExamples() };
		}
	}

	/// <summary>
	/// Swagger example of a batch receipt list with a missing required field.
	/// </summary>
	internal class LogReceiptsExampleError400 : IExamplesProvider
	{
		public object GetExamples()
		{
			return new List<LogReceipt> { (LogReceipt)new LogReceiptExampleError400().GetExamples() };
		}
	}
}
