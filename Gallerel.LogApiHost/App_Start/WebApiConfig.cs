namespace Gallerel.LogApiHost
{
	using System.Web.Http;
	using Gallerel.LogApiHost.App_Start;
	using Swagger.Net;

	/// <summary>
	/// The application's start: attribute routes, JSON only, and the Swagger document with the
	/// Gallerel style filters.
	/// </summary>
	public static class WebApiConfig
	{
		public static void Register(HttpConfiguration config)
		{
			config.MapHttpAttributeRoutes();

			// The controllers answer JSON; XML is not offered.
			config.Formatters.Remove(config.Formatters.XmlFormatter);

			config.EnableSwagger(c =>
			{
				c.SingleApiVersion("v1", "Gallerel Log API");
				c.DocumentFilter<SwaggerGallerelStyle.LowercaseDocumentFilter>();
				c.SchemaFilter<SwaggerGallerelStyle.ApplySkipCreatedChangedTimestampSchemaFilters>();
			});
		}
	}
}
