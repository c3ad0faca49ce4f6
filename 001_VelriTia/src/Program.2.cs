/*
 * Declares shared enums: why the app was opened, host error codes, and the binary or JSON response
 * choice.
 */
namespace VelriTia
{
    enum OpenReasons
    {
        Normal = 0,
        Startup = 1,
        OpenFile = 2,
    }
}

namespace VelriTia.Host
{
    public enum ErrorCodes
    {
        Success = 0,
        InvalidFile = 1,
        TerminalNotFount = 2,
        CertificateNotFound = 3,
        CertificateNotValid = 4
    }

    public enum ResponseTypes { Binary, Json }
}
