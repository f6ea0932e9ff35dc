/*
 * Tests how configuration sections are mapped onto files. A family section gets a file of its own,
 * named after the family, once it is asked for. ValidateVersions settles the file versions, and
 * raising a section's version moves it out of the system file. A missing file is brought back from
 * its backup, and section keys sort the system section ahead of the families. Each test that
 * touches files runs inside a TestHost, which is disposed when its using block ends.
 */
using System.IO;
using System.Linq;
using Keysight.SA.InstConfInterfaces;
using Xsa.InstConfiguration;
using Xunit;

public class FileMapTests
{
    [Fact]
    public void FamilySectionsGetTheirOwnFilesAtVersionOne()
    {
        using (var host = new TestHost("N9030A", "US12345678"))
        {
            var map = new FileMap(host.PathOf("xSAInstConfig.xml"));

            // A plain lookup only finds entries. Passing true creates the entry, named by putting
            // the family in front of the system file name, and later plain lookups are expected to
            // return that same object.
            Assert.Null(map.FindFamilyFile(ProductFamilyEnum.PXA));
            FileMapEntry pxa = map.FindFamilyFile(ProductFamilyEnum.PXA, true);
            Assert.Equal("PXA_xSAInstConfig.xml", pxa.Filename);
            Assert.Same(pxa, map.FindFamilyFile(ProductFamilyEnum.PXA));

            // Versions are only checked after ValidateVersions: 1 for the new family file and 0
            // for the system file.
            map.ValidateVersions();
            Assert.Equal(1, pxa.Version);
            Assert.Equal(0, map.FindSystemFile().Version);

            // PotentialFiles is expected to put the system file first and list it only once. It
            // also lists files for families this map has not touched, such as the CXA-m file.
            FileMapEntry[] potential = map.PotentialFiles.ToArray();
            Assert.Equal("xSAInstConfig.xml", potential[0].Filename);
            Assert.Contains(potential, e => e.Filename == "CXA-m_xSAInstConfig.xml");
            Assert.Single(potential, e => e.Filename == "xSAInstConfig.xml");
        }
    }

    [Fact]
    public void SettingAVersionMovesASectionIntoItsOwnFile()
    {
        using (var host = new TestHost("N9030A", "US12345678"))
        {
            host.Load();
            var config = new xSAConfigTest();
            FileMapEntry system = config.FileMapping.FindSystemFile();
            // EXA is first mapped to the system file itself, so setting version 1 has to move its
            // section into EXA_xSAInstConfig.xml. Repeating the same version is expected to report
            // false.
            config.FileMapping.Add(ProductFamilyEnum.EXA, system);

            Assert.True(config.SetFileMappingVersion(ProductFamilyEnum.EXA, 1));

            FileMapEntry exa = config.FileMapping.FindFamilyFile(ProductFamilyEnum.EXA);
            Assert.Equal("EXA_xSAInstConfig.xml", exa.Filename);
            Assert.Equal(1, exa.Version);
            Assert.False(system.SectionList.ContainsKey(new FileSectionKey(ProductFamilyEnum.EXA)));
            Assert.False(config.SetFileMappingVersion(ProductFamilyEnum.EXA, 1));
        }
    }

    [Fact]
    public void MissingFileIsRestoredFromItsBackup()
    {
        using (var host = new TestHost("N9030A", "US12345678"))
        {
            var entry = new FileMapEntry(host.Folder, "xSAInstConfig.xml");
            // Neither the file nor its backup exists yet, so the check fails. Once only the backup
            // is written, the check passes and the main file holds the backup's text.
            Assert.False(entry.CheckFileStatus());

            File.WriteAllText(entry.FullBackupFilename, "<item />");

            Assert.True(entry.CheckFileStatus());
            Assert.Equal("<item />", File.ReadAllText(entry.FullFilename));
        }
    }

    [Fact]
    public void SystemSectionSortsFirstThenFamilies()
    {
        var keys = new[] { new FileSectionKey(ProductFamilyEnum.VXT), FileSectionKey.SystemKey, new FileSectionKey(ProductFamilyEnum.EXA) };

        // Sorting is expected to put the system key first and EXA ahead of VXT. Keys compare equal
        // by family, and the system key differs even from UnknownApp.
        Assert.Equal(new[] { "System", "EXA", "VXT" }, keys.OrderBy(k => k).Select(k => k.ToString()));
        Assert.Equal(new FileSectionKey(ProductFamilyEnum.EXA), new FileSectionKey(ProductFamilyEnum.EXA));
        Assert.NotEqual(FileSectionKey.SystemKey, new FileSectionKey(ProductFamilyEnum.UnknownApp));
    }
}
