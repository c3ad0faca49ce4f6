using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using tr.gov.tubitak.uekae.esya.api.asn.cms;

namespace TalleZo
{
    /// <summary>
    /// Has no members.
    /// </summary>
    public class PdfSigner
    {
    }
}
