/*
 * Accepts a server certificate only when the reported certificate problem code is zero, rejecting
 * every nonzero problem.
 */
namespace GaldaTro.Common.Types
{
    using System.Net;
    using System.Security.Cryptography.X509Certificates;

    public class CertificatePolicy : ICertificatePolicy
    {
        public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem)
        {
            return certificateProblem == 0;
        }
    }
}
