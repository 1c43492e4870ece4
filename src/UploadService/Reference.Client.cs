namespace dramerio.Obiwan.UploadService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CancelUploadResponse", Namespace="http://schemas.datacontract.org/2004/07/UploadApi.SOAP.Models")]
    [System.SerializableAttribute()]
    public class CancelUploadResponse : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private dramerio.Obiwan.UploadService.CancelResult CancelResultField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string MessageField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public dramerio.Obiwan.UploadService.CancelResult CancelResult {
            get {
                return this.CancelResultField;
            }
            set {
                if ((this.CancelResultField.Equals(value) != true)) {
                    this.CancelResultField = value;
                    this.RaisePropertyChanged("CancelResult");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Message {
            get {
                return this.MessageField;
            }
            set {
                if ((object.ReferenceEquals(this.MessageField, value) != true)) {
                    this.MessageField = value;
                    this.RaisePropertyChanged("Message");
                }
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
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CancelResult", Namespace="http://schemas.datacontract.org/2004/07/UploadApi.SOAP.Models")]
    public enum CancelResult : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RequestAlreadyCompleted = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RequestCanceled = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RequestNotFound = 3,
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SendMailRequest", Namespace="http://schemas.datacontract.org/2004/07/UploadApi.Models")]
    [System.SerializableAttribute()]
    public class SendMailRequest : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] BlindCarbonCopyField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] CarbonCopyField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string HtmlBodyField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PasswordField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] RecipientsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string SubjectField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string UsernameField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] BlindCarbonCopy {
            get {
                return this.BlindCarbonCopyField;
            }
            set {
                if ((object.ReferenceEquals(this.BlindCarbonCopyField, value) != true)) {
                    this.BlindCarbonCopyField = value;
                    this.RaisePropertyChanged("BlindCarbonCopy");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] CarbonCopy {
            get {
                return this.CarbonCopyField;
            }
            set {
                if ((object.ReferenceEquals(this.CarbonCopyField, value) != true)) {
                    this.CarbonCopyField = value;
                    this.RaisePropertyChanged("CarbonCopy");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string HtmlBody {
            get {
                return this.HtmlBodyField;
            }
            set {
                if ((object.ReferenceEquals(this.HtmlBodyField, value) != true)) {
                    this.HtmlBodyField = value;
                    this.RaisePropertyChanged("HtmlBody");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Password {
            get {
                return this.PasswordField;
            }
            set {
                if ((object.ReferenceEquals(this.PasswordField, value) != true)) {
                    this.PasswordField = value;
                    this.RaisePropertyChanged("Password");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] Recipients {
            get {
                return this.RecipientsField;
            }
            set {
                if ((object.ReferenceEquals(this.RecipientsField, value) != true)) {
                    this.RecipientsField = value;
                    this.RaisePropertyChanged("Recipients");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Subject {
            get {
                return this.SubjectField;
            }
            set {
                if ((object.ReferenceEquals(this.SubjectField, value) != true)) {
                    this.SubjectField = value;
                    this.RaisePropertyChanged("Subject");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Username {
            get {
                return this.UsernameField;
            }
            set {
                if ((object.ReferenceEquals(this.UsernameField, value) != true)) {
                    this.UsernameField = value;
                    this.RaisePropertyChanged("Username");
                }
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
}

namespace dramerio.Obiwan.UploadService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="UploadService.IUploadService")]
    public interface IUploadService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/Upload", ReplyAction="http://tempuri.org/IUploadService/UploadResponse")]
        dramerio.Obiwan.UploadService.UploadResponse Upload(dramerio.Obiwan.UploadService.UploadRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/Upload", ReplyAction="http://tempuri.org/IUploadService/UploadResponse")]
        System.Threading.Tasks.Task<dramerio.Obiwan.UploadService.UploadResponse> UploadAsync(dramerio.Obiwan.UploadService.UploadRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/Commit", ReplyAction="http://tempuri.org/IUploadService/CommitResponse")]
        string Commit(dramerio.Obiwan.UploadService.CommitRequest req);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/Commit", ReplyAction="http://tempuri.org/IUploadService/CommitResponse")]
        System.Threading.Tasks.Task<string> CommitAsync(dramerio.Obiwan.UploadService.CommitRequest req);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/CheckCredentials", ReplyAction="http://tempuri.org/IUploadService/CheckCredentialsResponse")]
        bool CheckCredentials(string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/CheckCredentials", ReplyAction="http://tempuri.org/IUploadService/CheckCredentialsResponse")]
        System.Threading.Tasks.Task<bool> CheckCredentialsAsync(string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/Hello", ReplyAction="http://tempuri.org/IUploadService/HelloResponse")]
        void Hello(string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/Hello", ReplyAction="http://tempuri.org/IUploadService/HelloResponse")]
        System.Threading.Tasks.Task HelloAsync(string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/Cancel", ReplyAction="http://tempuri.org/IUploadService/CancelResponse")]
        dramerio.Obiwan.UploadService.CancelUploadResponse Cancel(dramerio.Obiwan.UploadService.CancelUploadRequest cancelRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/Cancel", ReplyAction="http://tempuri.org/IUploadService/CancelResponse")]
        System.Threading.Tasks.Task<dramerio.Obiwan.UploadService.CancelUploadResponse> CancelAsync(dramerio.Obiwan.UploadService.CancelUploadRequest cancelRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/GetUploadUrls", ReplyAction="http://tempuri.org/IUploadService/GetUploadUrlsResponse")]
        string[] GetUploadUrls(string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/GetUploadUrls", ReplyAction="http://tempuri.org/IUploadService/GetUploadUrlsResponse")]
        System.Threading.Tasks.Task<string[]> GetUploadUrlsAsync(string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/Telemetry", ReplyAction="http://tempuri.org/IUploadService/TelemetryResponse")]
        void Telemetry(string userName, string password, string telemetryData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/Telemetry", ReplyAction="http://tempuri.org/IUploadService/TelemetryResponse")]
        System.Threading.Tasks.Task TelemetryAsync(string userName, string password, string telemetryData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/GetSetting", ReplyAction="http://tempuri.org/IUploadService/GetSettingResponse")]
        string GetSetting(string settingName, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/GetSetting", ReplyAction="http://tempuri.org/IUploadService/GetSettingResponse")]
        System.Threading.Tasks.Task<string> GetSettingAsync(string settingName, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/GetAdminMailAddress", ReplyAction="http://tempuri.org/IUploadService/GetAdminMailAddressResponse")]
        string GetAdminMailAddress(string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/GetAdminMailAddress", ReplyAction="http://tempuri.org/IUploadService/GetAdminMailAddressResponse")]
        System.Threading.Tasks.Task<string> GetAdminMailAddressAsync(string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/SendMail", ReplyAction="http://tempuri.org/IUploadService/SendMailResponse")]
        bool SendMail(dramerio.Obiwan.UploadService.SendMailRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IUploadService/SendMail", ReplyAction="http://tempuri.org/IUploadService/SendMailResponse")]
        System.Threading.Tasks.Task<bool> SendMailAsync(dramerio.Obiwan.UploadService.SendMailRequest request);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="UploadRequest", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class UploadRequest {
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public string FileName;
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public bool IsPrintStream;
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public string Password;
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public string PrinterVersion;
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public string TransactionGuid;
        
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://tempuri.org/")]
        public string UserName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public System.IO.Stream Data;
        
        public UploadRequest() {
        }
        
        public UploadRequest(string FileName, bool IsPrintStream, string Password, string PrinterVersion, string TransactionGuid, string UserName, System.IO.Stream Data) {
            this.FileName = FileName;
            this.IsPrintStream = IsPrintStream;
            this.Password = Password;
            this.PrinterVersion = PrinterVersion;
            this.TransactionGuid = TransactionGuid;
            this.UserName = UserName;
            this.Data = Data;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="UploadResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public class UploadResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public System.Exception Exception;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public string Message;
        
        public UploadResponse() {
        }
        
        public UploadResponse(System.Exception Exception, string Message) {
            this.Exception = Exception;
            this.Message = Message;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class UploadServiceClient : System.ServiceModel.ClientBase<dramerio.Obiwan.UploadService.IUploadService>, dramerio.Obiwan.UploadService.IUploadService {
        
        public UploadServiceClient() {
        }
        
        public UploadServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public UploadServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public UploadServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public UploadServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        dramerio.Obiwan.UploadService.UploadResponse dramerio.Obiwan.UploadService.IUploadService.Upload(dramerio.Obiwan.UploadService.UploadRequest request) {
            return base.Channel.Upload(request);
        }
        
        public System.Exception Upload(string FileName, bool IsPrintStream, string Password, string PrinterVersion, string TransactionGuid, string UserName, System.IO.Stream Data, out string Message) {
            dramerio.Obiwan.UploadService.UploadRequest inValue = new dramerio.Obiwan.UploadService.UploadRequest();
            inValue.FileName = FileName;
            inValue.IsPrintStream = IsPrintStream;
            inValue.Password = Password;
            inValue.PrinterVersion = PrinterVersion;
            inValue.TransactionGuid = TransactionGuid;
            inValue.UserName = UserName;
            inValue.Data = Data;
            dramerio.Obiwan.UploadService.UploadResponse retVal = ((dramerio.Obiwan.UploadService.IUploadService)(this)).Upload(inValue);
            Message = retVal.Message;
            return retVal.Exception;
        }
        
        public System.Threading.Tasks.Task<dramerio.Obiwan.UploadService.UploadResponse> UploadAsync(dramerio.Obiwan.UploadService.UploadRequest request) {
            // Mono's WCF client has no Task-based operations, so the synchronous one runs on a task.
            return System.Threading.Tasks.Task.Run(() => ((dramerio.Obiwan.UploadService.IUploadService)(this)).Upload(request));
        }
        
        public string Commit(dramerio.Obiwan.UploadService.CommitRequest req) {
            return base.Channel.Commit(req);
        }
        
        public System.Threading.Tasks.Task<string> CommitAsync(dramerio.Obiwan.UploadService.CommitRequest req) {
            return base.Channel.CommitAsync(req);
        }
        
        public bool CheckCredentials(string userName, string password) {
            return base.Channel.CheckCredentials(userName, password);
        }
        
        public System.Threading.Tasks.Task<bool> CheckCredentialsAsync(string userName, string password) {
            return base.Channel.CheckCredentialsAsync(userName, password);
        }
        
        public void Hello(string userName, string password) {
            base.Channel.Hello(userName, password);
        }
        
        public System.Threading.Tasks.Task HelloAsync(string userName, string password) {
            return base.Channel.HelloAsync(userName, password);
        }
        
        public dramerio.Obiwan.UploadService.CancelUploadResponse Cancel(dramerio.Obiwan.UploadService.CancelUploadRequest cancelRequest) {
            return base.Channel.Cancel(cancelRequest);
        }
        
        public System.Threading.Tasks.Task<dramerio.Obiwan.UploadService.CancelUploadResponse> CancelAsync(dramerio.Obiwan.UploadService.CancelUploadRequest cancelRequest) {
            return base.Channel.CancelAsync(cancelRequest);
        }
        
        public string[] GetUploadUrls(string userName, string password) {
            return base.Channel.GetUploadUrls(userName, password);
        }
        
        public System.Threading.Tasks.Task<string[]> GetUploadUrlsAsync(string userName, string password) {
            return base.Channel.GetUploadUrlsAsync(userName, password);
        }
        
        public void Telemetry(string userName, string password, string telemetryData) {
            base.Channel.Telemetry(userName, password, telemetryData);
        }
        
        public System.Threading.Tasks.Task TelemetryAsync(string userName, string password, string telemetryData) {
            return base.Channel.TelemetryAsync(userName, password, telemetryData);
        }
        
        public string GetSetting(string settingName, string userName, string password) {
            return base.Channel.GetSetting(settingName, userName, password);
        }
        
        public System.Threading.Tasks.Task<string> GetSettingAsync(string settingName, string userName, string password) {
            return base.Channel.GetSettingAsync(settingName, userName, password);
        }
        
        public string GetAdminMailAddress(string userName, string password) {
            return base.Channel.GetAdminMailAddress(userName, password);
        }
        
        public System.Threading.Tasks.Task<string> GetAdminMailAddressAsync(string userName, string password) {
            return base.Channel.GetAdminMailAddressAsync(userName, password);
        }
        
        public bool SendMail(dramerio.Obiwan.UploadService.SendMailRequest request) {
            return base.Channel.SendMail(request);
        }
        
        public System.Threading.Tasks.Task<bool> SendMailAsync(dramerio.Obiwan.UploadService.SendMailRequest request) {
            return base.Channel.SendMailAsync(request);
        }
    }
}
