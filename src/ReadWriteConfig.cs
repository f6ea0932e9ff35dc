namespace Xsa.InstConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.AccessControl;
    using System.Text;
    using System.Threading;

    using Keysight.SA.InstConfInterfaces;

    using ConfigData = System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>;

    using System.Xml.Linq;

    /// <summary>
    /// Process-wide cache of one product family's settings file, kept both as XML (_elements) and
    /// as per-section dictionaries (_configData). Each public read or write first loads the file
    /// for the requested family, so asking for another family drops the cache and reads that
    /// family's file.
    /// </summary>
    public static class ReadWriteConfig
    {
        public const string Agilent_Instrument = @"Agilent\Instrument";
        public const string Keysight_Instrument = @"Keysight\Instrument";
        /// <summary>
        /// If this file exists, the next initialization in the launcher process deletes every
        /// config file and rebuilds the defaults. See CheckIfFactoryRestore.
        /// </summary>
        private const string FlagToResetConfigFiles = @"C:\temp\flagResetConfig";
        private const string LaunchxSA = "LaunchxSA.exe";

        private static object _initializeLock = new object();
        private static XElement _elements;
        private static string _configFile;
        private static string _configFileBak;
        private static ConfigData _configData;
        private static Dictionary<string, string> _reg2Config;
        /// <summary>
        /// This flag is per thread, so the recursion guard only turns away re-entrant calls on the
        /// thread doing the initialization. Other threads wait on _initializeLock instead.
        /// </summary>
        [ThreadStatic]
        private static bool _initializeInProcess = false;
        /// <summary>
        /// Set once the files are deleted, so that nothing writes them back. Only Reset clears it.
        /// </summary>
        private static bool _disableFileWrites = false;

        /// <summary>
        /// Null means nothing is loaded, and the next access reloads.
        /// </summary>
        private static ProductFamilyEnum? _currentProdFamily = null;

        /// <summary>
        /// The flag file is removed before the config files, so one flag causes one restore. The
        /// event log write is best effort, so a failure to log does not stop the restore.
        /// </summary>
        private static void CheckIfFactoryRestore()
        {
            if (File.Exists(FlagToResetConfigFiles))
            {
                // Log to Windows Application logfile
                try
                {
                    EventLog.WriteEntry("SA",
                        "The `C:\\temp\\flagResetConfig` file was set.  Will delete and re-create the defaults for the config file.",
                        EventLogEntryType.Warning);
                }
                catch { }
                File.Delete(FlagToResetConfigFiles);
                // This relies on _configFile already pointing into the chosen folder. The caller
                // rebuilds the deleted files from defaults right after this.
                DeleteConfigFiles();
            }
        }

        static ReadWriteConfig()
        {
            // Registration lets the shared resetter call Reset on this class.
            InstConfigStaticResetter.Register(typeof(ReadWriteConfig), Reset);
        }

        /// <summary>
        /// Clears the cache so the next access reads the files again. It also turns back on the
        /// file writes that DeleteFilesAndDisableWrites turned off.
        /// </summary>
        internal static void Reset()
        {
            _elements = null;
            _configFile = null;
            _configFileBak = null;
            _configData = null;
            _reg2Config = null;
            _currentProdFamily = null;

            _disableFileWrites = false;
        }

        private static void Initialize()
        {
            Initialize(RegAndConfigHelper.GetProductFamily());
        }

        private static void Initialize(ProductFamilyEnum prodFamily)
        {
            // keep other threads out
            lock (_initializeLock)
            {
                // always read new data if the product family changes
                if (_currentProdFamily == prodFamily)
                {
                    // Monitor locks are reentrant, so a nested call on the same thread gets here
                    // and returns once the family is set.
                    return;
                }

                // do some extra work just in case something in this code
                // reads a good and causes recursive calls during initialization
                if (_initializeInProcess)
                {
                    return;
                }

                // mark that Initialize() is in process
                _initializeInProcess = true;

                try
                {
                    // set so if someone else calls us we don't do the same work
                    _currentProdFamily = prodFamily;

                    // Candidate folders in priority order. CreateFolderSearchPath always adds at
                    // least one, so _configFile is always set by the loop below.
                    List<string> fileLocations = new List<string>();

                    // when checking to see if our Instrument folder exists we
                    // need to consider the fact that our xsaWatchDog EXE runs
                    // under LocalService and will not have access to either the
                    // Personal/MyDocuments folder or drive D
                    string basePath =
                        Directory.Exists(@"E:\AlignDataStorage") ?
                        @"D:\" :
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                    CreateFolderSearchPath(fileLocations, basePath);

                    // The first folder holding either the file or its backup wins. If no folder
                    // does, the paths stay on the last candidate, and the defaults are written
                    // there.
                    foreach (string path in fileLocations)
                    {
                        // try to read the config data XML from the file
                        _configFile = Path.Combine(path, GetProductFamilyFilename(prodFamily));
                        _configFileBak = _configFile + ".bak";

                        if (File.Exists(_configFile))
                        {
                            break;
                        }
                        if (File.Exists(_configFileBak))
                        {
                            break;
                        }
                    }

                    _configData = new ConfigData();

                    _reg2Config = new Dictionary<string, string>();
                    _reg2Config.Add("Applications", WellKnownSections.xRoot);

                    // Factory restore runs only in the launcher process. It must run after the
                    // paths are known, because deletion works from _configFile's folder, and
                    // before reading, so the removed files come back as defaults.
                    if (GetExeName().Equals(LaunchxSA, StringComparison.InvariantCultureIgnoreCase))
                    {
                        CheckIfFactoryRestore();
                    }

                    // Recovery order: a readable primary refreshes the backup. Otherwise a
                    // readable backup is written over the primary. If neither loads, default
                    // content is written to both.
                    bool success = ReadConfigFile(_configFile);

                    if (success)
                    {
                        FlushBackup();
                    }
                    else
                    {
                        success = ReadConfigFile(_configFileBak);

                        if (success)
                        {
                            Flush(); // put the data into the primary file
                        }
                    }

                    if (success)
                    {
                        Trace.WriteLineIf(RegAndConfigHelper.DebugSwitch.TraceInfo, "reading instrument config file sections '" + _configFile + "'", RegAndConfigHelper.DebugSwitch.DisplayName);
                        // Only a loaded file needs its sections parsed; CreateConfigContent fills
                        // _configData itself. A repeated section or key makes this throw, and the
                        // catch below then leaves the family unloaded so the next call retries.
                        ReadAllSections();
                    }
                    else
                    {
                        Debug.WriteLine("Instrument config file(s) not found or corrupt, rebuilding");

                        CreateConfigContent();
                        Flush();
                        FlushBackup();
                    }
                }
                catch
                {
                    // not loaded, the next call reads the file again
                    _currentProdFamily = null;
                    throw;
                }
                finally
                {
                    // finished with the initialization
                    _initializeInProcess = false;
                }
            }
        }

        /// <summary>
        /// Adds the instrument folders that exist under baseFolder, the Keysight_Instrument one
        /// first. If neither exists, it creates that one, clears its read-only flag and grants
        /// Everyone full control.
        /// </summary>
        private static void CreateFolderSearchPath(List<string> fileLocations, string baseFolder)
        {
            string instrumentFolder;

            // check for an existing data file
            // we have some mixed applications as part of this solution
            // so we want to check and be sure there is a smooth transition
            instrumentFolder = Path.Combine(baseFolder, Keysight_Instrument);
            if (Directory.Exists(instrumentFolder))
            {
                fileLocations.Add(instrumentFolder);
            }

            instrumentFolder = Path.Combine(baseFolder, Agilent_Instrument);
            if (Directory.Exists(instrumentFolder))
            {
                fileLocations.Add(instrumentFolder);
            }

            // if no instrument folder exists, see if can create one
            if (fileLocations.Count == 0)
            {
                instrumentFolder = Path.Combine(baseFolder, Keysight_Instrument);
                try
                {
                    Directory.CreateDirectory(instrumentFolder);

                    // force the entire tree to be fully accessable
                    DirectoryInfo di = new DirectoryInfo(instrumentFolder);

                    // first remove the readonly flag
                    di.Attributes &= ~FileAttributes.ReadOnly;

                    // grant full control to the everyone user
                    DirectorySecurity dirSecurity = di.GetAccessControl();
                    dirSecurity.AddAccessRule(
                       new FileSystemAccessRule(
                        "everyone",
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.NoPropagateInherit,
                        AccessControlType.Allow
                       )
                    );

                    di.SetAccessControl(dirSecurity);


                }
                catch (Exception e)
                {
                    RegAndConfigHelper.PostDebugException(
                        "ReadWriteConfig.CreateFolderSearchPath()",
                        false,
                        String.Format("Failed to create or set security attributes on '{0}'", instrumentFolder),
                        e,
                        true);
                }

                // The folder is added even when creating it or setting its ACL failed, so the
                // caller always gets a path. Later reads then find nothing, and saves go through
                // the retry loop.
                fileLocations.Add(instrumentFolder);
            }
        }

        /// <summary>
        /// Returns false for a missing file or one that fails to parse. Parse errors are caught and
        /// reported to the trace and the event log.
        /// </summary>
        private static bool ReadConfigFile(string fileName)
        {
            Trace.WriteLineIf(RegAndConfigHelper.DebugSwitch.TraceInfo, "reading instrument config from '" + fileName + "'", RegAndConfigHelper.DebugSwitch.DisplayName);

            bool success = false;

            // try to read the config data XML from the file
            if (File.Exists(fileName))
            {
                try
                {
                    _elements = XElement.Load(fileName);
                    success = true;
                }
                catch (Exception ex)
                {
                    RegAndConfigHelper.PostDebugException("ReadWriteConfig.ReadConfigFile", false, "Failed to read XML from '" + _configFile + "'.", ex, false);
                    EventLog.WriteEntry("SA", "Failed to read XML from '" + _configFile + "', file will be automatically replaced using the backup.\n\n" + ex.Message, EventLogEntryType.Warning);
                }
            }

            return success;
        }

        /// <summary>
        /// Returns the string used when writing the configuration file to
        /// disk, an identifier of the specific instrument.
        ///
        /// For example N9030A returns "X-Series_Signal_Analyzer"
        /// 
        /// </summary>
        /// <param name="prodFamily"></param>
        /// <returns></returns>
        private static string GetProductFamilyFilename(ProductFamilyEnum prodFamily)
        {
            string strFilename = ProductNames.GetProductFamilyShortDescription(prodFamily, RegAndConfigHelper.OnProductNameValueAccessError);


            // special case for the MSA option that is now a separate instrument configuration.  The MSA
            // and non-MSA instruments need to keep their configuration settings separate as the instrument
            // cannot have features that are not available.  The specific sub type is stored in the .config
            // and if found included into the configuration filename.
            if (prodFamily == ProductFamilyEnum.pfVSignalAnalyzer) // V-Series Vector Signal Analyzer
            {
                // see if there is an instrument number, if so it is probably an MSA
                try
                {
                    // If the app config is missing or unreadable, the name simply has no suffix. A
                    // null description with a suffix gives a name starting with "_", which skips
                    // the enum-name fallback.
                    string strInstNumber = System.Configuration.ConfigurationManager.AppSettings["ModelName"];
                    if (!string.IsNullOrEmpty(strInstNumber))
                    {
                        strFilename = strFilename + "_" + strInstNumber;
                    }
                }
                catch { }
            }

            if (string.IsNullOrEmpty(strFilename))
            {
                strFilename = prodFamily.ToString();
            }

            // Spaces are replaced here, after the suffix is added, so a space inside ModelName is
            // converted too.
            return strFilename.Replace(' ', '_') + ".config";
        }

        /// <summary>
        /// Builds the default document: a configuration root with empty xRoot, SCPI and Physics
        /// sections, plus matching empty dictionaries. Nothing is written to disk here.
        /// </summary>
        private static void CreateConfigContent()
        {
            // create new data sets
            ConfigData newConfigData = new ConfigData();

            newConfigData.Add("xRoot", new Dictionary<string, string>());
            newConfigData.Add("SCPI", new Dictionary<string, string>());
            newConfigData.Add("Physics", new Dictionary<string, string>());



            // now add the actual data storage
            List<XElement> sections = new List<XElement>();

            foreach (var section in newConfigData)
            {
                List<XElement> adds = new List<XElement>();

                foreach (var e in section.Value)
                {
                    adds.Add(
                        new XElement("add", new XAttribute("key", e.Key), new XAttribute("value", e.Value)));
                }

                sections.Add(new XElement(section.Key, adds));
            }

            XElement dataNode = new XElement("configuration", sections);

            // Replaces the cache rather than merging into it, so anything read earlier is dropped.
            _configData = newConfigData;
            _elements = dataNode;
        }

        /// <summary>
        /// Merges the add elements of every section element with this name. A missing key or value
        /// attribute throws, and so does a key repeated in the section (ToDictionary). A section
        /// with no entries gives an empty dictionary; null means no XML is loaded.
        /// </summary>
        private static Dictionary<string, string> ReadSection(string sectionname)
        {
            if (_elements == null)
            {
                return null;
            }

            var elements =
                from sectionNodes in _elements.Elements(sectionname)
                from addNodes in sectionNodes.Elements("add")
                select addNodes;

            var entries = elements
              .ToDictionary(e => e.Attribute("key").Value, e => e.Attribute("value").Value);

            return entries;
        }

        private static void ReadAllSections()
        {
            var sections =
                from sectionNodes in _elements.Elements()
                select sectionNodes;

            foreach (var section in sections)
            {
                // Add throws if two top-level elements share a name.
                _configData.Add(section.Name.LocalName, ReadSection(section.Name.LocalName));
            }
        }

        /// <summary>
        /// Re-reads a cached section from the XML after an in-place edit. Sections that are not
        /// cached are left alone.
        /// </summary>
        private static void SetDictionary(string sec)
        {
            if (_configData.ContainsKey(sec))
            {
                _configData[sec] = ReadSection(sec);
            }
        }

        private static Dictionary<string, string> GetDictionary(string sec)
        {
            if (_configData != null && _configData.ContainsKey(sec))
            {
                return _configData[sec];
            }
            return null;
        }

        private static string GetSetting(string sec, string key)
        {
            ProductFamilyEnum prodFamily = RegAndConfigHelper.GetProductFamily();
            return GetSetting(sec, key, prodFamily);
        }

        /// <summary>
        /// Returns the raw string, or an empty string when the section or key is missing, so a
        /// stored empty value looks the same as a missing one. The section name is used as given,
        /// without the _reg2Config mapping.
        /// </summary>
        private static string GetSetting(string sec, string key, ProductFamilyEnum prodFamily)
        {
            // if we are in the middle of an Initialize, ignore this and
            // just return. Its possible the Initialize() can have some
            // recursive calls into here and because we aren't done initializing
            // we can get into problems.
            if (_initializeInProcess)
            {
                // Callers treat this empty result as "not found".
                return String.Empty;
            }

            // keep other threads' sets out while reading
            lock (_initializeLock)
            {
                Initialize(prodFamily);

                string res = String.Empty;

                Dictionary<string, string> e = GetDictionary(sec);

                if ((e != null) && (e.ContainsKey(key)))
                {
                    res = e[key];
                }

                return res;
            }
        }

        // Read/Write string, int, bool, double, string[] settings in the config file. Data types other than in this list
        // require customised read/write methods.
        public static bool TryGetSetting<T>(string sec, string key, out T val)
        {
            ProductFamilyEnum prodFamily = RegAndConfigHelper.GetProductFamily();
            return TryGetSetting<T>(sec, key, out val, prodFamily);
        }

        /// <summary>
        /// Returns false, with val left as default(T), when the value is missing, empty or cannot
        /// be converted. Convert.ChangeType parses numbers using the current thread culture.
        /// </summary>
        public static bool TryGetSetting<T>(string sec, string key, out T val, ProductFamilyEnum prodFamily)
        {
            // initialize this to a managed value which may be needed if the somewhere
            // this function returns false and doesn't bother to modify the out val
            val = default(T);

            // if we are in the middle of an Initialize, ignore this and
            // just return. Its possible the Initialize() can have some
            // recursive calls into here and because we aren't done initializing
            // we can get into problems.
            if (_initializeInProcess)
            {
                return false;
            }

            Initialize(prodFamily);

            // we translate our key name to actual section names using the _reg2config
            // dictionary
            string actualSection = sec;
            // Only "Applications" is mapped, to xRoot; other names pass through unchanged.
            if ((_reg2Config != null) &&
                (_reg2Config.ContainsKey(sec)))
            {
                actualSection = _reg2Config[sec];
            }

            string str = GetSetting(actualSection, key, prodFamily);
            if (string.IsNullOrEmpty(str))
            {
                Trace.WriteLineIf(RegAndConfigHelper.DebugSwitch.TraceVerbose, String.Format("ReadWriteConfig.TryGetSetting<{0}>({1}, {2}) not found, returning false", typeof(T).Name, sec, key), RegAndConfigHelper.DebugSwitch.DisplayName);
                return false;
            }

            //bool Requires special treatment, the XML file uses numeric 0/1 for
            //storing the values. As a result when we clear a bool check the
            //string will be stored as an empty string. We should look to see if
            //this string can be converted to an int.  If we get a int then we
            //will return an (bool)(int != 0)
            int v;
            // Examples: "1" or "-3" give true and "0" gives false. "True" and "False", as written
            // by SetSetting(bool), fail int parsing and are converted by ChangeType below.
            if (typeof(T) == typeof(bool) &&
                int.TryParse(str, out v))
            {
                val = (T)(object)(v != 0);
                return true;
            }

            try
            {
                val = (T)Convert.ChangeType(str, typeof(T));
                Trace.WriteLineIf(RegAndConfigHelper.DebugSwitch.TraceVerbose, String.Format("ReadWriteConfig.TryGetSetting<{0}>({1}, {2}, out {3}) returning true", typeof(T).Name, sec, key, val), RegAndConfigHelper.DebugSwitch.DisplayName);
                return true;
            }
            catch (Exception e)
            {
                // Conversion failures are reported but not rethrown.
                RegAndConfigHelper.PostDebugException("ReadWriteConfig.TryGetSetting", false, String.Format("ReadWriteConfig.TryGetSetting<{0}>({1}, {2}, out val)", typeof(T).Name, sec, key), e, true);
            }

            return false;
        }

        public static void SetSetting(string sec, string key, string val)
        {
            ProductFamilyEnum prodFamily = RegAndConfigHelper.GetProductFamily();
            SetSetting(sec, key, val, prodFamily);
        }

        /// <summary>
        /// key and val must not be null, because XAttribute rejects null values. Every call writes
        /// the primary file. The backup is refreshed only when a later load reads the primary
        /// successfully.
        /// </summary>
        public static void SetSetting(string sec, string key, string val, ProductFamilyEnum prodFamily)
        {
            Trace.WriteLineIf(RegAndConfigHelper.DebugSwitch.TraceVerbose, String.Format("ReadWriteConfig.SetSetting(section={0}, key={1}, set value={2})",
                sec, key, val), RegAndConfigHelper.DebugSwitch.DisplayName);

            if (_initializeInProcess)
            {
                // if we are in the middle of an Initialize, ignore this and
                // just return. Its possible the Initialize() can have some
                // recursive calls into here and because we aren't done initializing
                // we can get into problems.
                Trace.WriteLine(String.Format("ReadWriteConfig.SetSetting(section={0}, key={1}, set value={2}) Initialize() in process, can't do set",
                    sec, key, val), RegAndConfigHelper.DebugSwitch.DisplayName);
                return;
            }

            // keep other threads out while changing and saving the shared data
            lock (_initializeLock)
            {
                Initialize(prodFamily);

                string actualSection = sec;
                if (_reg2Config.ContainsKey(sec))
                {
                    actualSection = _reg2Config[sec];
                }

                var elements =
                    from sectionNodes in _elements.Elements(actualSection)
                    from addNodes in sectionNodes.Elements("add")
                    select addNodes;

                var filtered = elements
                  .Where(e => e.Attribute("key").Value == key);

                // A key not yet in the XML is appended. If the cache has no such section, the
                // section element and its cache entry are created first.
                if (!filtered.Any())
                {
                    if (!_configData.ContainsKey(actualSection))
                    {
                        // create a fake empty local section to satify internal structure
                        _configData.Add(actualSection, new Dictionary<string, string>());

                        // then create the actual XML data if missing
                        _elements.Add(new XElement(actualSection, ""));
                    }

                    // create a new key and value as it was missing
                    _configData[actualSection].Add(key, val);

                    XElement xSec = _elements.Element(actualSection);
                    xSec.Add(new XElement("add",
                        new XAttribute("key", key), new XAttribute("value", val)));
                }
                else
                {
                    // Only the first matching entry is changed. The section cache is then rebuilt
                    // from the XML so both views agree.
                    XElement first = filtered.First();
                    first.Attribute("value").Value = val;

                    SetDictionary(actualSection);
                }

                // The save runs while the lock is held, so a failing save can keep other callers
                // waiting about five seconds.
                Flush();
            }
        }

        /// <summary>
        /// Stored via Convert.ToString, e.g. 42 becomes "42".
        /// </summary>
        public static void SetSetting(string sec, string key, int val)
        {
            SetSetting(sec, key, Convert.ToString(val));
        }

        public static void SetSetting(string sec, string key, int val, ProductFamilyEnum prodFamily)
        {
            SetSetting(sec, key, Convert.ToString(val), prodFamily);
        }

        /// <summary>
        /// Stored as "True" or "False". TryGetSetting&lt;bool&gt; reads these as well as numeric
        /// 0/1.
        /// </summary>
        public static void SetSetting(string sec, string key, bool val)
        {
            SetSetting(sec, key, Convert.ToString(val));
        }

        public static void SetSetting(string sec, string key, bool val, ProductFamilyEnum prodFamily)
        {
            SetSetting(sec, key, Convert.ToString(val), prodFamily);
        }

        /// <summary>
        /// Returns null when nothing is stored. Empty entries are dropped, so "A||B" gives
        /// {"A","B"}.
        /// </summary>
        public static string[] GetApplicationList(ProductFamilyEnum prodFamily)
        {
            string s = GetSetting(WellKnownSections.xRoot, ReadWriteConfig.ValueNames.ApplicationList, prodFamily);
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            return s.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Joined with '|', e.g. {"A","B"} becomes "A|B". A null list leaves the setting unchanged.
        /// An empty array stores "", which reads back as null. An entry that contains '|' reads
        /// back as two entries.
        /// </summary>
        public static void SetApplicationList(string[] appList, ProductFamilyEnum prodFamily)
        {
            if (appList == null)
            {
                return;
            }
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < appList.Length; i++)
            {
                builder.Append(appList[i]);
                if (i != (appList.Length - 1))
                {
                    builder.Append('|');
                }
            }
            SetSetting(WellKnownSections.xRoot, ReadWriteConfig.ValueNames.ApplicationList, builder.ToString(), prodFamily);
        }

        /// <summary>
        /// Same format as the application list, stored under the "Options" key in xRoot.
        /// </summary>
        public static string[] GetOptionList(ProductFamilyEnum prodFamily)
        {
            string s = GetSetting(WellKnownSections.xRoot, "Options", prodFamily);
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }
            return s.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Same joining rules as SetApplicationList.
        /// </summary>
        public static void SetOptionList(string[] optionList, ProductFamilyEnum prodFamily)
        {
            if (optionList == null)
            {
                return;
            }
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < optionList.Length; i++)
            {
                builder.Append(optionList[i]);
                if (i != (optionList.Length - 1))
                {
                    builder.Append('|');
                }
            }
            SetSetting(WellKnownSections.xRoot, "Options", builder.ToString(), prodFamily);
        }

        /// <summary>
        /// Makes up to five attempts, pausing one second after each failure including the last, so
        /// giving up takes about five seconds. The final failure is reported, not thrown; a
        /// successful save leaves the loop at once.
        /// </summary>
        private static void RetrySaveFileIfFail(string configFile)
        {
            int cRetries = 5;

            while (cRetries > 0)
            {
                try
                {
                    _elements.Save(configFile);
                }
                catch (Exception e)
                {
                    cRetries--;

                    // wait a bit and try again
                    Thread.Sleep(1000);

                    if (cRetries == 0)
                    {
                        // all done trying
                        RegAndConfigHelper.PostDebugException(
                            "ReadWriteConfig.Flush",
                            false,
                            "Please ensure that the '" + configFile + "' file is writeable, has the full permissions for all users and try again.",
                            e,
                            true);
                    }
                    else
                    {
                        continue;
                    }
                }

                break;
            }
        }

        /// <summary>
        /// Does nothing once writes are disabled. Saves the whole XML tree, not just the changed
        /// entry.
        /// </summary>
        private static void Flush()
        {
            if (_disableFileWrites)
            {
                return;
            }

            RetrySaveFileIfFail(_configFile);
        }

        private static void FlushBackup()
        {
            if (_disableFileWrites)
            {
                return;
            }

            RetrySaveFileIfFail(_configFileBak);
        }

        /// <summary>
        /// Initialize runs first so that _configFile names the folder to clear. Writes are disabled
        /// before deleting, so no later Flush puts the files back until Reset.
        /// </summary>
        public static void DeleteFilesAndDisableWrites()
        {
            Initialize();

            // set to disable the flush routine from rewriting the values
            _disableFileWrites = true;

            DeleteConfigFiles();
        }

        /// <summary>
        /// Deletes the primary and backup of every product family in the current config folder, not
        /// only the loaded family. Does nothing if no path is known yet or the folder is gone. Each
        /// delete ignores errors.
        /// </summary>
        internal static void DeleteConfigFiles()
        {
            string configDir = Path.GetDirectoryName(_configFile);
            if (string.IsNullOrEmpty(configDir) || !Directory.Exists(configDir))
            {
                return;
            }

            foreach (ProductFamilyEnum prodEnum in Enum.GetValues(typeof(ProductFamilyEnum)))
            {
                // The pfVSignalAnalyzer name carries the current ModelName suffix, so files
                // written under a different suffix are kept.
                string configPath = Path.Combine(configDir, GetProductFamilyFilename(prodEnum));
                try { if (File.Exists(configPath)) { File.Delete(configPath); } } catch { }
                try { if (File.Exists(configPath + ".bak")) { File.Delete(configPath + ".bak"); } } catch { }
            }
        }

        /// <summary>
        /// The entry assembly is null when called from unmanaged code. The empty name then just
        /// skips the factory-restore check.
        /// </summary>
        private static string GetExeName()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly == null)
            {
                return "";
            }
            return Path.GetFileName(entryAssembly.Location);
        }

        // Named constants for the settings in our config file
        public class ValueNames
        {
            public const string ApplicationList = "ApplicationList";
            public const string PowerOnMode = "PowerOnMode";
            public const string PowerOnModeDefault = "PowerOnModeDefault";
            public const string PowerOnType = "PowerOnType";
            public const string Console = "Console";
            public const string ShowAvMessage = "ShowAvMessage";
            public const string ShowConfigApps = "ShowConfigApps";
            public const string ApplicationsFolderLastModified = "ApplicationsFolderLastModified";
            public const string LicensingFolderLastModified = "LicensingFolderLastModified";
            public const string LoadAllApplications = "LoadAllApplications";
            public const string PreloadVMOverflow = "PreloadVMOverflow";
            public const string KeepFocus = "KeepFocus";
            public const string Simulate = "Simulate";
            public const string DemoGUID = "{00FD076A-811C-4ba5-BBC3-7F86DC01AB58}";
            public const string StartupApplication = "StartupApplication";
            public const string LogToFileRegName = "LogToFile";
            public const string LogFilenameRegName = "LogFilename";
            public const string IgnoreGlacier = "IgnoreGlacierLicense";
            public const string R2D2FromSocket = "R2D2FromSocket";
            public const string FirmwareVersion = "FirmwareVersion";
            public const string UndoSize = "UndoSize";
            public const string UiCache = "UiCache";
        }

        /// <summary>
        /// Section element names in the config XML. xRoot is also the target of the "Applications"
        /// alias.
        /// </summary>
        public static class WellKnownSections
        {
            public const string xRoot = "xRoot";
            public const string Physics = "Physics";
            public const string SCPI = "SCPI";
        }
    }
}
