// Stand-in for the licensing server (the SOAP service the licensing client in ActivationService
// calls). It serves that contract over HTTPS on 127.0.0.1 and refuses everything: no activation or refresh
// succeeds, licence summaries are refused with a fault, and UpdateActivation answers false.
//   LicenceServer [--port=8443] [--cert=../localhost.crt] [--key=../localhost.key]  (made by stubs/make-cert.sh)
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

// Parses --name=value options, loads the PEM certificate and key, and serves HTTPS on loopback
// only. Each POST, on any path, is answered by the last segment of its SOAPAction header:
// PerformActivation and RefreshActivation get an unsuccessful result, UpdateActivation gets false,
// and anything else gets a SOAP client fault with status 500.
var options = args.Select(a => a.TrimStart('-').Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
var port = int.Parse(options.GetValueOrDefault("port", "8443"));
var certificate = X509Certificate2.CreateFromPemFile(options.GetValueOrDefault("cert", "../localhost.crt"), options.GetValueOrDefault("key", "../localhost.key"));

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, port, l => l.UseHttps(X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null))));
var app = builder.Build();

XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
XNamespace tempuri = "http://tempuri.org/";
XNamespace contract = "http://schemas.datacontract.org/2004/07/CaldaNixLicencing";
XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";

app.MapPost("/{**path}", async (HttpContext context) =>
{
    var action = context.Request.Headers["SOAPAction"].ToString().Trim('"');
    var operation = action[(action.LastIndexOf('/') + 1)..];
    var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
    Console.WriteLine($"{operation}: refused {request.Root?.Element(soap + "Body")?.Elements().FirstOrDefault()?.Value}");

    XElement body;
    switch (operation)
    {
        case "PerformActivation":
        case "RefreshActivation":
            body = new XElement(tempuri + operation + "Response",
                new XElement(tempuri + operation + "Result",
                    new XAttribute(XNamespace.Xmlns + "a", contract), new XAttribute(XNamespace.Xmlns + "i", xsi),
                    new XElement(contract + "ActivationID", Guid.Empty),
                    new XElement(contract + "ActivationSuccessful", false),
                    new XElement(contract + "Data", new XAttribute(xsi + "nil", true)),
                    new XElement(contract + "State", "NoSuchKey")));
            break;
        case "UpdateActivation":
            body = new XElement(tempuri + "UpdateActivationResponse", new XElement(tempuri + "UpdateActivationResult", false));
            break;
        default:
            context.Response.StatusCode = 500;
            body = new XElement(soap + "Fault",
                new XElement("faultcode", new XAttribute(XNamespace.Xmlns + "s", soap), "s:Client"),
                new XElement("faultstring", operation.StartsWith("GetLicenceSummar") ? "The licence key is not known." : $"Unknown operation {operation}."));
            break;
    }

    context.Response.ContentType = "text/xml; charset=utf-8";
    await context.Response.WriteAsync(new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap), new XElement(soap + "Body", body))).ToString(SaveOptions.DisableFormatting));
});

Console.WriteLine($"Licence server stand-in listening on https://127.0.0.1:{port}/");
app.Run();
