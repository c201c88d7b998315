using System.Xml.Serialization;

namespace SYDALOR.Concentrador {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4084.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://webservice.epharma.com.br/")]
    public partial class Autenticacao : object, System.ComponentModel.INotifyPropertyChanged {
        
        private string nmLoginField;
        
        private string senhaField;
        
        private string nmServicoField;
        
        private string versaoField;
        
        private System.Xml.XmlAttribute[] anyAttrField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string nmLogin {
            get {
                return this.nmLoginField;
            }
            set {
                this.nmLoginField = value;
                this.RaisePropertyChanged("nmLogin");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string senha {
            get {
                return this.senhaField;
            }
            set {
                this.senhaField = value;
                this.RaisePropertyChanged("senha");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string nmServico {
            get {
                return this.nmServicoField;
            }
            set {
                this.nmServicoField = value;
                this.RaisePropertyChanged("nmServico");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public string versao {
            get {
                return this.versaoField;
            }
            set {
                this.versaoField = value;
                this.RaisePropertyChanged("versao");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr {
            get {
                return this.anyAttrField;
            }
            set {
                this.anyAttrField = value;
                this.RaisePropertyChanged("AnyAttr");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="Execute", WrapperNamespace="http://webservice.epharma.com.br/", IsWrapped=true)]
    public partial class ExecuteRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://webservice.epharma.com.br/")]
        public Autenticacao Autenticacao;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webservice.epharma.com.br/", Order=0)]
        public string xml;
        
        public ExecuteRequest() {
        }
        
        public ExecuteRequest(Autenticacao Autenticacao, string xml) {
            this.Autenticacao = Autenticacao;
            this.xml = xml;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ExecuteResponse", WrapperNamespace="http://webservice.epharma.com.br/", IsWrapped=true)]
    public partial class ExecuteResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://webservice.epharma.com.br/", Order=0)]
        public System.Xml.XmlNode ExecuteResult;
        
        public ExecuteResponse() {
        }
        
        public ExecuteResponse(System.Xml.XmlNode ExecuteResult) {
            this.ExecuteResult = ExecuteResult;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://webservice.epharma.com.br/", ConfigurationName="Concentrador.WsConcentradorSoap")]
    public interface WsConcentradorSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://webservice.epharma.com.br/Execute", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        ExecuteResponse Execute(ExecuteRequest request);
    }

    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class WsConcentradorSoapClient : System.ServiceModel.ClientBase<WsConcentradorSoap>, WsConcentradorSoap {
        
        /// <remarks/>
        public WsConcentradorSoapClient() { }

        /// <remarks/>
        public WsConcentradorSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <remarks/>
        public WsConcentradorSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public WsConcentradorSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public WsConcentradorSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        /// <remarks/>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ExecuteResponse WsConcentradorSoap.Execute(ExecuteRequest request) {
            return base.Channel.Execute(request);
        }
        
        /// <remarks/>
        public System.Xml.XmlNode Execute(Autenticacao Autenticacao, string xml) {
            ExecuteRequest inValue = new ExecuteRequest();
            inValue.Autenticacao = Autenticacao;
            inValue.xml = xml;
            ExecuteResponse retVal = ((WsConcentradorSoap)(this)).Execute(inValue);
            return retVal.ExecuteResult;
        }
    }
}
