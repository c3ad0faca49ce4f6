using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.Runtime.Serialization;
using TalleZo;

namespace TalleZo.MobileSignatureService
{
    [Serializable]
    [DebuggerStepThrough]
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Name = "VodafoneFingerPrintResult", Namespace = "http://Solrafen/MobileSigner")]
    public class VodafoneFingerPrintResult : object, IExtensibleDataObject, INotifyPropertyChanged
    {

        [NonSerializedAttribute()]
        private ExtensionDataObject extensionDataField;

        [OptionalFieldAttribute()]
        private string FingerPrintField;

        [OptionalFieldAttribute()]
        private string HashOfSignedAttributesField;

        [OptionalFieldAttribute()]
        private string SignedAttributesBytesField;

        [OptionalFieldAttribute()]
        private string UserCertField;

        [BrowsableAttribute(false)]
        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public string FingerPrint
        {
            get
            {
                return this.FingerPrintField;
            }
            set
            {
                if ((object.ReferenceEquals(this.FingerPrintField, value) != true))
                {
                    this.FingerPrintField = value;
                    this.RaisePropertyChanged("FingerPrint");
                }
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public string HashOfSignedAttributes
        {
            get
            {
                return this.HashOfSignedAttributesField;
            }
            set
            {
                if ((object.ReferenceEquals(this.HashOfSignedAttributesField, value) != true))
                {
                    this.HashOfSignedAttributesField = value;
                    this.RaisePropertyChanged("HashOfSignedAttributes");
                }
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public string SignedAttributesBytes
        {
            get
            {
                return this.SignedAttributesBytesField;
            }
            set
            {
                if ((object.ReferenceEquals(this.SignedAttributesBytesField, value) != true))
                {
                    this.SignedAttributesBytesField = value;
                    this.RaisePropertyChanged("SignedAttributesBytes");
                }
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public string UserCert
        {
            get
            {
                return this.UserCertField;
            }
            set
            {
                if ((object.ReferenceEquals(this.UserCertField, value) != true))
                {
                    this.UserCertField = value;
                    this.RaisePropertyChanged("UserCert");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The name of the property which has been changed.</param>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    ///SignHashRequestBody
    /// </summary>
    [DebuggerStepThrough]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DataContractAttribute(Namespace = "http://Solrafen/MobileSigner")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public class SignHashRequestBody
    {

        [DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public string hashForSign64;

        [DataMemberAttribute(EmitDefaultValue = false, Order = 1)]
        public string displayText;

        [DataMemberAttribute(EmitDefaultValue = false, Order = 2)]
        public string phoneNumber;

        [DataMemberAttribute(Order = 3)]
        public int iOperator;

        public SignHashRequestBody()
        {
        }

        public SignHashRequestBody(string hashForSign64, string displayText, string phoneNumber, int iOperator)
        {
            this.hashForSign64 = hashForSign64;
            this.displayText = displayText;
            this.phoneNumber = phoneNumber;
            this.iOperator = iOperator;
        }
    }
    [Serializable]
    [DebuggerStepThrough]
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Name = "VodafoneMobileSignReq", Namespace = "http://Solrafen/MobileSigner")]
    public class VodafoneMobileSignReq : object, IExtensibleDataObject, INotifyPropertyChanged
    {

        [NonSerializedAttribute()]
        private ExtensionDataObject extensionDataField;

        [OptionalFieldAttribute()]
        private VodafoneFingerPrintResult FingerPrintResultField;

        [OptionalFieldAttribute()]
        private string HashForSign64Field;

        [OptionalFieldAttribute()]
        private string PhoneNumberField;

        [OptionalFieldAttribute()]
        private string DisplayTextField;

        [BrowsableAttribute(false)]
        public ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public VodafoneFingerPrintResult FingerPrintResult
        {
            get
            {
                return this.FingerPrintResultField;
            }
            set
            {
                if ((object.ReferenceEquals(this.FingerPrintResultField, value) != true))
                {
                    this.FingerPrintResultField = value;
                    this.RaisePropertyChanged("FingerPrintResult");
                }
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public string HashForSign64
        {
            get
            {
                return this.HashForSign64Field;
            }
            set
            {
                if ((object.ReferenceEquals(this.HashForSign64Field, value) != true))
                {
                    this.HashForSign64Field = value;
                    this.RaisePropertyChanged("HashForSign64");
                }
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public string PhoneNumber
        {
            get
            {
                return this.PhoneNumberField;
            }
            set
            {
                if ((object.ReferenceEquals(this.PhoneNumberField, value) != true))
                {
                    this.PhoneNumberField = value;
                    this.RaisePropertyChanged("PhoneNumber");
                }
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 3)]
        public string DisplayText
        {
            get
            {
                return this.DisplayTextField;
            }
            set
            {
                if ((object.ReferenceEquals(this.DisplayTextField, value) != true))
                {
                    this.DisplayTextField = value;
                    this.RaisePropertyChanged("DisplayText");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The name of the property which has been changed.</param>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
