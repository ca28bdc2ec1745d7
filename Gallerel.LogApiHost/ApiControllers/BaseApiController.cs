/*
 * Base class for the log API's Web API controllers, giving them shared helpers to build HTTP
 * responses from streams or serialized objects, to turn exceptions into logged 500 error
 * responses, and to validate posted objects. The response overloads all funnel into the full
 * Response method. The error path runs Response_Exception, then GetInnerException, then
 * Response_InternalServerError, and finally CollectionResponseError, which serializes the error
 * collection.
 */
namespace Gallerel.LogApiHost.ApiControllers
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using System.IO;
	using System.Net;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Web.Http;
	using IBSS.Libraries.Common.Generic;
	using IBSS.Libraries.Common.Validation;
	using IBSS.Libraries.Models.Generic.Api.Collection_Json;
	using IBSS.Libraries.Models.Generic.Validation;
	using log4net;
	using Newtonsoft.Json;


	public abstract class BaseApiController : ApiController
	{
		// The static logger
		// log4net.ILog.name is the same as logging to different logger in the web.config
		internal static readonly ILog log = LogManager.GetLogger("LogAPI");

		/// <summary>
		/// Serializes obj with Json.NET's default settings and sends it as application/json through
		/// the full Response method.
		/// </summary>
		internal HttpResponseMessage Response_Json_FromObject(HttpStatusCode statusCode, HttpRequestMessage request, object obj)
		{
			return Response(statusCode, request, Strings.GenerateStreamFromString(JsonConvert.SerializeObject(obj)), "application/json");
		}

		internal HttpResponseMessage Response_Json(HttpStatusCode statusCode, HttpRequestMessage request, MemoryStream data)
		{
			return Response(statusCode, request, data, "application/json");
		}

		/// <summary>
		/// Shorthand for a 200 OK response; the optional filename and forceDownload arguments pass
		/// through unchanged.
		/// </summary>
		internal HttpResponseMessage Response(HttpRequestMessage request, MemoryStream data, string contentType, string filename = null, bool forceDownload = false)
		{
			return Response(HttpStatusCode.OK, request, data, contentType, filename, forceDownload);
		}

		internal HttpResponseMessage Response(HttpStatusCode statusCode, HttpRequestMessage request, MemoryStream data, string contentType, string filename = null, bool forceDownload = false)
		{
			var responseMessage = request.CreateResponse(statusCode);
			// ToArray copies the whole buffer whatever the stream's current Position is, so a
			// stream that was already read to the end still sends its full content.
			responseMessage.Content = new ByteArrayContent(data.ToArray());
			// A null contentType leaves the content without a Content-Type header.
			if (contentType != null)
				responseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
			if (filename != null)
			{
				// The Content-Disposition header is set only when a filename is given and
				// forceDownload is true; a filename on its own adds no header.
				if (forceDownload)
				{
					responseMessage.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("Filename");
					responseMessage.Content.Headers.ContentDisposition.FileName = filename;
				}
			}

			return responseMessage;
		}

		/// <summary>
		/// Uses the controller's current Request, so this only works while a request is being
		/// handled.
		/// </summary>
		internal HttpResponseMessage Response_Exception(Exception exception, string message)
		{
			return Response_Exception(Request, exception, message);
		}

		private HttpResponseMessage Response_Exception(HttpRequestMessage request, Exception exception, string message)
		{
			string exceptionMessage;
			// Example: message "Get LogApi version" with exception text "Timeout" gives "Error:
			// Get LogApi version, Exception: Timeout"; a null, empty or whitespace message gives
			// just "Exception: Timeout".
			if (!string.IsNullOrWhiteSpace(message))
				exceptionMessage = "Error: " + message + ", Exception: " + exception.Message;
			else
				exceptionMessage = "Exception: " + exception.Message;
			// Logging happens before the response is built and includes the exception object, so
			// its stack trace goes to the log while the client receives only the message text.
			log.Error($"Uri: '{request.RequestUri}', {exceptionMessage}", exception);
			// Append any inner exception message to the error message
			return Response_InternalServerError("500", "Internal Server Error", GetInnerException(exceptionMessage, exception), request);
		}

		/// <summary>
		/// Recurses down the InnerException chain, appending each one. For A wrapping B wrapping C
		/// the text becomes "msg, InnerException: 'B', InnerException: 'C'", each with its message
		/// only.
		/// </summary>
		internal string GetInnerException(string exceptionMessage, Exception exception)
		{
			var innerException = exception.InnerException;

			if (innerException != null)
			{
				exceptionMessage = string.Format("{0}, InnerException: '{1}'", exceptionMessage, innerException.Message);

				exceptionMessage = GetInnerException(exceptionMessage, innerException);
			}

			return exceptionMessage;
		}

		internal HttpResponseMessage Response_InternalServerError(string Code, string Title, string Message, HttpRequestMessage httpRequestMessage = null)
		{
			// Create correct Collection_JSON headers
			var errors = new Error { Code = Code, Title = Title, Message = Message };

			// Falls back to the controller's own Request when none is passed in.
			var theRequest = httpRequestMessage != null ? httpRequestMessage : Request;

			return CollectionResponseError(HttpStatusCode.InternalServerError, theRequest, new ApiCollection
			{
				Collection = new Collection
				{
					Href = theRequest.RequestUri,
					Error = errors
				}
			});
		}

		private HttpResponseMessage CollectionResponseError(HttpStatusCode errorCode, HttpRequestMessage request, ApiCollection apiCollection)
		{
			// Passing a value to CreateResponse lets Web API content negotiation choose the
			// formatter that serializes the ApiCollection body.
			return request.CreateResponse(errorCode, apiCollection);
		}

		/// <summary>
		/// Returns an empty list when the object passes validation, so callers should check Count
		/// rather than test for null.
		/// </summary>
		internal List<Error> ValidateItem<T>(T data) where T : class
		{
			var errors = new List<Error>();

			if (data == null)
			{
				errors.Add(new Error { Title = "No object was posted", Message = "The posted (PUT/POST) object is missing or badly formatted!" });
				return errors;
			}

			// Validate data
			EntityValidationResult validationResult = EntityValidator.Validate(data);

			// Each validation result adds one Error per member name, so a result that names two
			// members appears twice and one that names no member is dropped.
			if (validationResult.HasError)
			{
				// Add new CollectionErrors to the collection
				foreach (ValidationResult item in validationResult.Errors)
					foreach (string memberName in item.MemberNames)
						errors.Add(new Error { Title = memberName, Message = item.ErrorMessage });
			}

			return errors;
		}
	}
}
