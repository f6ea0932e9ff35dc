/*
 * Holds the settings of one product family as stored in an xSAFamilyConfiguration XML element: the
 * model number, model name and serial number (kept in an XsaHostId), where that identity should
 * come from, the physics implementation, and two serial-number flags. An instance is built from
 * per-family defaults, from explicit values, or by CreateConfig, which builds the defaults and
 * then lets ParseXML overwrite them from the element's attributes. The public ModelName,
 * ModelNumber and SerialNumber getters do not simply return the stored values. They resolve them
 * through ModelSerialNumberSource and the shared state of XsaConfiguration.Instance, so the result
 * depends on secure storage, service SCPI mode and the loaded process configurations. Most setters
 * check the new value against that same global state, take the static _stateLock, and set _isDirty
 * only when a stored value really changes. WriteToXmlDoc serializes the resolved identity and the
 * stored fields, then clears the dirty flag.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Keysight.SA.Ccl;
using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    // ============================================================================
    //      FamilyConfiguration
    // ============================================================================
    /// <summary>
    /// Represents the ProductFamily specific parameters in the SAConfig.xml file.
    /// </summary>
    internal class FamilyConfiguration: IxSAFamilyConfiguration, IxSAHostID
    {
        #region ** xSAConfiguration Node Constant **

        /// <summary>
        /// WriteToXmlDoc creates elements with this name; CreateConfig and ParseXML read whatever
        /// element they are given and do not check its name.
        /// </summary>
        internal const string Node_FamilyConfiguration = "xSAFamilyConfiguration";

        #endregion

        #region ** xSAConfiguration Attribute Constants **

        /// <summary>
        /// WriteXmlAttributes writes all eight of these attribute names. ParseXML reads only
        /// ProdFamily, UseHIDSerNum, UsesSerNum, ModSerNumSrc and PhysImpl itself, and leaves the
        /// model and serial attributes to _hostId.ParseModelNum and ParseSerNum.
        /// </summary>
        private const string TokenKey_ProductFamily = "ProdFamily";
        /// <summary>
        /// Besides setting _useHIDSerNumber, ParseXML also reads this attribute as a fallback for
        /// the model/serial source when ModSerNumSrc is missing or does not parse.
        /// </summary>
        private const string Attr_useRuntimeHidSN = "UseHIDSerNum";
        private const string TokenKey_UsesSerNumber = "UsesSerNum";
        private const string TokenKey_PhysicsImplementation = "PhysImpl";
        private const string TokenKey_ModSerNumSrc = "ModSerNumSrc";
        private const string TokenKey_ModelNumber = "ModelNum";
        private const string TokenKey_ModelName = "ModelName";
        private const string TokenKey_SerialNumber = "SerNum";

        #endregion

        #region ** Private Member Variables **

        /// <summary>
        /// Static, so every FamilyConfiguration instance shares one lock. The ModelName,
        /// ModelNumber, SerialNumber and PhysicsImplementation setters take it; the
        /// ModelSerialNumberSource and UsesSerialNumber setters do not.
        /// </summary>
        private static Object _stateLock = new Object();
        private ProductFamilyEnum _prodFamily;
        private bool _useHIDSerNumber;
        private bool _usesSerialNumber;
        private PhysicsImplementationEnum _physicsImplementation;
        /// <summary>
        /// This is the stored source only. The ModelSerialNumberSource getter can report a
        /// different value, for example OperatingSystem for a standalone app, whatever is kept
        /// here.
        /// </summary>
        private xSAModelSerNumSource _modelSerialNumSource;

        /// <summary>
        /// Stored identity. The getters return it directly in service SCPI mode (when non-empty),
        /// before secure storage is initialized, or when the resolved source is Instrument.
        /// </summary>
        private XsaHostId _hostId = new XsaHostId(true, "", "", "");
        /// <summary>
        /// When a setter is forced to the host's or module's identity, it writes that identity here
        /// and returns, so _hostId and the dirty flag stay untouched.
        /// </summary>
        private XsaHostId _modelSerNum = new XsaHostId(true, "", "", "");
        /// <summary>
        /// True in an application environment. It makes the ModelSerialNumberSource getter report
        /// OperatingSystem and keeps the setter from storing any other source.
        /// </summary>
        private bool _standaloneApp;

        /// <summary>
        /// Starts true, so a freshly built configuration counts as changed until ParseXML,
        /// WriteXmlAttributes or ClearDirty resets it.
        /// </summary>
        private bool _isDirty = true;

        /// <summary>
        /// Last-resort identity for the Module branches of the getters. It is used when no process
        /// configuration of this family exists and there is no usable default configuration.
        /// </summary>
        private XsaHostId _defaultModularModSerNum = new XsaHostId(true, "M9290A", XsaConfigConstants.NotApplicableSerialNumber, "CXA-m");

        #endregion

        // ============================================================================
        //      (Internal) FamilyConfiguration Class Constructor
        // ============================================================================
        #region ** Class Constructor **

        /// <summary>
        /// Constructor for a default <seealso cref="IxSAFamilyConfiguration">IxSAFamilyConfiguration</seealso> object, also referred
        /// to as a native product family configuration.
        /// </summary>
        /// <param name="productFamily">The desired ProductFamilyEnum.</param>
        /// <param name="standaloneApp"> <code>true</code> if the assembly is running in an application
        /// environment, and <code>false</code> if it's running in a platform environment.</param>
        internal FamilyConfiguration(ProductFamilyEnum productFamily, bool standaloneApp)
        {
            // Picks the default source and physics implementation for the family. CreateConfig's
            // later call to ParseXML replaces both, so these defaults last only for objects built
            // directly with this constructor.
            switch (productFamily)
            {
                case ProductFamilyEnum.CXA_x:
                    _modelSerialNumSource = xSAModelSerNumSource.Module;
                    _physicsImplementation = PhysicsImplementationEnum.DomainCorrection;
                    break;
                case ProductFamilyEnum.VXT:
                    _modelSerialNumSource = xSAModelSerNumSource.Module;
                    _physicsImplementation = PhysicsImplementationEnum.RawData;
                    break;
                case ProductFamilyEnum.FSW:
                    // FSW depends on global state. With multi-instance allowed it reads its
                    // identity from the instrument with raw-data physics; otherwise it uses the
                    // operating system with product-specific physics.
                    if (XsaConfiguration.Instance.AllowMultiInstance)
                    {
                        _modelSerialNumSource = xSAModelSerNumSource.Instrument;
                        _physicsImplementation = PhysicsImplementationEnum.RawData;
                    }
                    else
                    {
                        _modelSerialNumSource = xSAModelSerNumSource.OperatingSystem;
                        _physicsImplementation = PhysicsImplementationEnum.ProductSpecific;
                    }
                    break;
                case ProductFamilyEnum.UXA:
                    _modelSerialNumSource = xSAModelSerNumSource.Instrument;
                    _physicsImplementation = PhysicsImplementationEnum.RawData;
                    break;
                case ProductFamilyEnum.MXA_X:
                    _modelSerialNumSource = xSAModelSerNumSource.Instrument;
                    _physicsImplementation = PhysicsImplementationEnum.RawData;
                    break;
                case ProductFamilyEnum.Shasta:
                    _modelSerialNumSource = xSAModelSerNumSource.Instrument;
                    _physicsImplementation = PhysicsImplementationEnum.Full;
                    break;
                case ProductFamilyEnum.EXA:
                case ProductFamilyEnum.PXA:
                    _modelSerialNumSource = xSAModelSerNumSource.Instrument;
                    _physicsImplementation = PhysicsImplementationEnum.RawData;
                    break;
                default:
                    // Families not listed above use OperatingSystem when the global model/serial
                    // number is immutable. Otherwise the choice depends on the environment.
                    if (!XsaConfiguration.Instance.IsMutableModelSerialNumber)
                    {
                        _modelSerialNumSource = xSAModelSerNumSource.OperatingSystem;
                    }
                    else
                    {
                        // Example: a mutable configuration running in a platform environment
                        // (standaloneApp false) gets Instrument, while a standalone app gets
                        // OperatingSystem.
                        _modelSerialNumSource = (standaloneApp) ? xSAModelSerNumSource.OperatingSystem : xSAModelSerNumSource.Instrument;
                    }
                    _physicsImplementation = PhysicsImplementationEnum.ProductSpecific;
                    break;
            }

            _prodFamily = productFamily;
            // The stored identity is derived from the family: its default model number, the name
            // mapped from that number, and the not-applicable serial marker.
            string defaultModel = ProductNames.GetProductFamilyDefaultModelNumber(productFamily, RegAndConfigHelper.OnProductNameValueAccessError);
            _hostId = new XsaHostId(true,
                                    defaultModel,
                                    XsaConfigConstants.NotApplicableSerialNumber,
                                    ProductNames.GetModelNameFromModelNumber(defaultModel, RegAndConfigHelper.OnProductNameValueAccessError));
            _useHIDSerNumber = false;
            _usesSerialNumber = true;
            _standaloneApp = standaloneApp;
        }

        /// <summary>
        /// Copies the three strings into this object's own _hostId instead of keeping hostID, so
        /// later changes to either object do not affect the other. The product family is derived
        /// from the model number, not passed in.
        /// </summary>
        internal FamilyConfiguration(XsaHostId hostID, bool useHIDSerNum, bool useSerNum, PhysicsImplementationEnum physicsImp, xSAModelSerNumSource modelSerNumSource, bool standaloneApp, string debugContext = "")
        {
            _hostId.ModelName = hostID.ModelName;
            _hostId.ModelNumber = hostID.ModelNumber;
            _hostId.SerialNumber = hostID.SerialNumber;
            _prodFamily = ProductNames.GetProductFamilyFromModelNumber(hostID.ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError);
            _useHIDSerNumber = useHIDSerNum;
            _usesSerialNumber = useSerNum;
            _modelSerialNumSource = modelSerNumSource;
            _hostId.Enabled = _modelSerialNumSource != xSAModelSerNumSource.Module;// xSAModelSerNumSource.Module is not really writable
            _physicsImplementation = physicsImp;
            _standaloneApp = standaloneApp;
        }

        /// <summary>
        /// Reads ProdFamily first so the constructor gets the right family, then overlays the rest
        /// of the element with ParseXML. FSX_NoHW is both the initial value and the default passed
        /// to the enum parser, for when the attribute is missing or unreadable.
        /// </summary>
        internal static FamilyConfiguration CreateConfig(XmlElement familyElement, int version, bool standaloneApp, string debugContext = "")
        {
            FamilyConfiguration retval = null;
            XmlAttribute prodAtt = familyElement.Attributes[TokenKey_ProductFamily];

            ProductFamilyEnum prodEnumVal = ProductFamilyEnum.FSX_NoHW;
            XmlParseUtil.TryGetEnumValue<ProductFamilyEnum>(prodAtt, out prodEnumVal, ProductFamilyEnum.FSX_NoHW);
            retval = new FamilyConfiguration(prodEnumVal, standaloneApp);
            retval.ParseXML(familyElement, version, debugContext);

            return retval;
        }
        #endregion
        #region ** Persistence Methods **

        /// <summary>
        /// Gets a value indicating whether or not the *Config value has changes since it was
        /// loaded/saved
        /// </summary>
        /// <value><c>true</c> if dirty; otherwise, <c>false</c>.</value>
        internal bool IsDirty
        {
            // Set by the setters when a stored value changes. Cleared by ParseXML,
            // WriteXmlAttributes and ClearDirty.
            get { return _isDirty; }
        }

        /// <summary>
        /// Clears the dirty flag.
        /// </summary>
        internal void ClearDirty()
        {
            // Resets the flag without writing anything, so changes made before this call will not
            // show as dirty.
            _isDirty = false;
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="FamilyConfiguration"/> model serial number is mutable.
        /// </summary>
        /// <value>
        /// <c>true</c> if the host ID is mutable; otherwise, <c>false</c>.
        /// </value>
        public bool IsMutableModelSerialNumber
        {
            get 
            {
                // True only when secure storage is initialized and the global configuration allows
                // changing the model/serial number. When false, the setters below pin values to
                // the host's identity or refuse them.
                return XsaConfiguration.Instance.InitializedSecureStorage && XsaConfiguration.Instance.IsMutableModelSerialNumber; 
            }
        }

        /// <summary>
        /// Gets the HostId object.
        /// </summary>
        /// <value>
        /// The host id object.
        /// </value>
        internal XsaHostId HostIdObject
        {
            get { return _hostId; }
        }

        /// <summary>
        /// Parses the XML data in the input node by reading attribute values.
        /// </summary>
        /// <param name="familyElement">An XMLElement object that represents a xSAFamilyConfiguration object.</param>
        /// <param name="version">An integer value representing the node version.</param>
        /// <param name="debugContext">A string that will identify the location where the debug analysis was initiated.</param>
        private void ParseXML(XmlElement familyElement, int version, string debugContext)
        {
            // The order matters here. The source is settled before ParseModelNum and ParseSerNum
            // run, because their third argument depends on it, and the family is settled before
            // the model number is checked against it.
            bool boolValue = false;

            // UsesSerNumber attribute
            XmlAttribute usesSerNumAttrib = familyElement.Attributes[TokenKey_UsesSerNumber];

            // A missing or unparsable UsesSerNum attribute yields true. ParseXML stores it without
            // the per-family rules that the UsesSerialNumber setter applies.
            if (XmlParseUtil.TryGetBoolValue(usesSerNumAttrib, out boolValue))
            {
                // A successful parse of attribute boolean value
                _usesSerialNumber = boolValue;
            }
            else
            {
                // Use the default value.
                _usesSerialNumber = true;
            }

            // UseRuntimeHidSN attribute
            XmlAttribute attrib = familyElement.Attributes[Attr_useRuntimeHidSN];

            // A missing or unparsable UseHIDSerNum yields false. attrib is kept because the source
            // fallback below reads its raw text.
            if (XmlParseUtil.TryGetBoolValue(attrib, out boolValue))
            {
                // A successful parse of attribute boolean value
                _useHIDSerNumber = boolValue;
            }
            else
            {
                // Use the default value.
                _useHIDSerNumber = false;
            }

            // A standalone app always ends with OperatingSystem. A platform environment starts
            // from Instrument and then consults ModSerNumSrc.
            _modelSerialNumSource = (_standaloneApp) ? xSAModelSerNumSource.OperatingSystem : xSAModelSerNumSource.Instrument;
            if (!_standaloneApp)
            {
                // need to be backward compatible, fall back to the UseHIDSerNum attribute
                XmlAttribute modSNSrc = familyElement.Attributes[TokenKey_ModSerNumSrc];
                // When ModSerNumSrc does not parse, the older UseHIDSerNum attribute decides.
                // Example: UseHIDSerNum="TRUE" matches "True" ignoring case and gives
                // OperatingSystem, while "False" gives Instrument.
                if (!XmlParseUtil.TryGetEnumValue<xSAModelSerNumSource>(modSNSrc, out _modelSerialNumSource, xSAModelSerNumSource.Instrument))
                {
                    if(null != attrib && (!string.IsNullOrEmpty(attrib.Value)))
                    {
                        _modelSerialNumSource = attrib.Value.Equals((true).ToString(), StringComparison.InvariantCultureIgnoreCase) ? xSAModelSerNumSource.OperatingSystem : xSAModelSerNumSource.Instrument;
                    }
                }
            }

            XmlAttribute prodFamSrc = familyElement.Attributes[TokenKey_ProductFamily];
            // ProdFamily is parsed again directly into _prodFamily. A non-empty value that is not
            // a valid enum name only posts a warning, and a missing or empty attribute leaves the
            // constructor's family in place.
            if (prodFamSrc != null && (!string.IsNullOrEmpty(prodFamSrc.Value)) &&
                !XmlParseUtil.TryGetEnumValue<ProductFamilyEnum>(prodFamSrc, out _prodFamily, ProductFamilyEnum.FSX_NoHW))
            {
                RegAndConfigHelper.PostDebugWarning(this.GetType().Name, false, "The ProdFamily attribute in family configuration is not valid: " + prodFamSrc.Value, RegAndConfigHelper.PostInstErrorEnum.NoError);
            }
            // Enabled is forced on before parsing, regardless of what the constructor set.
            _hostId.Enabled = true;
            // The third argument is true only for the Instrument source, for both the model number
            // and the serial number.
            _hostId.ParseModelNum(familyElement, debugContext, _modelSerialNumSource == xSAModelSerNumSource.Instrument);
            _hostId.ParseSerNum(familyElement, debugContext, _modelSerialNumSource == xSAModelSerNumSource.Instrument);

            // Keeps the model number consistent with the family. Example: ProdFamily says UXA but
            // ModelNum maps to another family, so the model number is replaced by the UXA default.
            // The name and serial number are left as parsed.
            if (ProductNames.GetProductFamilyFromModelNumber(_hostId.ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError) != _prodFamily)
            {
                _hostId.ModelNumber = ProductNames.GetProductFamilyDefaultModelNumber(_prodFamily, RegAndConfigHelper.OnProductNameValueAccessError);
            }
            XmlAttribute phAtt = familyElement.Attributes[TokenKey_PhysicsImplementation];

            // Defaults to ProductSpecific. Enum.Parse matches names ignoring case and throws on an
            // unknown name; the empty catch turns that into the default.
            _physicsImplementation = PhysicsImplementationEnum.ProductSpecific;
            if (phAtt != null && (!string.IsNullOrEmpty(phAtt.Value)))
            {
                try
                {
                    _physicsImplementation = (PhysicsImplementationEnum)Enum.Parse(typeof(PhysicsImplementationEnum), phAtt.Value, true);
                }
                catch
                {

                }
            }

            // Just-loaded state counts as unchanged.
            _isDirty = false;
        }

        /// <summary>
        /// XmlDocument.CreateElement only creates the node, so the caller must insert the returned
        /// element into the document itself.
        /// </summary>
        internal XmlNode WriteToXmlDoc(XmlDocument configFile, int version)
        {
            XmlElement familyConfigElement = configFile.CreateElement(Node_FamilyConfiguration);
            WriteXmlAttributes(familyConfigElement, version);
            return familyConfigElement;
        }
        /// <summary>
        /// Writes the XML attributes associated with each node.
        /// </summary>
        /// <param name="familyConfigElement">The node element object used to write the xml attributes.</param>
        /// <param name="version">The node version.</param>
        private void WriteXmlAttributes(XmlElement familyConfigElement, int version)
        {
            // These three use the public getters, so the saved identity is the resolved one. With
            // source OperatingSystem, for example, the host's model and serial number are written,
            // not _hostId's stored values.
            familyConfigElement.SetAttribute(TokenKey_ModelName, this.ModelName);
            familyConfigElement.SetAttribute(TokenKey_ModelNumber, this.ModelNumber);
            familyConfigElement.SetAttribute(TokenKey_SerialNumber, this.SerialNumber);

            // These are the raw fields. ModSerNumSrc is the stored _modelSerialNumSource, even
            // when the ModelSerialNumberSource getter would report something else.
            familyConfigElement.SetAttribute(TokenKey_ProductFamily, _prodFamily.ToString());
            familyConfigElement.SetAttribute(Attr_useRuntimeHidSN, _useHIDSerNumber.ToString());
            familyConfigElement.SetAttribute(TokenKey_UsesSerNumber, _usesSerialNumber.ToString());

            familyConfigElement.SetAttribute(TokenKey_PhysicsImplementation, _physicsImplementation.ToString());
            familyConfigElement.SetAttribute(TokenKey_ModSerNumSrc, _modelSerialNumSource.ToString());

            // Runs after the attributes above. If it sets any of the same attribute names,
            // SetAttribute replaces the values already written.
            _hostId.WriteXML(familyConfigElement, false);

            // Clears the flag as soon as the element is built, even though the caller has not yet
            // saved the document.
            _isDirty = false;
        }
        #endregion
        #region ** IxSAHostID Implementation **

        /// <summary>
        /// Gets the Host ID for the instrument defined as "ModelNumber-SerialNumber".
        /// </summary>
        /// <value>
        /// Examples: "N9020A-NK00001234" and "N9020A-US52090007"
        /// </value>
        public string HostId
        {
            get
            {
                // Delegates to the stored identity, with no source resolution, unlike ModelNumber
                // and SerialNumber.
                return _hostId.HostId;
            }
            internal set
            {
                // Like the other IxSAHostID setters in this region, this writes straight into
                // _hostId. It skips the validation and dirty tracking done by the ModelNumber and
                // SerialNumber setters.
                _hostId.HostId = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [Host ID enabled].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [host ID enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool HostIdEnabled
        {
            get
            {
                // Reflects the Enabled value that the constructors and ParseXML set on _hostId.
                return _hostId.Enabled;
            }
            internal set
            {
                _hostId.Enabled = value;
            }
        }

        /// <summary>
        /// Gets the production support model number for the instrument.
        /// </summary>
        /// <value>
        /// Examples: "N9020A", "N9020A-500", "N9020A-P08", and "N9020A-P08S".
        /// </value>
        public string HostIdModel
        {
            get
            {
                // Returns the stored model number, while ModelNumber may resolve it from the host
                // or a module configuration.
                return _hostId.ModelNumber;
            }
            internal set
            {
                _hostId.ModelNumber = value;
            }
        }

        /// <summary>
        /// Gets the production support serial string, with sub-brand identifier if any.
        /// </summary>
        /// <value>
        /// Examples: "NK00001234" and "US52090007".
        /// </value>
        public string HostIdSerialNumber
        {
            get
            {
                // Returns the stored serial number, while SerialNumber may resolve it from the
                // host or a module configuration.
                return _hostId.SerialNumber;
            }
            internal set
            {
                _hostId.SerialNumber = value;
            }
        }

        #endregion

        #region ** IxSAFamilyConfiguration Implementation **

        /// <summary>
        /// Gets or sets the model name.
        /// </summary>
        /// <value>
        /// The model name.
        /// </value>
        public string ModelName
        {
            get
            {
                String modelname = String.Empty;
                // Checked in this order: service SCPI mode with a non-empty stored name, then
                // secure storage not yet initialized, and only then the resolved source.
                if (XsaConfiguration.IsServiceScpi && !string.IsNullOrEmpty(_hostId.ModelName))
                {
                    modelname = _hostId.ModelName;
                }
                else if(!XsaConfiguration.Instance.InitializedSecureStorage)
                {
                    modelname = _hostId.ModelName;
                }
                else
                {
                    // Switches on the resolved ModelSerialNumberSource getter, not on the stored
                    // field.
                    switch (this.ModelSerialNumberSource)
                    {
                        case xSAModelSerNumSource.Instrument:
                            {
                                // The source getter always reports Instrument for Shasta. So once
                                // secure storage is initialized, and outside service SCPI, Shasta
                                // always reports "H90XA" whatever name is stored.
                                modelname = (ProductFamily == ProductFamilyEnum.Shasta) ? "H90XA" : _hostId.ModelName;
                                break;
                            }

                        case xSAModelSerNumSource.OperatingSystem:
                            {
                                // The operating-system source takes the name from the global host
                                // identity.
                                modelname = XsaConfiguration.Instance.HostIdModelName;
                                break;
                            }

                        // The Module source prefers the current process configuration when it has
                        // this family. Otherwise it takes the first matching entry in
                        // Configs.Values, in the dictionary's enumeration order.
                        case xSAModelSerNumSource.Module:
                            {
                                // If the current config matches the family config, go with that
                                if (XsaConfiguration.Instance.CurrentProcessValid &&
                                    XsaConfiguration.Instance.CurrentProcessConfig.ProductFamily == ProductFamily)
                                {
                                    modelname = XsaConfiguration.Instance.CurrentProcessConfig.ModelName;
                                }
                                else
                                {
                                    foreach (ProcessConfiguration config in XsaConfiguration.Instance.Configs.Values)
                                    {
                                        if (config.ProductFamily == this.ProductFamily)
                                        {
                                            modelname = config.ModelName;
                                            break;
                                        }
                                    }

                                    // No process configuration of this family was found. CXA_x and
                                    // VXT get fixed names; any other family posts a warning and
                                    // falls back to the default configuration's name, or else to
                                    // _defaultModularModSerNum.
                                    if (string.IsNullOrEmpty(modelname))
                                    {
                                        switch(ProductFamily)
                                        {
                                            case ProductFamilyEnum.CXA_x:
                                                modelname = "CXA-m";
                                                break;
                                            case ProductFamilyEnum.VXT:
                                                modelname = "VXT";
                                                break;
                                            default:
                                                RegAndConfigHelper.PostDebugWarning(this.GetType().Name, false, string.Format("The xSAModelSerNumSource of this product family '{0}' should NOT be Module.", this.ProductFamily), RegAndConfigHelper.PostInstErrorEnum.NoError);

                                                // ensure that the model name will not default to blank.
                                                if (!string.IsNullOrEmpty(XsaConfiguration.Instance.DefaultConfigName)
                                                        && XsaConfiguration.Instance.Configs.ContainsKey(XsaConfiguration.Instance.DefaultConfigName))
                                                    modelname = XsaConfiguration.Instance.Configs[XsaConfiguration.Instance.DefaultConfigName].ModelName;
                                                else
                                                    modelname = _defaultModularModSerNum.ModelName;
                                                break;
                                        }
                                    }
                                }
                                break;
                            }
                    }

                    // This replaces null with an empty string only for the source-resolved branch.
                    // The two branches above return _hostId.ModelName as it is.
                    if (string.IsNullOrEmpty(modelname))
                    {
                        modelname = string.Empty;
                    }
                }

                return modelname;
            }
            internal set
            {
                // Checks run in order: whether the current model's name may change, then whether
                // the name is reserved, then the default-app substitution. Any failed check
                // returns without storing.
                lock (_stateLock)
                {
                    // Uses the resolved ModelNumber getter, so the check is made against the
                    // number actually reported, not necessarily the stored one.
                    if (!ProductNames.IsMutableModelName(this.ModelNumber))
                    {
                        return;
                    }

                    if (ProductNames.IsReservedModelName(value))
                    {
                        // A reserved name is accepted only for the model number it belongs to.
                        // Example: a name reserved for one model is refused while this
                        // configuration reports any other model number.
                        string modelno = ProductNames.GetModelNumberFromModelName(value, RegAndConfigHelper.OnProductNameValueAccessError);
                        if (modelno != ModelNumber)
                        {
                            RegAndConfigHelper.PostDebugWarning(this.GetType().Name, XsaConfiguration.IsServiceScpi, string.Format("{0} is reserved for model number {1}, cannot use it for {2}", value, modelno, ModelNumber), RegAndConfigHelper.PostInstErrorEnum.NoError);
                            return;
                        }
                    }

                    if (value.Equals(XsaConfigConstants.DefaultStandaloneAppName))
                    {
                        // The generic default app name becomes "X-App" for a standalone app and
                        // "X-Host" for a platform environment.
                        value = (_standaloneApp) ? "X-App" : "X-Host";
                    }

                    if (_hostId.ModelName != value)
                    {
                        // Dirty is set only on a real change, so assigning the same name again
                        // leaves the flag alone.
                        _isDirty = true;
                    }

                    _hostId.ModelName = value;
                }
            }
        }

        /// <summary>
        /// Gets the model number, as given by OEM.
        /// </summary>
        /// <value>
        /// Examples: "N9020A", "N9020A-500", "N9020A-P08", and "N9020A-P08S"
        /// </value>
        public string ModelNumber
        {
            get
            {
                String modelnumber = String.Empty;
                // Same resolution order as ModelName, but without the Shasta special case. The
                // operating-system and module branches read HostIdModel instead of ModelName.
                if (XsaConfiguration.IsServiceScpi && !string.IsNullOrEmpty(_hostId.ModelNumber))
                {
                    modelnumber = _hostId.ModelNumber;
                }
                else if (!XsaConfiguration.Instance.InitializedSecureStorage)
                {
                    modelnumber = _hostId.ModelNumber;
                }
                else switch (this.ModelSerialNumberSource)
                {
                    case xSAModelSerNumSource.Instrument:
                        {
                            modelnumber = _hostId.ModelNumber;
                            break;
                        }

                    case xSAModelSerNumSource.OperatingSystem:
                        {
                            modelnumber = XsaConfiguration.Instance.HostIdModel;
                            break;
                        }

                    case xSAModelSerNumSource.Module:
                        {
                            // If the current config matches the family config, go with that
                            if (XsaConfiguration.Instance.CurrentProcessValid &&
                                XsaConfiguration.Instance.CurrentProcessConfig.ProductFamily == ProductFamily)
                            {
                                // Uses the current process configuration's HostIdModel when its
                                // family matches; otherwise the first matching entry in
                                // Configs.Values.
                                modelnumber = XsaConfiguration.Instance.CurrentProcessConfig.HostIdModel;
                            }
                            else
                            {
                                foreach (ProcessConfiguration config in XsaConfiguration.Instance.Configs.Values)
                                {
                                    if (config.ProductFamily == this.ProductFamily)
                                    {
                                        modelnumber = config.HostIdModel;
                                        break;
                                    }
                                }

                                // No matching module configuration was found. CXA_x gets "M9290A"
                                // and VXT gets "M9420A"; any other family warns and uses the
                                // default configuration or _defaultModularModSerNum.
                                if (string.IsNullOrEmpty(modelnumber))
                                {
                                    switch(ProductFamily)
                                    {
                                        case ProductFamilyEnum.CXA_x:
                                            modelnumber = "M9290A";
                                            break;
                                        case ProductFamilyEnum.VXT:
                                            modelnumber = "M9420A";
                                            break;
                                        default:
                                            RegAndConfigHelper.PostDebugWarning(this.GetType().Name, false, string.Format("The xSAModelSerNumSource of this product family '{0}' should NOT be Module.", this.ProductFamily), RegAndConfigHelper.PostInstErrorEnum.NoError);
                                            // ensure that the model number will not default to blank.
                                            if (!string.IsNullOrEmpty(XsaConfiguration.Instance.DefaultConfigName)
                                                && XsaConfiguration.Instance.Configs.ContainsKey(XsaConfiguration.Instance.DefaultConfigName))
                                            {
                                                modelnumber = XsaConfiguration.Instance.Configs[XsaConfiguration.Instance.DefaultConfigName].HostIdModel;
                                            }
                                            else
                                            {
                                                modelnumber = _defaultModularModSerNum.ModelNumber;
                                            }
                                            break;
                                    }
                                }
                            }
                            break;
                        }
                }

                // This runs after every branch, so the getter returns an empty string rather than
                // null.
                if(string.IsNullOrEmpty(modelnumber))
                {
                    modelnumber = string.Empty;
                }

                return modelnumber;
            }
            internal set
            {
                // Upper-cases before validating and storing, so stored model numbers are
                // upper-case. Validation happens before the lock is taken, and an invalid number
                // only posts a parameter-error warning.
                string upperValue = value.ToUpperInvariant();
                if (!ProductNames.IsValidModelNumber(upperValue))
                {
                    RegAndConfigHelper.PostDebugWarning(this.GetType().Name, XsaConfiguration.IsServiceScpi, value + " is not a valid model number", XsaConfiguration.Instance.GetInstErr(RegAndConfigHelper.PostInstErrorEnum.ParameterError));
                    return;
                }
                lock (_stateLock)
                {
                    if (!XsaConfiguration.IsServiceScpi)
                    {
                        // When immutable, only the host's own model number passes. It then falls
                        // through and is stored. Example: host model "N9020A" and input "n9020a"
                        // become "N9020A", which is accepted.
                        if (!IsMutableModelSerialNumber && upperValue != XsaConfiguration.Instance.HostIdModel)
                        {
                            RegAndConfigHelper.PostDebugWarning(this.GetType().Name, false, string.Format("{0} is fixed for Host ID '{1}'", XsaConfiguration.Instance.HostIdModel, XsaConfiguration.Instance.HostId), RegAndConfigHelper.PostInstErrorEnum.NoError);
                            return;
                        }
                        else if (ModelSerialNumberSource == xSAModelSerNumSource.OperatingSystem && value != XsaConfiguration.Instance.HostIdModel)
                        {

                            RegAndConfigHelper.PostDebugWarning(this.GetType().Name, false, string.Format("ModelSerialNumberSource == Instrument forces model number to Host ID's '{0}'", XsaConfiguration.Instance.HostIdModel), RegAndConfigHelper.PostInstErrorEnum.NoError);
                            // The forced value goes to _modelSerNum, not _hostId, and the method
                            // returns. The stored model number and the dirty flag are unchanged.
                            _modelSerNum.ModelNumber = XsaConfiguration.Instance.HostIdModel;
                            return;
                        }
                        else if (this.ProductFamily == XsaConfiguration.Instance.CurrentFamilyConfigName
                                 && this.ModelSerialNumberSource == xSAModelSerNumSource.Module
                                 && XsaConfiguration.Instance.CurrentProcessValid
                                 && value != XsaConfiguration.Instance.CurrentProcessConfig.HostIdModel)
                        {
                            RegAndConfigHelper.PostDebugWarning(this.GetType().Name, false, string.Format("ModelSerialNumberSource == Module forces model number to module's Host ID's '{0}'", XsaConfiguration.Instance.CurrentProcessConfig.HostIdModel), RegAndConfigHelper.PostInstErrorEnum.NoError);
                            _modelSerNum.ModelNumber = XsaConfiguration.Instance.CurrentProcessConfig.HostIdModel;
                            return;
                        }
                    }

                    // The comparison ignores case, so re-setting the same number in a different
                    // case changes nothing.
                    bool sameModelNumber = upperValue.Equals(_hostId.ModelNumber, StringComparison.InvariantCultureIgnoreCase);
                    if (!sameModelNumber)
                    {
                        _hostId.ModelNumber = upperValue;
                        _isDirty = true;
                    }

                    // The model name is re-derived from the stored number when the number changed,
                    // and always in service SCPI mode. In that mode it can overwrite the name
                    // without marking the configuration dirty.
                    if (XsaConfiguration.IsServiceScpi || !sameModelNumber)
                    {
                        _hostId.ModelName = ProductNames.GetModelNameFromModelNumber(_hostId.ModelNumber, RegAndConfigHelper.OnProductNameValueAccessError);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the serial number on the instrument rear panel.
        /// </summary>
        /// <value>
        /// Examples: "NK00001234" and "US52090007".
        /// </value>
        public string SerialNumber
        {
            get
            {
                String modelserialnumber = String.Empty;
                // Same resolution order as ModelNumber, but the operating-system and module
                // branches read HostIdSerialNumber.
                if (XsaConfiguration.IsServiceScpi && !string.IsNullOrEmpty(_hostId.SerialNumber))
                {
                    modelserialnumber = _hostId.SerialNumber;
                }
                else if (!XsaConfiguration.Instance.InitializedSecureStorage)
                {
                    modelserialnumber = _hostId.SerialNumber;
                }
                else switch (this.ModelSerialNumberSource)
                {
                    case xSAModelSerNumSource.Instrument:
                        {
                            modelserialnumber = _hostId.SerialNumber;
                            break;
                        }

                    case xSAModelSerNumSource.OperatingSystem:
                        {
                            modelserialnumber = XsaConfiguration.Instance.HostIdSerialNumber;
                            break;
                        }

                    case xSAModelSerNumSource.Module:
                        {
                            // If the current config matches the family config, go with that
                            if (XsaConfiguration.Instance.CurrentProcessValid &&
                                XsaConfiguration.Instance.CurrentProcessConfig.ProductFamily == ProductFamily)
                            {
                                modelserialnumber = XsaConfiguration.Instance.CurrentProcessConfig.HostIdSerialNumber;
                            }
                            else
                            {
                                foreach (ProcessConfiguration config in XsaConfiguration.Instance.Configs.Values)
                                {
                                    if (config.ProductFamily == this.ProductFamily)
                                    {
                                        modelserialnumber = config.HostIdSerialNumber;
                                        break;
                                    }
                                }

                                // Unlike the model getters, this has no family-specific values and
                                // no warning. It goes straight to the default configuration's
                                // serial or _defaultModularModSerNum's not-applicable marker.
                                if (string.IsNullOrEmpty(modelserialnumber))
                                {
                                    // ensure that the serial number will not default to blank.
                                    if (!string.IsNullOrEmpty(XsaConfiguration.Instance.DefaultConfigName)
                                            && XsaConfiguration.Instance.Configs.ContainsKey(XsaConfiguration.Instance.DefaultConfigName))
                                        modelserialnumber = XsaConfiguration.Instance.Configs[XsaConfiguration.Instance.DefaultConfigName].HostIdSerialNumber;
                                    else
                                        modelserialnumber = _defaultModularModSerNum.SerialNumber;
                                }
                            }
                            break;
                        }
                }

                // This runs after every branch, so null becomes an empty string.
                if (string.IsNullOrEmpty(modelserialnumber))
                {
                    modelserialnumber = string.Empty;
                }
                return modelserialnumber;
            }
            internal set
            {
                lock (_stateLock)
                {
                    if (!XsaConfiguration.IsServiceScpi)
                    {
                        // Nothing can be checked or stored until SecureStorage is initialized
                        if (!XsaConfiguration.Instance.IsSecureStorageInitialized)
                        {
                            return;
                        }

                        // When immutable, only the global serial number passes; it then falls
                        // through to validation and storage.
                        if (!IsMutableModelSerialNumber && value != XsaConfiguration.Instance.SerialNumber)
                        {
                            RegAndConfigHelper.PostDebugWarning(this.GetType().Name, false, string.Format("{0} is fixed for Host ID '{1}'", XsaConfiguration.Instance.SerialNumber, XsaConfiguration.Instance.HostId), RegAndConfigHelper.PostInstErrorEnum.NoError);
                            return;
                        }
                        else if (ModelSerialNumberSource == xSAModelSerNumSource.OperatingSystem
                                 && value != XsaConfiguration.Instance.HostIdSerialNumber)
                        {
                            RegAndConfigHelper.PostDebugWarning(this.GetType().Name, false, string.Format("ModelSerialNumberSource == Instrument forces serial number to Host ID's '{0}'", _hostId.SerialNumber), RegAndConfigHelper.PostInstErrorEnum.NoError);
                            // As in ModelNumber, the forced serial number goes to _modelSerNum,
                            // and _hostId stays unchanged.
                            _modelSerNum.SerialNumber = XsaConfiguration.Instance.HostIdSerialNumber;
                            return;
                        }
                        else if (this.ModelSerialNumberSource == xSAModelSerNumSource.Module
                                 && XsaConfiguration.Instance.CurrentProcessValid
                                 && value != XsaConfiguration.Instance.CurrentProcessConfig.HostIdSerialNumber)
                        {
                            RegAndConfigHelper.PostDebugWarning(this.GetType().Name, false, string.Format("ModelSerialNumberSource == Module forces serial number to module's Host ID's '{0}'", XsaConfiguration.Instance.CurrentProcessConfig.HostIdSerialNumber), RegAndConfigHelper.PostInstErrorEnum.NoError);
                            _modelSerNum.SerialNumber = XsaConfiguration.Instance.CurrentProcessConfig.HostIdSerialNumber;
                            return;
                        }
                    }

                    // An invalid serial number is replaced by the stored one, so the equality
                    // check below returns silently. Example: an input rejected by
                    // ValidSerialNumber leaves _hostId.SerialNumber and the dirty flag as they
                    // were.
                    string verifiedSerial = XsaConfiguration.Instance.ValidSerialNumber(value, false) ? value : _hostId.SerialNumber;
                    if (verifiedSerial == _hostId.SerialNumber)
                    {
                        return;
                    }

                    _hostId.SerialNumber = verifiedSerial;
                    _isDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets the product family for this configuration
        /// </summary>
        public ProductFamilyEnum ProductFamily
        {
            // Read-only here. Only the constructors and ParseXML assign the family.
            get { return _prodFamily; }
        }

        /// <summary>
        /// Gets or sets where the instrument model and serial number should be acquired
        /// </summary>
        /// <remarks>OS refers to either an OS file, or an OS-persisted method such as the registry</remarks>
        /// <value>The access.</value>
        public xSAModelSerNumSource ModelSerialNumberSource
        {
            get
            {
                // Resolution order: service SCPI mode or Shasta always gives Instrument, then a
                // standalone app or an immutable configuration gives OperatingSystem, and only
                // otherwise the stored field. Example: a platform environment, mutable, with
                // Module stored, reports Module.
                return XsaConfiguration.IsServiceScpi || ProductFamily == ProductFamilyEnum.Shasta
                    ? xSAModelSerNumSource.Instrument 
                    : (_standaloneApp || !IsMutableModelSerialNumber) ? xSAModelSerNumSource.OperatingSystem : _modelSerialNumSource;
            }
            internal set
            {
                // When immutable, any non-OperatingSystem request is replaced by OperatingSystem
                // in the field without setting the dirty flag, and the method returns.
                if (!IsMutableModelSerialNumber && value != xSAModelSerNumSource.OperatingSystem)
                {
                    RegAndConfigHelper.PostDebugWarning(this.GetType().Name + ".ModelSerialNumberSource", false, string.Format("{0} must use the instrument's Host ID", _hostId.ModelNumber), RegAndConfigHelper.PostInstErrorEnum.NoError);
                    _modelSerialNumSource = xSAModelSerNumSource.OperatingSystem;
                    return;
                }
                else if(ProductNames.IsValidModelNumber(_hostId.ModelNumber) 
                         && false == ProductNames.HasModuleHostID(_hostId.ModelNumber)
                         && value == xSAModelSerNumSource.Module)
                {
                    RegAndConfigHelper.PostDebugWarning(this.GetType().Name + ".ModelSerialNumberSource", false, string.Format("{0} does not suppport having Module Host IDs", _hostId.ModelNumber), RegAndConfigHelper.PostInstErrorEnum.NoError);
                    return;
                }

                // A standalone app, or an immutable configuration, always stores OperatingSystem
                // whatever was requested. Dirty is set only when the stored value changes.
                xSAModelSerNumSource newVal = (IsMutableModelSerialNumber && !_standaloneApp) ? value : xSAModelSerNumSource.OperatingSystem;
                if (_modelSerialNumSource != newVal)
                {
                    _modelSerialNumSource = newVal;
                    _isDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets this runtime's physics implementation.
        /// </summary>
        public PhysicsImplementationEnum PhysicsImplementation
        {
            get
            {
                // Returns the stored value. ParseXML leaves it at ProductSpecific unless PhysImpl
                // named a valid member.
                return _physicsImplementation;
            }
            internal set
            {
                lock (_stateLock)
                {
                    // Setting the same value returns early, so the dirty flag changes only on a
                    // real change.
                    if (_physicsImplementation == value)
                    {
                        return;
                    }
                    _physicsImplementation = value;
                    _isDirty = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether serial number is supported by this runtime.
        /// </summary>
        public bool UsesSerialNumber
        {
            get
            {
                return _usesSerialNumber;
            }
            internal set
            {
                // Only UXA, EXA_Legacy and Smithfield can be set to false, and only while mutable.
                // Every other case forces true with a warning and sets dirty if the value was
                // false.
                switch (_prodFamily)
                {
                    case ProductFamilyEnum.UXA:
                    case ProductFamilyEnum.EXA_Legacy:
                    case ProductFamilyEnum.Smithfield:
                        if (!IsMutableModelSerialNumber)
                        {
                            RegAndConfigHelper.PostDebugWarning(this.GetType().Name, false, string.Format("UsesSerialNumber must be true for immutable model '{0}'", this.ModelNumber), RegAndConfigHelper.PostInstErrorEnum.NoError);
                            // Dirty only when the stored value was false, since forcing true over
                            // true changes nothing.
                            if(!_usesSerialNumber)
                            {
                                _isDirty = true;
                            }
                            _usesSerialNumber = true;
                            return;
                        }
                        else
                        {
                            if (_usesSerialNumber != value)
                            {
                                _isDirty = true;
                            }
                            _usesSerialNumber = value;
                        }
                        break;
                    default:
                        {
                            // This warning is posted for every other family, even when the caller
                            // passes true.
                            RegAndConfigHelper.PostDebugWarning(this.GetType().Name, false, string.Format("UsesSerialNumber must be true for product family '{0}'", this._prodFamily), RegAndConfigHelper.PostInstErrorEnum.NoError);
                            if (!_usesSerialNumber)
                            {
                                _isDirty = true;
                            }
                            _usesSerialNumber = true;
                            return;
                        }
                }
            }
        }
        #endregion
        #region ** Declare string builder object for outputting as string **

        /// <summary>
        /// Outputs this <see cref="FamilyConfiguration"/> as a <see cref="System.String"/>.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            // Reports the stored fields, not the resolved getters. ModelSerialNumberSource here is
            // the field, which may differ from the property, and the model and serial number are
            // not included.
            StringBuilder sBuilder = new StringBuilder();

            sBuilder.Append(_prodFamily.ToString());
            sBuilder.AppendFormat(", UseHIDSerNumber={0}", _useHIDSerNumber.ToString());
            sBuilder.AppendFormat(", UseSerNumber={0}", _usesSerialNumber.ToString());
            sBuilder.AppendFormat(", PhysicsImplementation={0}", _physicsImplementation);
            sBuilder.AppendFormat(", ModelSerialNumberSource={0}", _modelSerialNumSource.ToString());

            return sBuilder.ToString();
        }
        #endregion
    }
}
