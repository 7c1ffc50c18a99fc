/*
 * Defines the data shapes exchanged with a remote tips service and a duplex client proxy that
 * calls it. Four data contract classes (FindAdviceResult, Advice, MsiTable and Permissions) are
 * filled in by the data contract serializer from replies or passed back as arguments. Each of them
 * raises PropertyChanged when a setter stores a different value, so bound views can refresh.
 * PAServiceClient forwards every operation straight to the channel of its base class. The table
 * and permission calls carry an access token, a refresh token and an account type, while
 * Subscribe, Unsubscribe and Ping carry none.
 */
namespace Tordadex.MsiEditor.Wpf.TipsServiceRef {
    using System.Runtime.Serialization;
    using System;
    
    
    /// <summary>
    /// DebuggerStepThrough makes the debugger step over these accessors instead of into them. The
    /// DataContract name and namespace fix the element names used on the wire, so they must stay
    /// equal to the service's contract for payloads to be matched to this type. FindAdviceResult
    /// pairs one header string with an array of Advice items and is the element type returned by
    /// ShowMsiTableTips.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="FindAdviceResult", Namespace="http://schemas.datacontract.org/2004/07/PackageAdvicesWpfLib.Entities")]
    [global::System.SerializableAttribute()]
    public class FindAdviceResult : object, global::System.Runtime.Serialization.IExtensibleDataObject, global::System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// NonSerialized keeps the field-based serialization enabled by SerializableAttribute from
        /// touching this field; the data contract serializer reaches it only through ExtensionData.
        /// </summary>
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        /// <summary>
        /// OptionalField lets field-based formatters read a stream that lacks this field without
        /// throwing; the field is then left null.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string HeaderTextField;
        
        /// <summary>
        /// Stays null when the reply has no Tips element, which is not the same as an empty array,
        /// so code iterating it has to test for null first.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private Advice[] TipsField;
        
        /// <summary>
        /// Holds any members in the incoming data that this class does not declare, so an object
        /// read from the service and sent back again still carries them. Browsable(false) hides the
        /// property from property grids.
        /// </summary>
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// Under a data contract the serializer reads and writes members through these properties,
        /// so the setter runs while a reply is read. The new object has no subscribers then, so no
        /// notification reaches anyone during deserialization.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string HeaderText {
            get {
                return this.HeaderTextField;
            }
            set {
                // This compares references, not text. Assigning a separately built string with the
                // same characters still raises the event, while assigning the very same instance
                // raises nothing.
                if ((object.ReferenceEquals(this.HeaderTextField, value) != true)) {
                    this.HeaderTextField = value;
                    this.RaisePropertyChanged("HeaderText");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Advice[] Tips {
            get {
                return this.TipsField;
            }
            set {
                // Only replacing the whole array raises the event. Writing Tips[0] = x changes the
                // contents without any notification, so a bound list will not refresh.
                if ((object.ReferenceEquals(this.TipsField, value) != true)) {
                    this.TipsField = value;
                    this.RaisePropertyChanged("Tips");
                }
            }
        }
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// The delegate is copied into a local first, so a handler removed on another thread
        /// between the null test and the call cannot leave a null to invoke. With no subscribers
        /// the method does nothing.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <summary>
    /// A single tip as exchanged with the service. Instances arrive inside FindAdviceResult.Tips,
    /// and one instance is passed to SubmitTableAdvice. Its notification and extension-data
    /// handling follow the same pattern as FindAdviceResult.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="Advice", Namespace="http://schemas.datacontract.org/2004/07/PackageAdvicesWpfLib.Entities")]
    [global::System.SerializableAttribute()]
    public class Advice : object, global::System.Runtime.Serialization.IExtensibleDataObject, global::System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Skipped by field-based serialization for the same reason as in FindAdviceResult; only
        /// ExtensionData exposes it.
        /// </summary>
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DescriptionField;
        
        /// <summary>
        /// The int fields default to 0 when their element is missing from the reply, so a 0 here
        /// cannot be told apart from an absent value.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int GroupIdField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IdField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string LinkField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int RangeField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string SubjectField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Description {
            get {
                return this.DescriptionField;
            }
            set {
                // This uses reference comparison, as for every string and array property in this
                // document.
                if ((object.ReferenceEquals(this.DescriptionField, value) != true)) {
                    this.DescriptionField = value;
                    this.RaisePropertyChanged("Description");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int GroupId {
            get {
                return this.GroupIdField;
            }
            set {
                // Ints compare by value. Setting GroupId from 3 to 3 raises nothing, while setting
                // it from 3 to 4 raises "GroupId" once.
                if ((this.GroupIdField.Equals(value) != true)) {
                    this.GroupIdField = value;
                    this.RaisePropertyChanged("GroupId");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int Id {
            get {
                return this.IdField;
            }
            set {
                if ((this.IdField.Equals(value) != true)) {
                    this.IdField = value;
                    this.RaisePropertyChanged("Id");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Link {
            get {
                return this.LinkField;
            }
            set {
                if ((object.ReferenceEquals(this.LinkField, value) != true)) {
                    this.LinkField = value;
                    this.RaisePropertyChanged("Link");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int Range {
            get {
                return this.RangeField;
            }
            set {
                if ((this.RangeField.Equals(value) != true)) {
                    this.RangeField = value;
                    this.RaisePropertyChanged("Range");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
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
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Works like the method of the same name in FindAdviceResult: it takes a local copy of the
        /// delegate, does nothing without subscribers, and passes the property name as given.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <summary>
    /// Describes one table as the service lists it. GetMsiTables returns an array of these, and the
    /// type follows the same serialization and notification pattern as the classes above.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="MsiTable", Namespace="http://schemas.datacontract.org/2004/07/PackageAdvicesWpfLib.Entities")]
    [global::System.SerializableAttribute()]
    public class MsiTable : object, global::System.Runtime.Serialization.IExtensibleDataObject, global::System.ComponentModel.INotifyPropertyChanged {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DescriptionField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IdField;
        
        /// <summary>
        /// A bool field reads as false when the reply omits it, just as the ints read as 0.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IscustomField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NameField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Description {
            get {
                return this.DescriptionField;
            }
            set {
                if ((object.ReferenceEquals(this.DescriptionField, value) != true)) {
                    this.DescriptionField = value;
                    this.RaisePropertyChanged("Description");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int Id {
            get {
                return this.IdField;
            }
            set {
                if ((this.IdField.Equals(value) != true)) {
                    this.IdField = value;
                    this.RaisePropertyChanged("Id");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool Iscustom {
            get {
                return this.IscustomField;
            }
            set {
                // Value comparison: storing false over false raises nothing.
                if ((this.IscustomField.Equals(value) != true)) {
                    this.IscustomField = value;
                    this.RaisePropertyChanged("Iscustom");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Name {
            get {
                return this.NameField;
            }
            set {
                if ((object.ReferenceEquals(this.NameField, value) != true)) {
                    this.NameField = value;
                    this.RaisePropertyChanged("Name");
                }
            }
        }
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <summary>
    /// Carries three flags and two integers returned by GetUserPermissions for the account
    /// identified by the tokens passed to that call.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="Permissions", Namespace="http://schemas.datacontract.org/2004/07/PackageAdvicesWpfLib.Entities")]
    [global::System.SerializableAttribute()]
    public class Permissions : object, global::System.Runtime.Serialization.IExtensibleDataObject, global::System.ComponentModel.INotifyPropertyChanged {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        /// <summary>
        /// Each flag reads as false if the reply leaves it out, so a missing element and an
        /// explicit false look the same to callers.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool CancreateField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool CaneditField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool CanviewField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IdField;
        
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private int UseridField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool Cancreate {
            get {
                return this.CancreateField;
            }
            set {
                // Each setter raises its own property name, so a handler can tell which flag
                // changed from PropertyChangedEventArgs.PropertyName.
                if ((this.CancreateField.Equals(value) != true)) {
                    this.CancreateField = value;
                    this.RaisePropertyChanged("Cancreate");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool Canedit {
            get {
                return this.CaneditField;
            }
            set {
                if ((this.CaneditField.Equals(value) != true)) {
                    this.CaneditField = value;
                    this.RaisePropertyChanged("Canedit");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool Canview {
            get {
                return this.CanviewField;
            }
            set {
                if ((this.CanviewField.Equals(value) != true)) {
                    this.CanviewField = value;
                    this.RaisePropertyChanged("Canview");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int Id {
            get {
                return this.IdField;
            }
            set {
                if ((this.IdField.Equals(value) != true)) {
                    this.IdField = value;
                    this.RaisePropertyChanged("Id");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int Userid {
            get {
                return this.UseridField;
            }
            set {
                if ((this.UseridField.Equals(value) != true)) {
                    this.UseridField = value;
                    this.RaisePropertyChanged("Userid");
                }
            }
        }
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}


namespace Tordadex.MsiEditor.Wpf.TipsServiceRef {
    
    
    /// <summary>
    /// Every constructor demands an InstanceContext, because DuplexClientBase needs an object to
    /// receive calls sent back from the service. The other arguments choose the endpoint in one of
    /// three ways: by a configuration name, by a configuration name with an overriding address, or
    /// by a binding with an address and no configuration. ClientBase opens the channel on first
    /// use. A channel that has faulted cannot be used again, so a new client has to be built in
    /// that case.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class PAServiceClient : System.ServiceModel.DuplexClientBase<IPAService>, IPAService {
        /// <summary>
        /// Initializes a new instance of the <see cref="PAServiceClient"/> class.
        /// </summary>
        public PAServiceClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="PAServiceClient"/> class.
        /// </summary>
        public PAServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="PAServiceClient"/> class.
        /// </summary>
        public PAServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="PAServiceClient"/> class.
        /// </summary>
        public PAServiceClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="PAServiceClient"/> class.
        /// </summary>
        public PAServiceClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        /// <summary>
        /// Sends the credentials and the list of table names in one request and returns whatever
        /// array of results the service produces. How those results line up with the names is
        /// decided by the service. Communication errors, timeouts and faults raised by the channel
        /// reach the caller unchanged.
        /// </summary>
        public FindAdviceResult[] ShowMsiTableTips(string accessToken, string refreshToken, UserAccountType accountType, string applicationCode, string[] msiTableNameList) {
            return base.Channel.ShowMsiTableTips(accessToken, refreshToken, accountType, applicationCode, msiTableNameList);
        }
        
        /// <summary>
        /// Passes the same credentials and table names as ShowMsiTableTips, together with one
        /// Advice object that goes through the data contract serializer. The bool result comes
        /// straight from the service.
        /// </summary>
        public bool SubmitTableAdvice(string accessToken, string refreshToken, UserAccountType accountType, string applicationCode, string[] msiTableNameList, Advice advice) {
            return base.Channel.SubmitTableAdvice(accessToken, refreshToken, accountType, applicationCode, msiTableNameList, advice);
        }
        
        /// <summary>
        /// Needs only the two tokens and the account type. No table names are sent, and the array
        /// is returned as received, which can be null.
        /// </summary>
        public MsiTable[] GetMsiTables(string accessToken, string refreshToken, UserAccountType accountType) {
            return base.Channel.GetMsiTables(accessToken, refreshToken, accountType);
        }
        
        /// <summary>
        /// Returns a single Permissions object for the credentials given. Its flags read as false
        /// if the service omits them.
        /// </summary>
        public Permissions GetUserPermissions(string accessToken, string refreshToken, UserAccountType accountType) {
            return base.Channel.GetUserPermissions(accessToken, refreshToken, accountType);
        }
        
        /// <summary>
        /// Takes no credentials, unlike the table and permission calls, and returns the service's
        /// bool unchanged.
        /// </summary>
        public bool Subscribe() {
            return base.Channel.Subscribe();
        }
        
        /// <summary>
        /// Takes no arguments, like Subscribe, and returns the service's answer as a bool without
        /// interpreting it.
        /// </summary>
        public bool Unsubscribe() {
            return base.Channel.Unsubscribe();
        }
        
        /// <summary>
        /// The lightest call on this proxy, carrying one string and no tokens. Like every method
        /// here, it opens the channel if it is not open yet.
        /// </summary>
        public string Ping(string name) {
            return base.Channel.Ping(name);
        }
    }
}
