using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.SA.InstConfInterfaces;
using System.IO;
using System.Text;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Use to track configuration for a set of related config files.
    /// </summary>
    /// <remarks>
    /// <para>X-Series has a system configuration file and several models that
    /// have a family configuration file as well. This class directs access to
    /// the configuration data from the code.</para>
    /// </remarks>
    public class FileMap
    {
        /// <summary> Dictionary of all the supported product families
        /// and the strings used for configuration file prefixes.
        /// </summary>
        /// <remarks>
        /// <para>The prefixes are the same as the product name strings
        /// used for the DISPlay:TEXT:INFO "product" values.
        /// </para>
        /// </remarks>
        public static readonly SortedList<ProductFamilyEnum, string> SupportedConfigFilePrefixes =
            new SortedList<ProductFamilyEnum, string>();

        /// <summary>
        /// Table of product families and the original minimum versions
        /// for reading/writing their family config files.
        /// </summary>
        private static SortedDictionary<FileSectionKey, int> MinimumVersionTable =
            new SortedDictionary<FileSectionKey, int>();

        /// <summary>
        /// Runs once per process before any FileMap is used. The explicit family rows must be added
        /// before the loop, because the loop only fills keys that are still missing and
        /// SortedDictionary.Add throws on a duplicate key.
        /// </summary>
        static FileMap()
        {
            //The HostId support needs the version set to 1 since defaults were missing
            MinimumVersionTable.Add(FileSectionKey.SystemKey, XsaConfigConstants.Ver_SingleFile);
            // These families start at the per-family file version. Every other family gets the
            // single-file minimum from the loop below.
            MinimumVersionTable.Add(new FileSectionKey(ProductFamilyEnum.PXA), XsaConfigConstants.Ver_ByFamily);
            MinimumVersionTable.Add(new FileSectionKey(ProductFamilyEnum.EXA), XsaConfigConstants.Ver_ByFamily);
            MinimumVersionTable.Add(new FileSectionKey(ProductFamilyEnum.MXA), XsaConfigConstants.Ver_ByFamily);

            // Every enum value gets both a minimum version and a prefix, including the values that
            // map to an empty prefix. This lets the indexers in MakeFamilyFilename and
            // ValidateVersions succeed for any defined family; a cast of an undefined value would
            // throw KeyNotFoundException there.
            foreach (ProductFamilyEnum family in Enum.GetValues(typeof(ProductFamilyEnum)))
            {
                FileSectionKey sectionKey = new FileSectionKey(family);
                if (!MinimumVersionTable.ContainsKey(sectionKey))
                {
                    MinimumVersionTable.Add(sectionKey, XsaConfigConstants.Ver_SingleFile);
                }

                SupportedConfigFilePrefixes.Add(family, GetProductFamilyPrefix(family));
            }
        }

        /// <summary>
        /// Cannot be an extension method. Contains "just" a call to
        /// the existing method in ProductNames class that converts from
        /// an enumeration to a display string (e.g. "PXA"). 
        /// </summary>
        /// <param name="value">Product family enum value to retrieve.</param>
        /// <returns>String representing the enumeration value.</returns>
        /// <remarks>
        /// <para>Will return an empty string for UnknownApp, UndefinedProduct
        /// or UnsupportedProduct.
        /// </para>
        /// <para>
        /// Uses the ProductNames.GetProductFamilyShortDescription method to
        /// retrieve the string for other products.
        /// </para>
        /// </remarks>
        private static string GetProductFamilyPrefix(ProductFamilyEnum value)
        {
            // An empty prefix makes MakeFamilyFilename return the base name, so these families
            // resolve to the system file rather than a file of their own.
            switch (value)
            {
                case ProductFamilyEnum.UnknownApp:
                case ProductFamilyEnum.UndefinedProduct:
                case ProductFamilyEnum.UnsupportedProduct:
                    return string.Empty;

                default:
                    // Spaces become underscores so the prefix can be used in a file name, e.g. a
                    // description "X Y" gives the prefix "X_Y".
                    return ProductNames.GetProductFamilyShortDescription(
                        value, RegAndConfigHelper.OnProductNameValueAccessError)
                            .Replace(" ", "_");
            }
        }

        /// <summary> Map for filenames and entries that they contain. </summary>
        private Dictionary<string, FileMapEntry> _filesByName = new Dictionary<string, FileMapEntry>();

        /// <summary> Map for section entries and the files containing them. </summary>
        private SortedDictionary<FileSectionKey, FileMapEntry> _filesBySection = new SortedDictionary<FileSectionKey, FileMapEntry>();

        /// <summary>
        /// Create a file map to track a set of family-related configuration files.
        /// </summary>
        /// <param name="systemFilename">Base/system configuration filename.</param>
        public FileMap(string systemFilename)
        {
            // With an empty folder, Path.Combine keeps systemFilename as given and GetFullPath
            // resolves it against the current directory. The entry's folder therefore comes from
            // the system file's own path.
            FileMapEntry systemFile = new FileMapEntry(string.Empty, systemFilename);
            FileSectionKey sysKey = FileSectionKey.SystemKey;

            // add to lists for future references
            systemFile.SectionList.Add(sysKey, sysKey);

            // Folder must be set before any Add or FindFamilyFile call, since every family entry
            // created later is placed in this folder.
            Folder = systemFile.Folder;

            // The key is the upper-cased name without its folder, so a name that differs only in
            // case or path resolves to this same entry.
            _filesByName.Add(MakeFilenameKey(systemFile.Filename), systemFile);
            _filesBySection.Add(sysKey, systemFile);
        }

        /// <summary> List of files that have been loaded/defined. </summary>
        public IEnumerable<FileMapEntry> LoadedFiles
        {
            // Returns a copy so callers can keep enumerating while RemapSections or Add changes
            // the underlying dictionary.
            get { return _filesByName.Values.ToArray(); }
        }

        /// <summary> List of all potential configuration sections this
        /// configuration file could be used to override. </summary>
        public IEnumerable<FileMapEntry> PotentialFiles
        {
            get
            {
                // Order of the result is: the system file first, then the other loaded files, then
                // one candidate per supported family. fileSet holds normalized keys so no name
                // appears twice.
                List<FileMapEntry> fileList = new List<FileMapEntry>();
                SortedDictionary<string, string> fileSet = new SortedDictionary<string, string>();
                FileMapEntry systemFile = FindSystemFile();

                fileList.Add(systemFile);
                fileSet.Add(MakeFilenameKey(systemFile.Filename), systemFile.Filename);

                // first add the ones we've loaded before
                foreach (FileMapEntry entry in _filesByName.Values)
                {
                    if (entry.Filename != systemFile.Filename)
                    {
                        fileList.Add(entry);
                        fileSet.Add(MakeFilenameKey(entry.Filename), entry.Filename);
                    }
                }

                // then add all the products to ensure that anything that had an override before first
                foreach (KeyValuePair<ProductFamilyEnum, string> supportedProduct in SupportedConfigFilePrefixes)
                {
                    // Candidate entries are not added to the map; only Add or FindFamilyFile start
                    // tracking a file.
                    FileMapEntry potentialEntry = new FileMapEntry(
                        Folder, MakeFamilyFilename(systemFile.Filename, supportedProduct.Key));

                    string potentialKey = MakeFilenameKey(potentialEntry.Filename);

                    // A family with an empty prefix produces the system file name, which is
                    // already in the set and so is skipped.
                    if (!fileSet.ContainsKey(potentialKey))
                    {
                        fileList.Add(potentialEntry);
                        fileSet.Add(potentialKey, potentialEntry.Filename);
                    }
                }

                return fileList;
            }
        }

        /// <summary>
        /// Locate the System file configuration entry.
        /// </summary>
        /// <returns>The map entry for the system file.</returns>
        public FileMapEntry FindSystemFile()
        {
            return _filesBySection[FileSectionKey.SystemKey];
        }

        /// <summary>
        /// Retrieve the <see cref="FileMapEntry"/> that contains
        /// the section for the indicated <see cref="ProductFamilyEnum"/>.
        /// </summary>
        /// <param name="family">The family to search for.</param>
        /// <returns>Returns the map entry or null if it isn't found
        /// and createAsNeeded is false.</returns>
        /// <param name="createAsNeeded">If true, create these entries.</param>
        /// <remarks>
        /// The entry in the file is created when the FileMapEntry instance
        /// is written if it doesn't already exist.
        /// </remarks>
        public FileMapEntry FindFamilyFile(ProductFamilyEnum family, bool createAsNeeded = false)
        {
            FileSectionKey familyKey = new FileSectionKey(family);

            if (_filesBySection.ContainsKey(familyKey))
            {
                return _filesBySection[familyKey];
            }

            if (!createAsNeeded)
            {
                return null;
            }

            // determine name and add it
            FileMapEntry systemFile = FindSystemFile();
            // The new file is named "<prefix>_<system name>". A family without a prefix gets the
            // system file name, so its section is attached to the existing system entry.
            return Add(family, MakeFamilyFilename(systemFile.Filename, family));
        }

        /// <summary> Add the product family to the indicated file. </summary>
        /// <param name="family">Family section to add/track.</param>
        /// <param name="file">File map entry to associate with the family.</param>
        /// <returns>Returns the map entry for the file and family association.</returns>
        public FileMapEntry Add(ProductFamilyEnum family, FileMapEntry file)
        {
            // Only the file name is used. The given entry's folder and version are ignored, and
            // the returned entry can be a different instance placed in this map's Folder.
            return Add(family, file.Filename);
        }

        /// <summary>
        /// Add a family and file entry to the file map.
        /// </summary>
        /// <param name="family">Family that has settings in this file.</param>
        /// <param name="familyFilename">Filename containing the family section.</param>
        /// <returns>The file map entry.</returns>
        public FileMapEntry Add(ProductFamilyEnum family, string familyFilename)
        {
            FileMapEntry entry;
            // Entries are shared by normalized name, so adding a second family to a known file
            // reuses that file's entry and version.
            string filenameKey = MakeFilenameKey(familyFilename);

            if (_filesByName.ContainsKey(filenameKey))
            {
                entry = _filesByName[filenameKey];
            }
            else // file doesn't exist yet
            {
                // A relative name resolves against the map's Folder; a rooted name keeps its own
                // directory.
                entry = new FileMapEntry(Folder, familyFilename);
                _filesByName.Add(filenameKey, entry);
            }

            // track the section-to-file information
            FileSectionKey sectionKey = new FileSectionKey(family);

            // The first file registered for a section stays mapped. A later Add for the same
            // family with another file does not move the mapping, though that file's SectionList
            // still gains the section below.
            if (!_filesBySection.ContainsKey(sectionKey))
            {
                _filesBySection.Add(sectionKey, entry);
            }

            if (!entry.SectionList.ContainsKey(sectionKey))
            {
                entry.SectionList.Add(sectionKey, sectionKey);
            }

            return entry;
        }

        /// <summary>
        /// Make an X-Series file name from the base name.
        /// </summary>
        /// <param name="baseFilename">Base file name.</param>
        /// <param name="family">Product family for file name.</param>
        /// <returns>Family-prefixed file name, or the base name if the family
        /// has no prefix.</returns>
        private string MakeFamilyFilename(string baseFilename, ProductFamilyEnum family)
        {
            // Every defined enum value has a row from the static constructor, so this only throws
            // for a value outside the enum.
            string familyPrefix = SupportedConfigFilePrefixes[family];

            if (string.IsNullOrEmpty(familyPrefix))
            {
                return baseFilename;
            }

            // Use the product friendly (technical) name to make file names
            // so we don't have duplicate files with different names.
            return familyPrefix + "_" + baseFilename;
        }

        /// <summary> Create a normalized file name key for the set. </summary>
        /// <param name="filename">Original file name.</param>
        /// <returns>Uppercase version of the file name (e.g. for use as key).</returns>
        private string MakeFilenameKey(string filename)
        {
            string key = string.Empty;

            try
            {
                // On failure, for example a null name, the key stays empty, so every name that
                // fails maps to the same key.
                key = Path.GetFileName(filename).ToUpperInvariant();
            }
            catch (Exception ex)
            {
                string debugMsg = string.Format("Error making key for '{0}'", filename);
                RegAndConfigHelper.PostDebugException(
                    GetType().Name + ".MakeFilenameKey",
                    false,
                    debugMsg,
                    ex);
            }

            return key;
        }

        /// <summary>
        /// Verify and make any changes to versions; remapping sections as
        /// needed to handle different versions for different file-based sections.
        /// </summary>
        /// <returns>True if changes were made; false if no changes needed/made.</returns>
        /// <remarks>
        /// <para>This is a routine that should be called whenever the configuration
        /// file has been loaded and the application is ready to make changes to
        /// the configuration file(s), keeping those with out-of-sync versions
        /// together. This is especially useful when a newer application instance
        /// saves the configuration file; all sections are expecting the latest
        /// version, even if that section was the only one to change from a previous
        /// version.</para>
        /// </remarks>
        public bool ValidateVersions()
        {
            SortedDictionary<FileSectionKey, int> sectionVersionList
                = new SortedDictionary<FileSectionKey, int>();

            FileMapEntry systemFile = FindSystemFile();

            foreach (FileSectionKey sectionKey in _filesBySection.Keys)
            {
                // if the section isn't in a file by itself, set latest version
                if (!sectionKey.IsSystem &&
                    File.Exists(
                        Path.Combine(Folder, this.MakeFamilyFilename(
                            systemFile.Filename, sectionKey.ProductFamily))))
                {
                    // MinimumVersionTable is static. Raising a minimum here affects every FileMap
                    // in the process and is never lowered again.
                    if (MinimumVersionTable[sectionKey] < XsaConfigConstants.Ver_ByFamily)
                    {
                        MinimumVersionTable[sectionKey] = XsaConfigConstants.Ver_ByFamily;
                    }
                }

                // Every family and the system key have a row in the static table, so this indexer
                // does not throw for tracked sections.
                sectionVersionList.Add(sectionKey, MinimumVersionTable[sectionKey]);
            }

            foreach (FileMapEntry fileEntry in _filesByName.Values)
            {
                // can only fix this if it was processed from a "new" file (not system)
                if (!fileEntry.SectionList.ContainsKey(FileSectionKey.SystemKey) &&
                    fileEntry.Version < XsaConfigConstants.Ver_ByFamily)
                {
                    fileEntry.Version = XsaConfigConstants.Ver_ByFamily;
                }
            }

            // A non-exact comparison, so sections already above their minimum are left alone.
            return RemapSections(sectionVersionList);
        }

        /// <summary>
        /// Make any changes necessary to put product sections in the same
        /// configuration files and make sure they are at the same version.
        /// </summary>
        /// <param name="sectionVersionList">
        /// Section table and desired version numbers.
        /// </param>
        /// <param name="exactMatch">
        /// If true, force the version to be exactly what was specified;
        /// increase or decrease the version if needed.
        /// </param>
        /// <returns>True if some change was made; false if all versions were in sync.</returns>
        private bool RemapSections(
            SortedDictionary<FileSectionKey, int> sectionVersionList,
            bool exactMatch = false)
        {
            // find all the sections that have the same version and
            // compile into a set of sections that are out of sync
            SortedDictionary<FileSectionKey, FileSectionKey> mismatchList =
                new SortedDictionary<FileSectionKey, FileSectionKey>();

            // Mismatches are collected first because the repair loop calls Add, which can insert
            // into _filesByName while it would otherwise be enumerated. Sections absent from
            // sectionVersionList are never considered.
            foreach (FileMapEntry file in this._filesByName.Values)
            {
                foreach (FileSectionKey fileSection in file.SectionList.Values)
                {
                    if (sectionVersionList.ContainsKey(fileSection) &&
                        !this.IsMatch(file.Version, sectionVersionList[fileSection], exactMatch))
                    {
                        if (!mismatchList.ContainsKey(fileSection))
                        {
                            mismatchList.Add(fileSection, fileSection);
                        }
                    }
                }
            }

            // With nothing out of sync, the maps and versions stay untouched.
            if (mismatchList.Count == 0)
            {
                return false;
            }

            // for each product section that is out-of-sync, update it
            foreach (FileSectionKey bad in mismatchList.Values)
            {
                FileMapEntry file = _filesBySection[bad];

                FileMapEntry systemFile = this.FindSystemFile();
                string goodFilename = this.MakeFamilyFilename(systemFile.Filename, bad.ProductFamily);
                int goodVersion = sectionVersionList[bad];

                // set version if only one version of this section is in this file,
                // or if this section is currently in the right file, but wrong version.
                if ((file.SectionList.Count == 1) ||
                    (this.MakeFilenameKey(goodFilename) == this.MakeFilenameKey(file.Filename)))
                {
                    // Changing the file version changes it for every section stored in that file.
                    file.Version = goodVersion;
                }
                else
                {
                    // The section must be removed from both maps before Add. Add keeps an existing
                    // _filesBySection mapping, so otherwise the section would stay with its old
                    // file.
                    file.SectionList.Remove(bad);
                    _filesBySection.Remove(bad);

                    // Add reuses an already tracked entry for goodFilename. Otherwise it creates
                    // one whose version defaults to the latest XML syntax version.
                    FileMapEntry goodEntry = this.Add(bad.ProductFamily, goodFilename);
                    // In non-exact mode a target file already at a higher version keeps it; in
                    // exact mode the version is forced, which can lower it.
                    if (!this.IsMatch(goodEntry.Version, goodVersion, exactMatch))
                    {
                        goodEntry.Version = goodVersion;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Internal helper routine to make sure the currentVersion "matches"
        /// the requested version. 
        /// </summary>
        /// <param name="currentVersion">Current version value.</param>
        /// <param name="requiredVersion">Requested version value.</param>
        /// <param name="exactMatch">If true, built-in versions don't match if
        /// "too low" or "too high" (must be "just right"). If false,
        /// built-in minimums happen automatically and increasing versions
        /// are allowed.</param>
        /// <returns>True if the "currentVersion" meets the requirements of
        /// the supplied "requiredVersion".</returns>
        private bool IsMatch(int currentVersion, int requiredVersion, bool exactMatch)
        {
            // With a required version of 2, a current 3 matches when exactMatch is false but fails
            // when it is true.
            return exactMatch
                ? (currentVersion == requiredVersion)
                : (currentVersion >= requiredVersion);
        }

        /// <summary>
        /// Internal use only. Force the version of the indicated section to
        /// the specified version. Remaps any sections that need to be "refactored"
        /// to maintain the same veresion within a single file (even if two
        /// cannot be in the same file).
        /// </summary>
        /// <param name="family">Family section to set the version for.</param>
        /// <param name="version">Exact version to use for the section.</param>
        /// <returns>True if the map changed as a result of this command.
        /// False if no changes were needed.</returns>
        internal bool SetVersion(ProductFamilyEnum family, int version)
        {
            SortedDictionary<FileSectionKey, int> sectionVersionList = new SortedDictionary<FileSectionKey, int>();
            // Only this one section is checked, and the exact comparison may lower its file's
            // version as well as raise it.
            sectionVersionList.Add(new FileSectionKey(family), version);

            return RemapSections(sectionVersionList, true);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            StringBuilder filenames = new StringBuilder();
            foreach (FileMapEntry entry in _filesByName.Values)
            {
                if (filenames.Length > 0)
                {
                    filenames.Append(",");
                }

                filenames.Append(entry.Filename);
            }

            StringBuilder sections = new StringBuilder();
            foreach (FileSectionKey key in _filesBySection.Keys)
            {
                if (sections.Length > 0)
                {
                    sections.Append(",");
                }

                sections.Append(key.ToString());
            }

            return string.Format(
                "Files={0}; Sections={1}; Folder: {2}",
                filenames.ToString(), sections.ToString(), Folder);
        }

        /// <summary> Base folder name for configuration files. </summary>
        public string Folder { get; private set; }
    }
}
