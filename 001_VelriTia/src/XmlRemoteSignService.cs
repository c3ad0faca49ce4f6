// Uzak XML imza hizmetinin WCF duplex istemcisi (elle yazılmıştır).
namespace VelriTia.XmlRemoteSignService
{
    namespace XmlRemoteSignService
    {
        /// <summary>
        /// A duplex contract: the server can call back into the client through
        /// ISignServiceCallback. ConfigurationName is the key that matches the endpoint entry in
        /// the application configuration.
        /// </summary>
        [System.ServiceModel.ServiceContractAttribute(
            ConfigurationName = "VelriTia.XmlRemoteSignService.XmlRemoteSignService.ISignService",
            CallbackContract = typeof(ISignServiceCallback))]
        public interface ISignService
        {
            [System.ServiceModel.OperationContractAttribute()]
            void SignData(byte[] certificate, string fileId);
        }

        /// <summary>
        /// Implemented on the client side: the server asks it for the signature algorithm name and
        /// sends it bytes to sign.
        /// </summary>
        public interface ISignServiceCallback
        {
            [System.ServiceModel.OperationContractAttribute()]
            string getSignatureAlgorithmStr();

            [System.ServiceModel.OperationContractAttribute()]
            byte[] sign(byte[] aData);
        }

        public partial class SignServiceClient : System.ServiceModel.DuplexClientBase<ISignService>, ISignService
        {
            /// <summary>
            /// callbackInstance wraps the object that answers the server's callbacks,
            /// endpointConfigurationName selects the configured endpoint, and remoteAddress gives
            /// the address to use for it.
            /// </summary>
            public SignServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress)
                : base(callbackInstance, endpointConfigurationName, remoteAddress)
            {
            }

            public void SignData(byte[] certificate, string fileId)
            {
                // Sends the call through the duplex channel that the base class opens.
                base.Channel.SignData(certificate, fileId);
            }
        }
    }
}
