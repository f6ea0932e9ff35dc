/*
 * Exposes a family configuration through the maintenance, family and host-ID interfaces by
 * forwarding each property to one wrapped FamilyConfiguration instance. No copy is kept here, so
 * every setter changes the wrapped object directly, and other holders of that object see the
 * change at once. Model number, serial number, product family, physics implementation, mutability
 * and serial-number source can only be read through this class. The host ID, its enabled flag,
 * model and serial number, the model name and serial-number use can also be set.
 */
using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Maintenance access to a family configuration.
    /// </summary>
    internal class FamilyConfigMaintenance : IFamilyConfigMaintenance, IxSAFamilyConfiguration, IxSAHostID
    {
        /// <summary>
        /// The only state this class holds. Every member reads or writes through it, so it must be
        /// non-null before any property is used.
        /// </summary>
        private FamilyConfiguration _familyConfig;

        internal FamilyConfigMaintenance(IxSAFamilyConfiguration familyConfig)
        {
            // The 'as' cast leaves the field null when the argument is some other
            // IxSAFamilyConfiguration implementation. Every property then throws on first use.
            _familyConfig = familyConfig as FamilyConfiguration;
        }

        internal FamilyConfigMaintenance(FamilyConfiguration familyConfig)
        {
            _familyConfig = familyConfig;
        }

        /// <inheritdoc />
        public string HostId
        {
            get
            {
                return _familyConfig.HostId;
            }
            set
            {
                _familyConfig.HostId = value;
            }
        }

        /// <inheritdoc />
        public bool HostIdEnabled
        {
            get
            {
                return _familyConfig.HostIdEnabled;
            }
            set
            {
                _familyConfig.HostIdEnabled = value;
            }
        }

        /// <inheritdoc />
        public string HostIdModel
        {
            get
            {
                return _familyConfig.HostIdModel;
            }
            set
            {
                _familyConfig.HostIdModel = value;
            }
        }

        /// <inheritdoc />
        public string HostIdSerialNumber
        {
            get
            {
                return _familyConfig.HostIdSerialNumber;
            }
            set
            {
                _familyConfig.HostIdSerialNumber = value;
            }
        }

        /// <inheritdoc />
        public string ModelName
        {
            get { return _familyConfig.ModelName; }
            set { _familyConfig.ModelName = value; }
        }

        /// <inheritdoc />
        public string ModelNumber
        {
            get { return _familyConfig.ModelNumber; }
        }

        /// <inheritdoc />
        public string SerialNumber
        {
            get { return _familyConfig.SerialNumber; }
        }

        /// <inheritdoc />
        public ProductFamilyEnum ProductFamily
        {
            get { return _familyConfig.ProductFamily; }
        }

        /// <inheritdoc />
        public bool UsesSerialNumber
        {
            get { return _familyConfig.UsesSerialNumber; }
            set { _familyConfig.UsesSerialNumber = value; }
        }

        /// <inheritdoc />
        public PhysicsImplementationEnum PhysicsImplementation
        {
            get { return _familyConfig.PhysicsImplementation; }
        }

        /// <inheritdoc />
        public bool IsMutableModelSerialNumber
        {
            get { return _familyConfig.IsMutableModelSerialNumber; }
        }

        /// <inheritdoc />
        public xSAModelSerNumSource ModelSerialNumberSource
        {
            get { return _familyConfig.ModelSerialNumberSource; }
        }
    }
}
