/*
 * Holds an instrument host's model number, model name and serial number, reads and writes them as
 * XML attributes, and exposes them as a comma-joined host id. Getters return empty strings while
 * the identity is disabled, but IsValid, ToString, WriteXML with force, and both Copy overloads
 * read the raw fields. The model name is tied to the model number: setting the number re-derives
 * the name through ProductNames unless the current name may stay. A name is accepted only when
 * ProductNames.IsMutableModelName allows it and any reservation matches the current number.
 * ParseModelNum therefore sets the number before it reads the name attribute.
 */
using System;
using System.Text;
using System.Xml;
using System.Linq;
using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    internal class  XsaHostId
    {
        // These strings are defined as constants in 
        // common\PDCApp\scpimodules\INSTCONF\X_InstrCfgAgent\cpp_XInstrCfgService\XInstrCfgService.h
        internal const string Attr_modelName = "ModelName";
        internal const string Attr_modelNumber = "ModelNum";
        internal const string Attr_serialNumber = "SerNum";

        /// <summary>
        /// When false, the public getters hide the stored values, and a missing attribute is not
        /// reported as an error while parsing.
        /// </summary>
        private bool _enabled;
        private string _modelNum;
        private string _modelName;
        private string _serialNumber;

        public XsaHostId(bool enabled = true, string modelNum = "", string serNum = "", string modelName = "")
        {
            _enabled = enabled;
            _modelName = modelName;
            _modelNum = modelNum;
            _serialNumber = serNum;
        }

        public string HostId 
        { 
            // For example, model "N9020A" and serial "MY123" give "N9020A,MY123".
            get
            {
                if (!_enabled)
                    return String.Empty;
                else
                    return _modelNum + "," + _serialNumber;  // Format originaly defined by Socket SCPI IDN?
            }
            internal set
            {
                // Commas and spaces both separate, and empty pieces are dropped, so "N9020A,
                // MY123" yields two parts. "N9020A MY 123" yields three and is ignored.
                string[] parts = value.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                    return;

                string newModelNum = parts[0];
                string newSerNum = parts[1];
                if (String.IsNullOrEmpty(newModelNum) || String.IsNullOrEmpty(newSerNum))
                    return;

                // A "0" in either part leaves both stored values unchanged.
                if (newModelNum == "0" || newSerNum == "0")   // host factory default, don't use
                    return;

                // assure changes are noted in trace
                StringBuilder changeMsg = new StringBuilder();
                if (_modelNum != newModelNum)
                {
                    changeMsg.AppendFormat("model from '{0}' to '{1}'", _modelNum, newModelNum);
                    // This goes through the ModelNumber setter rather than the field, so the model
                    // name is re-derived along with the number.
                    ModelNumber = newModelNum;
                }
                if (_serialNumber != newSerNum)
                {
                    if (changeMsg.Length > 0)
                        changeMsg.Append(", ");
                    changeMsg.AppendFormat("serial number from '{0}' to '{1}'", _serialNumber, newSerNum);
                    // The serial number is assigned directly because no other value depends on it.
                    _serialNumber = newSerNum;
                }

                // A trace line is reported only when something actually changed. If both parts
                // match the stored values, nothing is reported.
                if (changeMsg.Length > 0)
                    RegAndConfigHelper.ReportDebugStatus(this.GetType().Name + ".HostID", "Changing " + changeMsg.ToString());
            }
        }
        public bool Enabled
        {
            get { return _enabled; }
            internal set { _enabled = value; }
        }
        public string ModelNumber
        {
            get
            {
                if (!_enabled)
                    return String.Empty;
                else
                    return _modelNum;
            }
            // The value is stored even when it is empty. The branches below only decide what
            // happens to _modelName.
            internal set
            {
                _modelNum = value;
                if (String.IsNullOrEmpty(_modelNum))
                {
                    _modelName = String.Empty;

                }
                else if (!ProductNames.IsMutableModelName(_modelNum)
                    || String.IsNullOrEmpty(_modelName)
                    || !ValidateModelNameForNumber(_modelName, true))
                {
                    // only allow edits for numbers that can change, and for number/name combos that are valid
                    _modelName = ProductNames.GetModelNameFromModelNumber(_modelNum, RegAndConfigHelper.OnProductNameValueAccessError);    // if same value, will not put anything in trace
                }
                // else keep what is already in _modelName
            }
        }
        public string ModelName 
        {
            get
            {
                // check HostId in case it was updated and we never checked for valid model/serial
                if (_enabled)
                {
                    // A name is looked up only when a number exists and the name is empty. A
                    // lookup result is cached in _modelName.
                    if (!String.IsNullOrEmpty(_modelNum) && String.IsNullOrEmpty(_modelName))    // try lazy loading
                        _modelName = ProductNames.GetModelNameFromModelNumber(_modelNum, RegAndConfigHelper.OnProductNameValueAccessError);
                    return _modelName;
                }
                else
                    return String.Empty;
            }
            internal set
            {
                // silently succeed or fail as seemed to make sense, but do NOT
                // trace and put up a Program Exception - which happened
                if (!ProductNames.IsMutableModelName(_modelNum))
                    return;     // only names that can change allowed

                // A failed check leaves the previous name in place without raising an error. A
                // reserved name is accepted only when it is reserved for the current _modelNum.
                if (!ValidateModelNameForNumber(value, false))  // these two must be in agreement
                    return;

                _modelName = value;
            }
        }
        public string SerialNumber 
        {
            get
            {
                if (!_enabled)
                    return String.Empty;

                return _serialNumber;
            }
            internal set
            {
                _serialNumber = value;
            }
        }

        /// <summary>
        /// This uses the raw fields, so a disabled host can still report true.
        /// </summary>
        public bool IsValid
        {
            // is this host identifiable enough to trust cal data for it
            get { return !String.IsNullOrEmpty(_serialNumber) && !String.IsNullOrEmpty(_modelNum) && !String.IsNullOrEmpty(_modelName); }
        }

        internal bool ParseSerNum(XmlNode xmlElement, string debugContext, bool mustContainSerNum = true)
        {
            // Xsa factories are deprecated - each PLUGINCFG should contain the HostID info it needs

            _serialNumber = String.Empty;
            XmlAttribute serNumProp = xmlElement.Attributes[Attr_serialNumber];
            if (serNumProp != null && !String.IsNullOrEmpty(serNumProp.Value))
                 _serialNumber = serNumProp.Value;
            else if (mustContainSerNum && _enabled)
            {
                RegAndConfigHelper.PostDebugError(this.GetType().Name + ".ParseConfigAttributes()", false,
                    string.Format("Required attribute {0} missing in {1}", Attr_serialNumber, debugContext), 
                    RegAndConfigHelper.PostInstErrorEnum.NoError);
                return false;
            }
            return true;
        }

        internal bool ParseModelNum(XmlNode xmlElement, string debugContext, bool mustContainModelNum = true) 
        {
            // Xsa factories are deprecated - each PLUGINCFG should contain the HostID info it needs

            _modelNum = String.Empty;
            // Both fields are reset so that values from an earlier parse cannot survive when the
            // attribute is absent.
            _modelName = String.Empty;
            XmlAttribute modelProp = xmlElement.Attributes[Attr_modelNumber];
            if (modelProp != null && !String.IsNullOrEmpty(modelProp.Value))
            {
                string loadValue = modelProp.Value;
                if (loadValue.Equals("M9000A", StringComparison.InvariantCultureIgnoreCase))
                {
                    RegAndConfigHelper.ReportDebugStatus(this.GetType().Name + ".ParseConfigAttributes()", 
                        String.Format("Re-mapping deprecated model '{0}' to '{1}'", loadValue, "M90XA"));
                    loadValue = "M90XA";
                }

                // Assigned through the property so the name is derived from the number before the
                // name attribute is considered.
                ModelNumber = loadValue;

                // may have old XSA value in model number, only M90x0A has extension 'name' attribute
                if (ProductNames.IsMutableModelName(_modelNum))
                {
                    // The name attribute is read only for numbers that allow a mutable name. It
                    // passes through the ModelName setter, so a reserved name for another number
                    // is rejected with a warning.
                    XmlAttribute modelNameProp = xmlElement.Attributes[Attr_modelName];
                    if (modelNameProp != null && !String.IsNullOrEmpty(modelNameProp.Value))
                        ModelName = modelNameProp.Value;
                }
            }
            else if (mustContainModelNum && _enabled)
            {
                RegAndConfigHelper.PostDebugError(this.GetType().Name + ".ParseConfigAttributes()", false,
                    string.Format("Required attribute {0} missing in {1}", Attr_modelNumber, debugContext), 
                    RegAndConfigHelper.PostInstErrorEnum.NoError);
                return false;
            }

            return true;
        }

        internal void WriteXML(XmlElement xmlElement, bool force = false)
        {
            // With force set, the raw values are written even for a disabled host. All three
            // attributes are written even when empty.
            if (!_enabled && !force)
                return;

            // Xsa factories are deprecated - targeting EnginFW use via FileLoad/FileSave and DFLT.pcg file

            xmlElement.SetAttribute(Attr_modelNumber, _modelNum);
            xmlElement.SetAttribute(Attr_serialNumber, _serialNumber);
            xmlElement.SetAttribute(Attr_modelName, _modelName);
        }

        // support methods
        private bool ValidateModelNameForNumber(string value, bool silent=false)
        {
            // Names that are not reserved always pass. A reserved name passes only if ProductNames
            // maps it back to the current _modelNum.
            if (ProductNames.IsReservedModelName(value))    // might be, so check
            {
                ProductNames.OnUnknownValueDelegate unknownValueHandler;
                // Silent mode uses a handler that ignores lookup errors, and it also skips the
                // warning below. ModelNumber's setter relies on this during re-derivation.
                if (silent)
                    unknownValueHandler = OnSilentProductNameValueAccessError;
                else
                    unknownValueHandler = RegAndConfigHelper.OnProductNameValueAccessError;         // throws

                string reservedFor = ProductNames.GetModelNumberFromModelName(value, unknownValueHandler);
                if (reservedFor != _modelNum)   // ok if match, else keep old name
                {
                    if (!silent)
                        RegAndConfigHelper.PostDebugWarning(this.GetType().Name, false, 
                            String.Format("{0} is reserved for model number {1}, cannot use it for {2}", value, reservedFor, _modelNum),
                            RegAndConfigHelper.PostInstErrorEnum.NoError);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// This handler takes the lookup error message and discards it.
        /// </summary>
        private void OnSilentProductNameValueAccessError(string unknownMsg)
        {
            // do nothing
        }
        public override string ToString()
        {
            // The model name is not included here.
            return string.Format("Model: '{0}', SerNum: '{1}', Enabled={2}", _modelNum, _serialNumber, _enabled?"Y":"N");
        }

        /// <summary>
        /// Fields are copied directly, so none of the property-setter validation or name derivation
        /// runs.
        /// </summary>
        internal void Copy(XsaHostId other)
        {
            _enabled = other._enabled;
            _modelName = other._modelName;
            _modelNum = other._modelNum;
            _serialNumber = other._serialNumber;
        }

        /// <summary>
        /// Values come straight from the interface, so a name that ModelName's setter would reject
        /// is still stored.
        /// </summary>
        internal void Copy(IxSAHostID other)
        {
            _enabled = other.HostIdEnabled;
            _modelName = other.ModelName;
            _modelNum = other.HostIdModel;
            _serialNumber = other.HostIdSerialNumber;
        }
    }
}
