/*
 * Reuses LogApiService's logging unchanged under a separate service class.
 */
namespace Gallerel.LogApi
{
    public class LogApiServiceSecure : LogApiService
    {
        public LogApiServiceSecure()
        {
        }
    }
}
