using System;
using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Define a structure that is used to distinguish config file sections.
    /// </summary>
    /// <remarks>
    /// <para>Initial implementation is designed around the two sections of
    /// config file: a system section and families. But the technique would
    /// support other types of sections too.</para>
    /// 
    /// <para>The KEY used for the sorted dictionary is this class, which
    /// implements the IComparable interface so we can indicate how
    /// entries are sorted. We then keep the information together with
    /// the appropriate representation of the section key.</para>
    /// </remarks>
    public class FileSectionKey : IComparable<FileSectionKey>
    {
        /// <summary> Resolved product family enumeration. </summary>
        public ProductFamilyEnum ProductFamily { get; private set; }

        /// <summary> TRUE indicates that this is a system section (not a product family). </summary>
        public bool IsSystem { get; private set; }

        /// <summary> Special static key for system sections (cached for performance). </summary>
        public static readonly FileSectionKey SystemKey = new FileSectionKey();

        /// <summary>
        /// Constructor used for the system key.
        /// </summary>
        public FileSectionKey()
            : this(true, ProductFamilyEnum.UnknownApp)
        {
        }
        
        /// <summary>
        /// Constructor used for family sections.
        /// </summary>
        /// <param name="prodFamily">The specific product family that the file will contain.</param>
        public FileSectionKey(ProductFamilyEnum prodFamily)
            : this(false, prodFamily)
        {
        }
        
        /// <summary>
        /// Private constructor used to initialize the constant key member variables.
        /// </summary>
        /// <param name="isSystem">True = system file.</param>
        /// <param name="prodFamily">Specific product family.</param>
        private FileSectionKey(bool isSystem, ProductFamilyEnum prodFamily)
        {
            this.ProductFamily = prodFamily;
            this.IsSystem = isSystem;
        }

        /// <inheritdoc />
        public int CompareTo(FileSectionKey other)
        {
            // System key always sorts first
            int result = 0;
            // The system key sorts before every family key regardless of ProductFamily. other must
            // not be null, because its IsSystem is read unguarded.
            if (this.IsSystem && !other.IsSystem)
            {
                result = -1;
            }
            else if (!this.IsSystem && other.IsSystem)
            {
                result = +1;
            }

            // didn't have the same root type (system or family) so stop now.
            if (result != 0)
            {
                return result;
            }

            // otherwise, sort based on families
            result = this.ProductFamily.CompareTo(other.ProductFamily);

            // Reached only when both keys are system or both are families. Two system keys compare
            // equal, since both carry UnknownApp.
            return result;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Keys equal under CompareTo get the same hash: system keys all hash to -1, and family
            // keys hash to their enum's integer value.
            return (IsSystem) ? -1 : (int)ProductFamily;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            // Also rejects null, so CompareTo never sees a null argument from here.
            if (!(obj is FileSectionKey))
            {
                return false;
            }

            FileSectionKey that = obj as FileSectionKey;
            // Equality follows the sort order, so a new FileSectionKey() equals SystemKey and
            // matches it in both sorted and hashed collections.
            return (this.CompareTo(that) == 0);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Gives "System" for system keys, otherwise the enum member name.
            return (this.IsSystem) ? "System" : this.ProductFamily.ToString();
        }
    }
}
