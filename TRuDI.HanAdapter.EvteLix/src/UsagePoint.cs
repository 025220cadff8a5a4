namespace TRuDI.HanAdapter.EvteLix {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://naesb.org/espi")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(UsagePointExtension))]
    public class UsagePoint : IdentifiedObject {
        
        private byte[] _roleFlags;
        
        private ServiceCategory _serviceCategory;
        
        private byte? _status;
        
        private ServiceDeliveryPoint _serviceDeliveryPoint;
        
        private AmiBillingReadyKind? _amiBillingReady;
        
        private bool? _checkBilling;
        
        private UsagePointConnectedKind? _connectionState;
        
        private SummaryMeasurement _estimatedLoad;
        
        private bool? _grounded;
        
        private bool? _isSdp;
        
        private bool? _isVirtual;
        
        private bool? _minimalUsageExpected;
        
        private SummaryMeasurement _nominalServiceVoltage;
        
        private string _outageRegion;
        
        private string _phaseCode;
        
        private SummaryMeasurement _ratedCurrent;
        
        private SummaryMeasurement _ratedPower;
        
        private string _readCycle;
        
        private string _readRoute;
        
        private string _serviceDeliveryRemark;
        
        private string _servicePriority;
        
        private string _pNode;
        
        private AggregateNodes _aggregateNodes;
        
        private static System.Xml.Serialization.XmlSerializer serializer;

        /// <remarks/>
        public UsagePoint() {
            this._aggregateNodes = new AggregateNodes();
            this._ratedPower = new SummaryMeasurement();
            this._ratedCurrent = new SummaryMeasurement();
            this._nominalServiceVoltage = new SummaryMeasurement();
            this._estimatedLoad = new SummaryMeasurement();
            this._serviceDeliveryPoint = new ServiceDeliveryPoint();
            this._serviceCategory = new ServiceCategory();
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="hexBinary")]
        public byte[] roleFlags {
            get {
                return this._roleFlags;
            }
            set {
                this._roleFlags = value;
            }
        }
        
        /// <remarks/>
        public ServiceCategory ServiceCategory {
            get {
                return this._serviceCategory;
            }
            set {
                this._serviceCategory = value;
            }
        }
        
        /// <remarks/>
        public byte status {
            get {
                if (this._status.HasValue) {
                    return this._status.Value;
                }
                else {
                    return 0;
                }
            }
            set {
                this._status = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool statusSpecified {
            get {
                return this._status.HasValue;
            }
            set {
                if ((value == false)) {
                    this._status = null;
                }
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ServiceDeliveryPoint ServiceDeliveryPoint {
            get {
                return this._serviceDeliveryPoint;
            }
            set {
                this._serviceDeliveryPoint = value;
            }
        }
        
        /// <remarks/>
        public AmiBillingReadyKind amiBillingReady {
            get {
                if (this._amiBillingReady.HasValue) {
                    return this._amiBillingReady.Value;
                }
                else {
                    return AmiBillingReadyKind.amiCapable;
                }
            }
            set {
                this._amiBillingReady = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool amiBillingReadySpecified {
            get {
                return this._amiBillingReady.HasValue;
            }
            set {
                if ((value == false)) {
                    this._amiBillingReady = null;
                }
            }
        }
        
        /// <remarks/>
        public bool checkBilling {
            get {
                if (this._checkBilling.HasValue) {
                    return this._checkBilling.Value;
                }
                else {
                    return false;
                }
            }
            set {
                this._checkBilling = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool checkBillingSpecified {
            get {
                return this._checkBilling.HasValue;
            }
            set {
                if ((value == false)) {
                    this._checkBilling = null;
                }
            }
        }
        
        /// <remarks/>
        public UsagePointConnectedKind connectionState {
            get {
                if (this._connectionState.HasValue) {
                    return this._connectionState.Value;
                }
                else {
                    return UsagePointConnectedKind.connected;
                }
            }
            set {
                this._connectionState = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool connectionStateSpecified {
            get {
                return this._connectionState.HasValue;
            }
            set {
                if ((value == false)) {
                    this._connectionState = null;
                }
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public SummaryMeasurement estimatedLoad {
            get {
                return this._estimatedLoad;
            }
            set {
                this._estimatedLoad = value;
            }
        }
        
        /// <remarks/>
        public bool grounded {
            get {
                if (this._grounded.HasValue) {
                    return this._grounded.Value;
                }
                else {
                    return false;
                }
            }
            set {
                this._grounded = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool groundedSpecified {
            get {
                return this._grounded.HasValue;
            }
            set {
                if ((value == false)) {
                    this._grounded = null;
                }
            }
        }
        
        /// <remarks/>
        public bool isSdp {
            get {
                if (this._isSdp.HasValue) {
                    return this._isSdp.Value;
                }
                else {
                    return false;
                }
            }
            set {
                this._isSdp = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool isSdpSpecified {
            get {
                return this._isSdp.HasValue;
            }
            set {
                if ((value == false)) {
                    this._isSdp = null;
                }
            }
        }
        
        /// <remarks/>
        public bool isVirtual {
            get {
                if (this._isVirtual.HasValue) {
                    return this._isVirtual.Value;
                }
                else {
                    return false;
                }
            }
            set {
                this._isVirtual = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool isVirtualSpecified {
            get {
                return this._isVirtual.HasValue;
            }
            set {
                if ((value == false)) {
                    this._isVirtual = null;
                }
            }
        }
        
        /// <remarks/>
        public bool minimalUsageExpected {
            get {
                if (this._minimalUsageExpected.HasValue) {
                    return this._minimalUsageExpected.Value;
                }
                else {
                    return false;
                }
            }
            set {
                this._minimalUsageExpected = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool minimalUsageExpectedSpecified {
            get {
                return this._minimalUsageExpected.HasValue;
            }
            set {
                if ((value == false)) {
                    this._minimalUsageExpected = null;
                }
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public SummaryMeasurement nominalServiceVoltage {
            get {
                return this._nominalServiceVoltage;
            }
            set {
                this._nominalServiceVoltage = value;
            }
        }
        
        /// <remarks/>
        public string outageRegion {
            get {
                return this._outageRegion;
            }
            set {
                this._outageRegion = value;
            }
        }
        
        /// <remarks/>
        public string phaseCode {
            get {
                return this._phaseCode;
            }
            set {
                this._phaseCode = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public SummaryMeasurement ratedCurrent {
            get {
                return this._ratedCurrent;
            }
            set {
                this._ratedCurrent = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public SummaryMeasurement ratedPower {
            get {
                return this._ratedPower;
            }
            set {
                this._ratedPower = value;
            }
        }
        
        /// <remarks/>
        public string readCycle {
            get {
                return this._readCycle;
            }
            set {
                this._readCycle = value;
            }
        }
        
        /// <remarks/>
        public string readRoute {
            get {
                return this._readRoute;
            }
            set {
                this._readRoute = value;
            }
        }
        
        /// <remarks/>
        public string serviceDeliveryRemark {
            get {
                return this._serviceDeliveryRemark;
            }
            set {
                this._serviceDeliveryRemark = value;
            }
        }
        
        /// <remarks/>
        public string servicePriority {
            get {
                return this._servicePriority;
            }
            set {
                this._servicePriority = value;
            }
        }
        
        /// <remarks/>
        public string pNode {
            get {
                return this._pNode;
            }
            set {
                this._pNode = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public AggregateNodes aggregateNodes {
            get {
                return this._aggregateNodes;
            }
            set {
                this._aggregateNodes = value;
            }
        }
        
        private static System.Xml.Serialization.XmlSerializer Serializer {
            get {
                if ((serializer == null)) {
                    serializer = new System.Xml.Serialization.XmlSerializerFactory().CreateSerializer(typeof(UsagePoint));
                }
                return serializer;
            }
        }
        
        /// <remarks/>
        public virtual string Serialize() {
            System.IO.StreamReader streamReader = null;
            System.IO.MemoryStream memoryStream = null;
            try {
                memoryStream = new System.IO.MemoryStream();
                System.Xml.XmlWriterSettings xmlWriterSettings = new System.Xml.XmlWriterSettings();
                System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(memoryStream, xmlWriterSettings);
                Serializer.Serialize(xmlWriter, this);
                memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                streamReader = new System.IO.StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally {
                if ((streamReader != null)) {
                    streamReader.Dispose();
                }
                if ((memoryStream != null)) {
                    memoryStream.Dispose();
                }
            }
        }
        
        /// <remarks/>
        public static bool Deserialize(string input, out UsagePoint obj, out System.Exception exception) {
            exception = null;
            obj = null;
            try {
                obj = Deserialize(input);
                return true;
            }
            catch (System.Exception ex) {
                exception = ex;
                return false;
            }
        }
        
        public static bool Deserialize(string input, out UsagePoint obj) {
            System.Exception exception = null;
            return Deserialize(input, out obj, out exception);
        }
        
        public static UsagePoint Deserialize(string input) {
            System.IO.StringReader stringReader = null;
            try {
                stringReader = new System.IO.StringReader(input);
                return ((UsagePoint)(Serializer.Deserialize(System.Xml.XmlReader.Create(stringReader))));
            }
            finally {
                if ((stringReader != null)) {
                    stringReader.Dispose();
                }
            }
        }
        
        /// <remarks/>
        public static UsagePoint Deserialize(System.IO.Stream s) {
            return ((UsagePoint)(Serializer.Deserialize(s)));
        }

        /// <remarks/>
        public virtual bool SaveToFile(string fileName, out System.Exception exception) {
            exception = null;
            try {
                SaveToFile(fileName);
                return true;
            }
            catch (System.Exception e) {
                exception = e;
                return false;
            }
        }
        
        /// <remarks/>
        public virtual void SaveToFile(string fileName) {
            System.IO.StreamWriter streamWriter = null;
            try {
                string xmlString = Serialize();
                System.IO.FileInfo xmlFile = new System.IO.FileInfo(fileName);
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally {
                if ((streamWriter != null)) {
                    streamWriter.Dispose();
                }
            }
        }
        
        /// <remarks/>
        public static bool LoadFromFile(string fileName, out UsagePoint obj, out System.Exception exception) {
            exception = null;
            obj = null;
            try {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (System.Exception ex) {
                exception = ex;
                return false;
            }
        }
        
        public static bool LoadFromFile(string fileName, out UsagePoint obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }
        
        public static UsagePoint LoadFromFile(string fileName) {
            System.IO.FileStream file = null;
            System.IO.StreamReader sr = null;
            try {
                file = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                sr = new System.IO.StreamReader(file);
                string xmlString = sr.ReadToEnd();
                sr.Close();
                file.Close();
                return Deserialize(xmlString);
            }
            finally {
                if ((file != null)) {
                    file.Dispose();
                }
                if ((sr != null)) {
                    sr.Dispose();
                }
            }
        }
    }
}
