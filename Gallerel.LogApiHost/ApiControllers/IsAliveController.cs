/*
 * Liveness probe at GET api/IsAlive that answers 200 with the JSON literal true and touches no
 * database or other service.
 */
namespace Gallerel.LogApiHost.ApiControllers
{
	using System.Net;
	using System.Net.Http;
	using System.Web.Http;
	using IBSS.Libraries.Common.Generic;
	using Swagger.Net.Annotations;

	[RoutePrefix("api/IsAlive")]
	public class IsAliveController : BaseApiController
	{
		/// <summary>
		/// Returns whether this API is operational.
		/// </summary>
		/// <returns><see cref="HttpResponseMessage"/> with true.</returns>
		[Route("")]
		[SwaggerResponse(HttpStatusCode.OK, Description = "true, if this API is operational; otherwise, false", Type = typeof(bool))]
		[HttpGet]
		public HttpResponseMessage True()
		{
			// bool.ToString gives "True", so ToLower is needed to produce a valid JSON literal.
			return Response_Json(HttpStatusCode.OK, Request, Strings.GenerateStreamFromString(true.ToString().ToLower()));
		}
	}
}
