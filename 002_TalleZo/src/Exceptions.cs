/*
 * Defines exception types for a missing card terminal, a missing certificate and a failed smart
 * card login. NotSignedDataException wraps the library's exception of the same name, giving it a
 * fixed Turkish message and keeping the original as the inner exception.
 */
using System;

namespace TalleZo
{
    public class TerminalNotFoundException : Exception
    {
        public TerminalNotFoundException(string message) : base(message) { }
    }

    public class CertificateNotFoundException : Exception
    {
        public CertificateNotFoundException(string message) : base(message) { }
    }

    public class SmartCardLoginException : Exception
    {
        public SmartCardLoginException(string message) : base(message) { }
    }

    public class NotSignedDataException : Exception
    {
        public NotSignedDataException(tr.gov.tubitak.uekae.esya.api.cmssignature.NotSignedDataException inner)
            : base("İçerik imzalı veri değil.", inner) { }
    }
}
