/*
 * Serves GET api/Information/Version, which gets the LogApi version by calling a LogApi endpoint
 * through an API client rather than reading local data. The endpoint comes from the product
 * artifacts path stored in the configuration database. Any failure along that chain becomes a
 * logged 500 through the base class.
 */
namespace Gallerel.LogApiHost.ApiControllers
{
	using System;
	using System.Configuration;
	using System.Net;
	using System.Net.Http;
	using System.Web.Http;
	using IBSS.Libraries.Api;
	using IBSS.Libraries.Common.Generic;
	using IBSS.Libraries.Core;
	using IBSS.Libraries.Model.Core;
	using IBSS.Libraries.Models.Generic.Artifacts;
	using IBSS.Libraries.Models.Generic.Artifacts.Extensions;
	using Swagger.Net.Annotations;

	[RoutePrefix("api/Information")]
	public class InformationController : BaseApiController
	{

		[HttpGet]
		[Route("Version")]
		[SwaggerResponse(HttpStatusCode.OK, Description = "get the installed LogApi version", Type = typeof(string))]
		[SwaggerResponse(HttpStatusCode.InternalServerError, Description = "Unknown error")]
		public HttpResponseMessage Get()
		{
			try
			{
				// Throws NullReferenceException if the "GallerelConfigDatabase" connection string
				// is missing; the catch below turns that into a 500.
				SystemParameterManager systemManager = new SystemParameterManager(ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString, "");
				var productArtifactsPath = systemManager.GetByKey(SystemParameterKeys.ProductArtifactsPath);

				// The stored value is a JSON string, and the LogAPI artifact is chosen from it to
				// set up the client.
				var apiClient = new ApiConnectionManager(productArtifactsPath.Value.GetArtifactFromJsonString(ArtifactTypes.LogAPI))
				{
					UseDefaultCredentials = true
				};

				Information ar = apiClient.Information();

				// The version is sent as plain text, not as JSON.
				return Response(HttpStatusCode.OK, Request, Strings.GenerateStreamFromString(ar?.Version), "application/text");
			}
			catch (Exception exc)
			{
				return Response_Exception(exc, "Get LogApi version");
			}
		}
	}
}
