/*
 * Collects signing options in one string-keyed dictionary that is handed to the signing library as
 * its parameter map. The public constructor requires a signer policy, whose Policy is stored under
 * the certificate validation policy key, and optionally a timestamp server. Typed properties read
 * and write entries in the same dictionary, and setting one to null removes its key.
 * TimestampSettings is the editable form of the library's TSSettings: assigning it converts to
 * TSSettings for storage, and reading it converts back into a fresh object.
 */
using System;
using System.Collections.Generic;
using tr.gov.tubitak.uekae.esya.api.cmssignature.attribute;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;
using tr.gov.tubitak.uekae.esya.api.infra.tsclient;

namespace TalleZo
{
    public class ESignParams
    {
        /// <summary>
        /// Shared store behind every property. Keys are EParameters constants, and the whole map is
        /// passed on as is through Params.
        /// </summary>
        private Dictionary<string, Object> _params = new Dictionary<string, Object>();

        /// <summary>
        /// Private, so an instance can't be built without a policy.
        /// </summary>
        private ESignParams()
        {

        }

        public ESignParams(ISignerPolicy signerPolicy, TimestampSettings tsSettings = null)
        {
            if (signerPolicy == null)
                throw new ArgumentNullException("signerPolicy");

            // A policy object whose Policy is null is rejected as well, so a constructed instance
            // starts with the validation policy key set.
            if (signerPolicy.Policy == null)
                throw new NullReferenceException("signerPolicy parametresinde geçilen nesnenin Policy özelliği boş.");

            Params[EParameters.P_CERT_VALIDATION_POLICY] = signerPolicy.Policy;
            TimeStampServerInfo = tsSettings;
        }

        internal Dictionary<string, Object> Params
        {
            get { return _params; }
            set { _params = value; }
        }

        public bool? ValidateCertificateBeforeSigning
        {
            get
            {
                object value;
                // Yields null both when the key is absent and when the stored value isn't a bool.
                return _params.TryGetValue(EParameters.P_VALIDATE_CERTIFICATE_BEFORE_SIGNING, out value) ? value as bool? : null;
            }
            set
            {
                if (value.HasValue)
                {
                    _params[EParameters.P_VALIDATE_CERTIFICATE_BEFORE_SIGNING] = value;
                }
                else
                {
                    _params.Remove(EParameters.P_VALIDATE_CERTIFICATE_BEFORE_SIGNING);
                }
            }
        }

        public TimestampSettings TimeStampServerInfo
        {
            get
            {
                object value;
                _params.TryGetValue(EParameters.P_TSS_INFO, out value);
                TSSettings settings = value as TSSettings;
                // Returns a new copy on each call, so editing the returned object changes nothing
                // until it is assigned back.
                return settings == null ? null : new TimestampSettings(settings);
            }
            set
            {
                if (value == null)
                {
                    _params.Remove(EParameters.P_TSS_INFO);
                }
                else
                {
                    _params[EParameters.P_TSS_INFO] = value.getEsyaTSSettings();
                }
            }
        }

        public class TimestampSettings
        {

            public TimestampSettings()
            {
            }


            /// <summary>
            /// ConnectionTimeout isn't read from the stored settings, so a copy reports the
            /// 30-second default.
            /// </summary>
            internal TimestampSettings(TSSettings settings)
            {
                HostUrl = settings.getHostUrl();
                CustomerId = settings.getCustomerID();
                CustomerPassword = settings.getCustomerPassword();
                DigestAlgorithm = (DigestAlgorithms)Enum.Parse(typeof(DigestAlgorithms), settings.getDigestAlg().getName());
            }

            public TimeSpan ConnectionTimeout { get; set; } = new TimeSpan(0, 0, 30);

            public string HostUrl { get; set; }

            public int CustomerId { get; set; }

            public string CustomerPassword { get; set; }

            public DigestAlgorithms DigestAlgorithm { get; set; }

            internal TSSettings getEsyaTSSettings()
            {
                DigestAlg digestAlgorithm = extensions.GetDigestAlgorithmObject(DigestAlgorithm);

                // Example: the default of 30 s gives TotalMilliseconds 30000, which is passed as
                // the timeout. The digest enum is mapped through GetDigestAlgorithmObject.
                return new TSSettings(HostUrl, CustomerId, CustomerPassword, Convert.ToInt32(ConnectionTimeout.TotalMilliseconds), digestAlgorithm);
            }
        }
    }
}
