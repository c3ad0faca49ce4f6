/*
 * Wraps the library's ValidationPolicy behind ISignerPolicy, so code depends on the interface
 * rather than the concrete class. It also declares an empty ICertificate marker interface.
 * ICertificateValidationResult exposes a nullable success flag together with the per-check
 * validation details.
 */
using tr.gov.tubitak.uekae.esya.api.certificate.validation.policy;

namespace TalleZo
{
    public interface ISignerPolicy
    {
        ValidationPolicy Policy { get; }
    }

    /// <summary>
    /// Sertifika doğrulama politikası. Politika verilmezse varsayılan politika kullanılır.
    /// </summary>
    public class SignerPolicy : ISignerPolicy
    {
        public SignerPolicy(ValidationPolicy policy = null)
        {
            Policy = policy ?? new ValidationPolicy();
        }

        public ValidationPolicy Policy { get; }
    }

    public interface ICertificate
    {
    }

    public interface ICertificateValidationResult
    {
        bool? IsValidationSuccess { get; }

        System.Collections.Generic.IEnumerable<CertificateValidationResult.CertificateValidationDetail> ValidationDetails { get; }
    }
}
