namespace TRuDI.HanAdapter.EvteLix
{
    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://naesb.org/espi")]
    public enum AmiBillingReadyKind
    {
        amiCapable,
        amiDisabled,
        billingApproved,
        enabled,
        nonAmi,
        nonMetered,
        operable,
    }

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://naesb.org/espi")]
    public enum AnodeType
    {
        SYS,
        RUC,
        LFZ,
        REG,
        AGR,
        POD,
        ALR,
        LTAC,
        ACA,
        ASR,
        ECA,
    }

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://naesb.org/espi")]
    public enum GrantType
    {
        authorization_code,
        client_credentials,
        refresh_token,
    }

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.w3.org/2005/Atom", IncludeInSchema = false)]
    public enum ItemsChoiceType
    {
        [System.Xml.Serialization.XmlEnumAttribute("##any:")]
        Item,
        email,
        name,
        uri,
    }

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.w3.org/2005/Atom", IncludeInSchema = false)]
    public enum ItemsChoiceType1
    {
        [System.Xml.Serialization.XmlEnumAttribute("##any:")]
        Item,
        author,
        category,
        content,
        contributor,
        id,
        link,
        published,
        rights,
        source,
        summary,
        title,
        updated,
    }

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.w3.org/2005/Atom", IncludeInSchema = false)]
    public enum ItemsChoiceType2
    {
        [System.Xml.Serialization.XmlEnumAttribute("##any:")]
        Item,
        author,
        category,
        contributor,
        entry,
        generator,
        icon,
        id,
        link,
        logo,
        rights,
        subtitle,
        title,
        updated,
    }

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.w3.org/2005/Atom", IncludeInSchema = false)]
    public enum ItemsChoiceType3
    {
        [System.Xml.Serialization.XmlEnumAttribute("##any:")]
        Item,
        author,
        category,
        contributor,
        generator,
        icon,
        id,
        link,
        logo,
        rights,
        subtitle,
        title,
        updated,
    }

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://naesb.org/espi")]
    public enum OAuthError
    {
        invalid_request,
        invalid_client,
        invalid_grant,
        unauthorized_client,
        unsupported_grant_type,
        invalid_scope,
        invalid_redirect_uri,
        invalid_client_metadata,
        invalid_client_id,
        access_denied,
        unsupported_response_type,
        server_error,
        temporarily_unavailable,
    }

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://naesb.org/espi")]
    public enum ProgramIdMappingsProgramIdMappingTOUorCPPorConsumptionTier
    {
        tou,
        cpp,
        consumptiontier,
    }

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://naesb.org/espi")]
    public enum ResponseType
    {
        code,
        token,
    }

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://naesb.org/espi")]
    public enum TokenEndPointMethod
    {
        client_secret_basic,
    }

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://naesb.org/espi")]
    public enum TokenType
    {
        Bearer,
    }

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://naesb.org/espi")]
    public enum UsagePointConnectedKind
    {
        connected,
        logicallyDisconnected,
        physicallyDisconnected,
    }

    [System.SerializableAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.3062.0")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "http://www.w3.org/2005/Atom")]
    public enum textTypeType
    {
        text,
        html,
        xhtml,
    }
}
