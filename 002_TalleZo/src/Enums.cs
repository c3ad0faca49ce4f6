namespace TalleZo
{
    /// <summary>
    /// Özet algoritmaları. extensions.GetDigestAlgorithmObject adları "SHA-256" biçimine çevirir.
    /// </summary>
    public enum DigestAlgorithms
    {
        SHA256,
        SHA512
    }

    /// <summary>
    /// CMS imza türleri; adları kütüphanenin ESignatureType adlarıyla aynıdır. TYPE_BES ve Detached
    /// zaman damgasızdır, diğerleri imzaya zaman damgası ekler.
    /// </summary>
    public enum ESignatureTypes
    {
        TYPE_BES,
        Detached,
        T,
        CadesC,
        CadesA,
        XadesT
    }

    /// <summary>
    /// İmza formatları; adları kütüphanenin SignatureFormat adlarıyla aynıdır.
    /// </summary>
    public enum SignatureFormats
    {
        CAdES
    }

    /// <summary>
    /// İmza seviyeleri; ad ve değerleri kütüphanenin SignatureType türüyle aynıdır.
    /// </summary>
    public enum SignatureTypes
    {
        BES = 0,
        T = 1
    }
}
