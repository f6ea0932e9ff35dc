// Stand-in for Keysight.SA.InstConfInterfaces.ProductNames, which can't be had: a small product
// table holding the models, names and families that Xsa.InstConfiguration itself names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Keysight.SA.InstConfInterfaces
{
    public static class ProductNames
    {
        public delegate void OnUnknownValueDelegate(string unknownMsg);

        private class Product
        {
            public string ModelNumber, ModelName;
            public ProductFamilyEnum Family;
            public bool MultiInstance, ModuleHostId, MutableName;
        }

        private static readonly List<Product> Products = new List<Product>();

        private static readonly Dictionary<ProductFamilyEnum, string> ShortDescriptions = new Dictionary<ProductFamilyEnum, string>
        {
            { ProductFamilyEnum.CXA_x, "CXA-m" },
            { ProductFamilyEnum.FSx, "Modular" },
            { ProductFamilyEnum.XApp, "X-App" },
        };

        static ProductNames()
        {
            Add("N9010A", "EXA", ProductFamilyEnum.EXA);
            Add("N9020A", "MXA", ProductFamilyEnum.MXA);
            Add("N9030A", "PXA", ProductFamilyEnum.PXA);
            Add("M9290A", "CXA-m", ProductFamilyEnum.CXA_x).ModuleHostId = true;
            Add("M9420A", "VXT", ProductFamilyEnum.VXT).ModuleHostId = true;
            Add("M9XXXA", "X-App", ProductFamilyEnum.XApp).MutableName = true;
            Add("H90XA", "H90XA", ProductFamilyEnum.Handheld).MultiInstance = true;
            Product chassis = Add("M90XA", "X-Host", ProductFamilyEnum.FSx);
            chassis.MultiInstance = chassis.MutableName = true;
            Add("PCSERNO", "PC", ProductFamilyEnum.FSX_NoHW);
        }

        private static Product Add(string modelNumber, string modelName, ProductFamilyEnum family)
        {
            var product = new Product { ModelNumber = modelNumber, ModelName = modelName, Family = family };
            Products.Add(product);
            return product;
        }

        public static bool IsStandaloneApp { get; set; }

        private static Product ByNumber(string modelNumber)
        {
            return Products.FirstOrDefault(p => string.Equals(p.ModelNumber, modelNumber, StringComparison.OrdinalIgnoreCase));
        }

        private static Product ByNumber(string modelNumber, OnUnknownValueDelegate onUnknown)
        {
            Product product = ByNumber(modelNumber);
            if (product == null && onUnknown != null)
                onUnknown(string.Format("Unknown model number '{0}'", modelNumber));
            return product;
        }

        private static Product ByFamily(ProductFamilyEnum family, OnUnknownValueDelegate onUnknown)
        {
            Product product = Products.FirstOrDefault(p => p.Family == family);
            if (product == null && onUnknown != null)
                onUnknown(string.Format("No model known for product family '{0}'", family));
            return product;
        }

        public static void AddEntry(string modelNumber, string modelName, string description, string family)
        {
            Product old = ByNumber(modelNumber);
            Product product = Add(modelNumber, modelName, (ProductFamilyEnum)Enum.Parse(typeof(ProductFamilyEnum), family, true));
            if (old != null)
            {
                product.MultiInstance = old.MultiInstance;
                product.ModuleHostId = old.ModuleHostId;
                product.MutableName = old.MutableName;
                Products.Remove(old);
            }
        }

        public static bool IsValidModelNumber(string modelNumber)
        {
            return ByNumber(modelNumber) != null;
        }

        public static string GetModelNameFromModelNumber(string modelNumber, OnUnknownValueDelegate onUnknown)
        {
            Product product = ByNumber(modelNumber, onUnknown);
            return product == null ? string.Empty : product.ModelName;
        }

        public static string GetModelNumberFromModelName(string modelName, OnUnknownValueDelegate onUnknown)
        {
            Product product = Products.FirstOrDefault(p => string.Equals(p.ModelName, modelName, StringComparison.OrdinalIgnoreCase));
            if (product == null && onUnknown != null)
                onUnknown(string.Format("Unknown model name '{0}'", modelName));
            return product == null ? string.Empty : product.ModelNumber;
        }

        public static ProductFamilyEnum GetProductFamilyFromModelNumber(string modelNumber, OnUnknownValueDelegate onUnknown)
        {
            Product product = ByNumber(modelNumber, onUnknown);
            return product == null ? ProductFamilyEnum.UnsupportedProduct : product.Family;
        }

        public static string GetProductFamilyShortDescription(ProductFamilyEnum family, OnUnknownValueDelegate onUnknown)
        {
            string description;
            return ShortDescriptions.TryGetValue(family, out description) ? description : family.ToString();
        }

        public static string GetProductFamilyDefaultModelNumber(ProductFamilyEnum family, OnUnknownValueDelegate onUnknown)
        {
            Product product = ByFamily(family, onUnknown);
            return product == null ? string.Empty : product.ModelNumber;
        }

        public static string GetProductFamilyDefaultPhysicsConfigName(ProductFamilyEnum family, OnUnknownValueDelegate onUnknown)
        {
            return family == ProductFamilyEnum.Kiev ? "Kiev" : "Genova";
        }

        public static xSAModelSerNumSource GetProductFamilyDefaultxSAModelSerNumSource(ProductFamilyEnum family, OnUnknownValueDelegate onUnknown)
        {
            Product product = ByFamily(family, onUnknown);
            return product != null && product.ModuleHostId ? xSAModelSerNumSource.Module : xSAModelSerNumSource.Instrument;
        }

        public static bool ProductFamilyHasAttribute(ProductFamilyEnum family, XFamilyUsage usage)
        {
            switch (usage)
            {
                case XFamilyUsage.ModuleWithProcessSettings:
                    return Products.Any(p => p.Family == family && p.ModuleHostId);
                case XFamilyUsage.SingleInstanceUsage:
                    return family == ProductFamilyEnum.FSX_NoHW;
                default:
                    return false;
            }
        }

        public static bool AllowsMultipleInstances(string modelNumber)
        {
            Product product = ByNumber(modelNumber);
            return product != null && product.MultiInstance;
        }

        public static bool HasModuleHostID(string modelNumber)
        {
            Product product = ByNumber(modelNumber);
            return product != null && product.ModuleHostId;
        }

        public static bool IsMutableModelName(string modelNumber)
        {
            Product product = ByNumber(modelNumber);
            return product != null && product.MutableName;
        }

        /// <summary>A name is reserved when it belongs to a model whose name can't change.</summary>
        public static bool IsReservedModelName(string modelName)
        {
            return Products.Any(p => !p.MutableName && string.Equals(p.ModelName, modelName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Every model in this table is sold under one company name, so there is nothing to switch.</summary>
        public static void SetCompanyNameForModelNumber(string modelNumber)
        {
        }
    }
}
