/*
 * Connection options for the source and target databases. Both encrypt by default, and only the
 * source trusts the server certificate unless changed.
 */
namespace Gallerel.Service.LoggingService.Models
{
    public class SqlPackageParamsDTO
    {
        public bool TargetEncryptConnection { get; set; } = true;
        public bool SourceEncryptConnection { get; set; } = true;

        public bool TargetTrustServerCertificate { get; set; }
        public bool SourceTrustServerCertificate { get; set; } = true;
    }
}
