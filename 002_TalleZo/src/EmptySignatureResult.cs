namespace TalleZo
{
    /// <summary>
    /// This class used in informing about that Signing process is canceled due to User Action. 
    /// </summary>
    public class EmptySignatureResult
    {
        /// <summary>
        /// Parameterless Ctor
        /// </summary>
        public EmptySignatureResult()
        {
            
        }
    }
}
