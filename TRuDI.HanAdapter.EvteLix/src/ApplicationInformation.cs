namespace TRuDI.HanAdapter.EvteLix {
    using System;
    using System.IO;
    using System.Xml.Serialization;
    using System.Collections.Generic;
    
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://naesb.org/espi")]
    [System.Xml.Serialization.XmlRootAttribute("ApplicationInformation", Namespace="http://vde.de/AR_2418-6.xsd", IsNullable=false)]
    public class ApplicationInformation : IdentifiedObject {
        
        private string _dataCustodianId;
        
        private string _dataCustodianApplicationStatus;
        
        private string _thirdPartyApplicationDescription;
        
        private string _thirdPartyApplicationStatus;
        
        private string _thirdPartyApplicationType;
        
        private string _thirdPartyApplicationUse;
        
        private string _thirdPartyPhone;
        
        private string _authorizationServerUri;
        
        private string _thirdPartyNotifyUri;
        
        private string _authorizationServerAuthorizationEndpoint;
        
        private string _authorizationServerRegistrationEndpoint;
        
        private string _authorizationServerTokenEndpoint;
        
        private string _dataCustodianBulkRequestURI;
        
        private string _dataCustodianResourceEndpoint;
        
        private string _thirdPartyScopeSelectionScreenURI;
        
        private string _thirdPartyUserPortalScreenURI;
        
        private string _client_secret;
        
        private string _logo_uri;
        
        private string _client_name;
        
        private string _client_uri;
        
        private string _redirect_uri;
        
        private string _client_id;
        
        private string _tos_uri;
        
        private string _policy_uri;
        
        private string _software_id;
        
        private string _software_version;
        
        private long _client_id_issued_at;
        
        private long _client_secret_expires_at;
        
        private System.Collections.Generic.List<string> _contacts;

        private TokenEndPointMethod _token_endpoint_auth_method;
        
        private System.Collections.Generic.List<string> _scope;
        
        private System.Collections.Generic.List<GrantType> _grant_types;
        
        private ResponseType _response_types;
        
        private string _registration_client_uri;
        
        private object _registration_access_token;
        
        private object _dataCustodianScopeSelectionScreenURI;

        public ApplicationInformation() {
            _grant_types = new List<GrantType>();
            _scope = new List<string>();
            _contacts = new List<string>();
        }
        
        /// <remarks/>
        public string dataCustodianId
        {
            get
            {
                return this._dataCustodianId;
            }
            set
            {
                this._dataCustodianId = value;
            }
        }
        
        /// <remarks/>
        public string dataCustodianApplicationStatus
        {
            get
            {
                return this._dataCustodianApplicationStatus;
            }
            set
            {
                this._dataCustodianApplicationStatus = value;
            }
        }
        
        /// <remarks/>
        public string thirdPartyApplicationDescription
        {
            get
            {
                return this._thirdPartyApplicationDescription;
            }
            set
            {
                this._thirdPartyApplicationDescription = value;
            }
        }
        
        /// <remarks/>
        public string thirdPartyApplicationStatus
        {
            get
            {
                return this._thirdPartyApplicationStatus;
            }
            set
            {
                this._thirdPartyApplicationStatus = value;
            }
        }
        
        /// <remarks/>
        public string thirdPartyApplicationType
        {
            get
            {
                return this._thirdPartyApplicationType;
            }
            set
            {
                this._thirdPartyApplicationType = value;
            }
        }
        
        /// <remarks/>
        public string thirdPartyApplicationUse
        {
            get
            {
                return this._thirdPartyApplicationUse;
            }
            set
            {
                this._thirdPartyApplicationUse = value;
            }
        }
        
        /// <remarks/>
        public string thirdPartyPhone
        {
            get
            {
                return this._thirdPartyPhone;
            }
            set
            {
                this._thirdPartyPhone = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string authorizationServerUri
        {
            get
            {
                return this._authorizationServerUri;
            }
            set
            {
                this._authorizationServerUri = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string thirdPartyNotifyUri
        {
            get
            {
                return this._thirdPartyNotifyUri;
            }
            set
            {
                this._thirdPartyNotifyUri = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string authorizationServerAuthorizationEndpoint
        {
            get
            {
                return this._authorizationServerAuthorizationEndpoint;
            }
            set
            {
                this._authorizationServerAuthorizationEndpoint = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string authorizationServerRegistrationEndpoint
        {
            get
            {
                return this._authorizationServerRegistrationEndpoint;
            }
            set
            {
                this._authorizationServerRegistrationEndpoint = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string authorizationServerTokenEndpoint
        {
            get
            {
                return this._authorizationServerTokenEndpoint;
            }
            set
            {
                this._authorizationServerTokenEndpoint = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string dataCustodianBulkRequestURI
        {
            get
            {
                return this._dataCustodianBulkRequestURI;
            }
            set
            {
                this._dataCustodianBulkRequestURI = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string dataCustodianResourceEndpoint
        {
            get
            {
                return this._dataCustodianResourceEndpoint;
            }
            set
            {
                this._dataCustodianResourceEndpoint = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string thirdPartyScopeSelectionScreenURI
        {
            get
            {
                return this._thirdPartyScopeSelectionScreenURI;
            }
            set
            {
                this._thirdPartyScopeSelectionScreenURI = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string thirdPartyUserPortalScreenURI
        {
            get
            {
                return this._thirdPartyUserPortalScreenURI;
            }
            set
            {
                this._thirdPartyUserPortalScreenURI = value;
            }
        }
        
        /// <remarks/>
        public string client_secret
        {
            get
            {
                return this._client_secret;
            }
            set
            {
                this._client_secret = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string logo_uri
        {
            get
            {
                return this._logo_uri;
            }
            set
            {
                this._logo_uri = value;
            }
        }
        
        /// <remarks/>
        public string client_name
        {
            get
            {
                return this._client_name;
            }
            set
            {
                this._client_name = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string client_uri
        {
            get
            {
                return this._client_uri;
            }
            set
            {
                this._client_uri = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string redirect_uri
        {
            get
            {
                return this._redirect_uri;
            }
            set
            {
                this._redirect_uri = value;
            }
        }
        
        /// <remarks/>
        public string client_id
        {
            get
            {
                return this._client_id;
            }
            set
            {
                this._client_id = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string tos_uri
        {
            get
            {
                return this._tos_uri;
            }
            set
            {
                this._tos_uri = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string policy_uri
        {
            get
            {
                return this._policy_uri;
            }
            set
            {
                this._policy_uri = value;
            }
        }
        
        /// <remarks/>
        public string software_id
        {
            get
            {
                return this._software_id;
            }
            set
            {
                this._software_id = value;
            }
        }
        
        /// <remarks/>
        public string software_version
        {
            get
            {
                return this._software_version;
            }
            set
            {
                this._software_version = value;
            }
        }
        
        /// <remarks/>
        public long client_id_issued_at
        {
            get
            {
                return this._client_id_issued_at;
            }
            set
            {
                this._client_id_issued_at = value;
            }
        }
        
        /// <remarks/>
        public long client_secret_expires_at
        {
            get
            {
                return this._client_secret_expires_at;
            }
            set
            {
                this._client_secret_expires_at = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("contacts")]
        public System.Collections.Generic.List<string> contacts
        {
            get
            {
                return this._contacts;
            }
            set
            {
                this._contacts = value;
            }
        }
        
        /// <remarks/>
        public TokenEndPointMethod token_endpoint_auth_method
        {
            get
            {
                return this._token_endpoint_auth_method;
            }
            set
            {
                this._token_endpoint_auth_method = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("scope")]
        public System.Collections.Generic.List<string> scope
        {
            get
            {
                return this._scope;
            }
            set
            {
                this._scope = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("grant_types")]
        public System.Collections.Generic.List<GrantType> grant_types
        {
            get
            {
                return this._grant_types;
            }
            set
            {
                this._grant_types = value;
            }
        }
        
        /// <remarks/>
        public ResponseType response_types
        {
            get
            {
                return this._response_types;
            }
            set
            {
                this._response_types = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="anyURI")]
        public string registration_client_uri
        {
            get
            {
                return this._registration_client_uri;
            }
            set
            {
                this._registration_client_uri = value;
            }
        }
        
        /// <remarks/>
        public object registration_access_token
        {
            get
            {
                return this._registration_access_token;
            }
            set
            {
                this._registration_access_token = value;
            }
        }
        
        /// <remarks/>
        public object dataCustodianScopeSelectionScreenURI
        {
            get
            {
                return this._dataCustodianScopeSelectionScreenURI;
            }
            set
            {
                this._dataCustodianScopeSelectionScreenURI = value;
            }
        }

        private static XmlSerializer serializer;
        private static XmlSerializer Serializer
        {
            get
            {
                if ((serializer == null))
                {
                    serializer = (new XmlSerializerFactory()).CreateSerializer(typeof(ApplicationInformation));
                }
                return serializer;
            }
        }

        public virtual string Serialize()
        {
            StreamReader streamReader = null;
            MemoryStream memoryStream = null;
            try
            {
                memoryStream = new MemoryStream();
                System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
                System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(memoryStream, settings);
                Serializer.Serialize(xmlWriter, this);
                memoryStream.Seek(0, SeekOrigin.Begin);
                streamReader = new StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally
            {
                if ((streamReader != null))
                {
                    streamReader.Dispose();
                }
                if ((memoryStream != null))
                {
                    memoryStream.Dispose();
                }
            }
        }

        public static bool Deserialize(string input, out ApplicationInformation obj, out System.Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = Deserialize(input);
                return true;
            }
            catch (System.Exception ex)
            {
                exception = ex;
                return false;
            }
        }
        
        public static bool Deserialize(string input, out ApplicationInformation obj)
        {
            System.Exception exception = null;
            return Deserialize(input, out obj, out exception);
        }
        
        public static ApplicationInformation Deserialize(string input)
        {
            StringReader stringReader = null;
            try
            {
                stringReader = new StringReader(input);
                return ((ApplicationInformation)(Serializer.Deserialize(System.Xml.XmlReader.Create(stringReader))));
            }
            finally
            {
                if ((stringReader != null))
                {
                    stringReader.Dispose();
                }
            }
        }
        
        public static ApplicationInformation Deserialize(Stream s)
        {
            return ((ApplicationInformation)(Serializer.Deserialize(s)));
        }
        
        public virtual bool SaveToFile(string fileName, out System.Exception exception)
        {
            exception = null;
            try
            {
                SaveToFile(fileName);
                return true;
            }
            catch (System.Exception e)
            {
                exception = e;
                return false;
            }
        }
        
        public virtual void SaveToFile(string fileName)
        {
            StreamWriter sw = null;
            try
            {
                string xmlString = Serialize();
                System.IO.FileInfo xmlFile = new System.IO.FileInfo(fileName);
                sw = xmlFile.CreateText();
                sw.WriteLine(xmlString);
                sw.Close();
            }
            finally
            {
                if ((sw != null))
                {
                    sw.Dispose();
                }
            }
        }
        
        public static bool LoadFromFile(string fileName, out ApplicationInformation obj, out System.Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (System.Exception ex)
            {
                exception = ex;
                return false;
            }
        }
        
        public static bool LoadFromFile(string fileName, out ApplicationInformation obj)
        {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }
        
        public static ApplicationInformation LoadFromFile(string fileName)
        {
            FileStream file = null;
            StreamReader sr = null;
            try
            {
                file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                sr = new StreamReader(file);
                string xmlString = sr.ReadToEnd();
                sr.Close();
                file.Close();
                return Deserialize(xmlString);
            }
            finally
            {
                if ((file != null))
                {
                    file.Dispose();
                }
                if ((sr != null))
                {
                    sr.Dispose();
                }
            }
        }
    }
}
