/*
 * Wraps a container validation result as a sequence of per-signature infos plus an overall flag,
 * or merges several such results into one flattened sequence.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.signature;
using ECertificate = tr.gov.tubitak.uekae.esya.api.asn.x509.ECertificate;

namespace TalleZo
{
    public class ESignValidateResult
    {
        ContainerValidationResult validationResult;

        protected IEnumerable<SignatureValidationInfo> listResult;

        public ESignValidateResult()
        {

        }


        public ESignValidateResult(ContainerValidationResult containerValidationResult)
        {
            validationResult = containerValidationResult;

            // Each dictionary entry pairs a signature (Key) with its result (Value). The sequence
            // is deferred, so every enumeration builds new SignatureValidationInfo objects, and it
            // is null when the library returns no results.
            SignatureValidationResults = containerValidationResult.getSignatureValidationResults()?.Select(x => new SignatureValidationInfo(x.Value, x.Key));
        }

        public ESignValidateResult(IEnumerable<ESignValidateResult> resulstForMerge)
        {
            // A null list in any merged result counts as empty.
            SignatureValidationResults = resulstForMerge.SelectMany(x => x.SignatureValidationResults ?? Enumerable.Empty<SignatureValidationInfo>());
        }



        public virtual IEnumerable<SignatureValidationInfo> SignatureValidationResults
        {
            get { return listResult; }
            internal set { listResult = value; }
        }

        /// <summary>
        /// True only for ALL_VALID. It reads the container result, which only the container
        /// constructor sets.
        /// </summary>
        public virtual bool IsValid { get { return validationResult.getResultType() == ContainerValidationResultType.ALL_VALID; } }
    }
}
