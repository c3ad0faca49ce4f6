/*
 * Holds nothing; its only member is an empty parameterless constructor.
 */
using iTextSharp.text.pdf;
using tr.gov.tubitak.uekae.esya.api.asn.cms;

namespace TalleZo
{
    public class PdfSignContainer
    {
        public PdfSignContainer()
        {
        }
    }
}
