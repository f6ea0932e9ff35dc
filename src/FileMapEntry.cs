using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Single file map entry (folder, filename, version).
    /// </summary>
    public class FileMapEntry
    {
        /// <summary> Xml element name for a file attributes section. </summary>
        private const string Element_FileInfo = "FileInfo";

        /// <summary> Xml attribute for version of the file. </summary>
        private const string Attr_Version = "Version";

        /// <summary> Folder/path to use for the file. </summary>
        public string Folder { get; private set; }

        /// <summary> Filename of the map entry (without the folder). </summary>
        public string Filename { get; private set; }

        /// <summary> Backup filename of the map entry (without the folder). </summary>
        public string BackupFilename { get; private set; }

        /// <summary> Prior file's filename (without the folder). </summary>
        public string PriorFilename { get; private set; }

        /// <summary>
        /// Specific sections that are defined within this file.
        /// </summary>
        public SortedDictionary<FileSectionKey, FileSectionKey> SectionList { get; private set; }

        /// <summary> Configuration file version. </summary>
        public int Version { get; set; }

        /// <summary> Create a map entry for the specified file. </summary>
        /// <param name="folder">Folder to use for the file.</param>
        /// <param name="filename">Name of the file, including extension.</param>
        /// <param name="version">(Default = 1) Version of this file to use for
        /// this group/entry.</param>
        public FileMapEntry(string folder, string filename, int version =
            Configuration.LatestXmlFileSyntaxVersion)
        {
            // Path.Combine ignores folder when filename is rooted, and GetFullPath resolves
            // relative paths against the current directory. Folder and Filename are re-split from
            // the full path, so folder "C:\cfg" with "sub\a.xml" gives Folder "C:\cfg\sub" and
            // Filename "a.xml". The version defaults to the latest XML syntax version.
            try
            {
                filename = Path.Combine(folder, filename);
                filename = Path.GetFullPath(filename);

                Folder = Path.GetDirectoryName(filename);
                Filename = Path.GetFileName(filename);
                string baseFilename = Path.GetFileNameWithoutExtension(Filename);

                // The extension is dropped: "a.xml" gives "a.bak" and "a.prior". Files that share
                // a base name but differ in extension share these names.
                BackupFilename = baseFilename + ".bak";
                PriorFilename = baseFilename + ".prior";
                Version = version;
            }
            catch (Exception ex)
            {
                // After a failure here, the properties not yet assigned stay null and Version
                // stays 0. The entry is still constructed.
                string debugMsg = string.Format("Folder='{0}', Filename='{1}'",
                    (Folder == null) ? "<null>" : Folder,
                    (Filename == null) ? "<null>" : Filename);

                RegAndConfigHelper.PostDebugException(
                    this.GetType().Name + " Constructor",
                    false,
                    debugMsg,
                    ex);
            }

            // Created outside the try so SectionList is never null, even when the path could not
            // be resolved.
            SectionList = new SortedDictionary<FileSectionKey, FileSectionKey>();
        }

        /// <summary>
        /// Returns the full path to the file.
        /// </summary>
        public string FullFilename
        {
            get
            {
                try
                {
                    // Path.Combine throws when Folder is null after a failed construction. The
                    // fallback is then the bare name, which may itself be null.
                    return Path.Combine(Folder, Filename);
                }
                catch (Exception ex)
                {
                    string debugMsg = string.Format("Folder='{0}', Filename='{1}'",
                        (Folder == null) ? "<null>" : Folder,
                        (Filename == null) ? "<null>" : Filename);

                    RegAndConfigHelper.PostDebugException(
                        this.GetType().Name + ".FullFilename",
                        false,
                        debugMsg,
                        ex);

                    // On failure the path is folder-less, so it resolves against the current
                    // directory.
                    return Filename;
                }
            }
        }

        /// <summary>
        /// Returns the full path to the backup filename.
        /// </summary>
        public string FullBackupFilename
        {
            get
            {
                try
                {
                    return Path.Combine(Folder, BackupFilename);
                }
                catch (Exception ex)
                {
                    string debugMsg = string.Format("Folder='{0}', BackupFilename='{1}'",
                        (Folder == null) ? "<null>" : Folder,
                        (BackupFilename == null) ? "<null>" : BackupFilename);

                    RegAndConfigHelper.PostDebugException(
                        this.GetType().Name + ".FullBackupFilename",
                        false,
                        debugMsg,
                        ex);

                    return BackupFilename;
                }
            }
        }

        /// <summary>
        /// Returns the full path to the prior filename.
        /// </summary>
        public string FullPriorFilename
        {
            get
            {
                try
                {
                    return Path.Combine(Folder, PriorFilename);
                }
                catch (Exception ex)
                {
                    string debugMsg = string.Format("Folder='{0}', PriorFilename='{1}'",
                        (Folder == null) ? "<null>" : Folder,
                        (PriorFilename == null) ? "<null>" : PriorFilename);

                    RegAndConfigHelper.PostDebugException(
                        this.GetType().Name + ".FullPriorFilename",
                        false,
                        debugMsg,
                        ex);

                    return PriorFilename;
                }
            }
        }

        /// <summary>
        /// Indicates if the specified file exists.
        /// </summary>
        public bool FileExists
        {
            get
            {
                try
                {
                    return File.Exists(FullFilename);
                }
                catch (Exception ex)
                {
                    string debugMsg = string.Format("Folder='{0}', Filename='{1}'",
                        (Folder == null) ? "<null>" : Folder,
                        (Filename == null) ? "<null>" : Filename);

                    RegAndConfigHelper.PostDebugException(
                        this.GetType().Name + ".FileExists",
                        false,
                        debugMsg,
                        ex);

                    return false;
                }
            }
        }

        /// <summary>
        /// Indicates if the specified backup file exists.
        /// </summary>
        public bool BackupFileExists
        {
            get
            {
                try
                {
                    return File.Exists(FullBackupFilename);
                }
                catch (Exception ex)
                {
                    string debugMsg = string.Format("Folder='{0}', BackupFilename='{1}'",
                        (Folder == null) ? "<null>" : Folder,
                        (BackupFilename == null) ? "<null>" : BackupFilename);

                    RegAndConfigHelper.PostDebugException(
                        this.GetType().Name + ".BackupFileExists",
                        false,
                        debugMsg,
                        ex);

                    return false;
                }
            }
        }

        /// <summary>
        /// Indicates if the specified prior file exists.
        /// </summary>
        public bool PriorFileExists
        {
            get
            {
                try
                {
                    return File.Exists(FullPriorFilename);
                }
                catch (Exception ex)
                {
                    string debugMsg = string.Format("Folder='{0}', PriorFilename='{1}'",
                        (Folder == null) ? "<null>" : Folder,
                        (PriorFilename == null) ? "<null>" : PriorFilename);

                    RegAndConfigHelper.PostDebugException(
                        this.GetType().Name + ".PriorFileExists",
                        false,
                        debugMsg,
                        ex);

                    return false;
                }
            }
        }

        /// <summary>
        /// Check the specified file and fix it if the primary file
        /// can't be found but the backup file is present.
        /// </summary>
        /// <returns>Returns true if the original file can be used (even
        /// if is very old); false, if no file is recoverable.</returns>
        public bool CheckFileStatus()
        {
            if (!this.FileExists && this.BackupFileExists)
            {
                // Copy runs only when the primary is missing and does not overwrite. An exception
                // from the copy is not caught here and reaches the caller. The prior file is never
                // used for recovery.
                File.Copy(this.FullBackupFilename, this.FullFilename);
            }

            // The result is read from disk again, so it reflects whether the copy actually
            // produced the file.
            return this.FileExists;
        }

        /// <summary>
        /// After the XML configuration file has been loaded, parse the file
        /// attributes section and select a desired format version for the file.
        /// </summary>
        /// <param name="configDoc">Configuration XML document to use.</param>
        /// <param name="debugContext">Context (section or other info) for context of this file being loaded.</param>
        /// <param name="defaultVersion">Version to use if none is specified in the XML file. Typically when this method is initially called, this should be 0 so that later "set" operations can increase the version from its original state.</param>
        internal void ParseFileAttributes(XmlDocument configDoc, string debugContext, int defaultVersion = XsaConfigConstants.Ver_SingleFile)
        {
            // configDoc must have a root element. FileInfo is matched only as a direct child of
            // the root. A missing element, a missing attribute or an empty value all leave
            // defaultVersion.
            int version = defaultVersion;
            
            // look for FileInfo Node and version attribute
            XmlNode fileInfo = configDoc.DocumentElement.SelectSingleNode(Element_FileInfo);
            if (null != fileInfo)
            {
                XmlAttribute attribVersion = fileInfo.Attributes[Attr_Version];
                // A failed TryParse leaves version at 0, which is why it is reset to the default.
                if ((null != attribVersion) &&
                    !string.IsNullOrEmpty(attribVersion.Value) &&
                    !int.TryParse(attribVersion.Value, out version))
                {
                    version = defaultVersion;
                }
            }

            // double-check the version and provide debug if needed
            if (version > Configuration.LatestXmlFileSyntaxVersion)
            {
                // A version above the latest is still kept and assigned below; only a warning is
                // posted. Zero and negative values are accepted as parsed.
                string debugMsg = string.Format(
                    "Format version {0} is higher than {1}, which is the highest understood by this code.",
                    version, Configuration.LatestXmlFileSyntaxVersion);

                debugMsg += Environment.NewLine +
                    "Will attempt to parse what the code understands." +
                    Environment.NewLine + "Context: " + debugContext;

                RegAndConfigHelper.PostDebugWarning(
                    GetType().Name + ".ParseFileAttributes()",
                    false,
                    debugMsg,
                    RegAndConfigHelper.PostInstErrorEnum.InvalidFormat);
            }

            this.Version = version;
        }

        /// <summary>
        /// Write the file attributes section to the XML configuration map.
        /// </summary>
        /// <param name="configDoc">Configuration XML document to use.</param>
        /// <returns>XML node for the file attributes section.</returns>
        internal XmlNode WriteToXmlDoc(XmlDocument configDoc)
        {
            // create new config file elements
            XmlElement fileInfo = configDoc.CreateElement(Element_FileInfo);
            fileInfo.SetAttribute(Attr_Version, this.Version.ToString());

            // The element is created but not inserted; the caller must append it to the document.
            return fileInfo;
        }

        /// <summary> String representation of all file and section information. </summary>
        public override string ToString()
        {
            StringBuilder sections = new StringBuilder();
            sections.AppendFormat("{0}: Ver={1}, Segments=", this.Filename, this.Version);
            bool first = true;

            foreach (FileSectionKey key in this.SectionList.Values)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sections.Append(",");
                }

                sections.Append(key.ToString());
            }
            return sections.ToString();
        }
    }
}
