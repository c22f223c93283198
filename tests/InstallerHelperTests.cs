/*
 * Each test sets up its own registry values, folders and files, then compares lookup results and
 * written files with paths built from the same root. Every instance gets a fresh temp root and a
 * random version, so version-keyed registry keys and plugin folders stay apart from other tests.
 * Dispose deletes the root and that version's plugin subfolders. Folder and WriteFile create any
 * missing parents below root and return full paths, which the tests compare directly with what the
 * lookups return.
 */
using System;
using System.IO;
using InstallerHelper;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests of InstallerHelper, with the registry keys and folders that an installed CAD system
    /// leaves. The registry is Mono's, in the folder that MONO_REGISTRY_PATH names.
    /// </summary>
    public class InstallerHelperTests : IDisposable
    {
        /// <summary>
        /// Created in the field initializer, so the folder exists before any test body runs.
        /// </summary>
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Next's upper bound is exclusive, so this is 100000 to 999998. It is used in registry key
        /// names, install subfolder names and as the plugin subfolder name.
        /// </summary>
        private readonly string version = new Random().Next(100000, 999999).ToString();

        public void Dispose()
        {
            Directory.Delete(root, true);
            foreach (var cad in new[] { "Creo", "CATIAV5" })
            {
                var pluginDir = Path.Combine(Common.GetPluginFolderPath(), cad, version);
                // Most tests write neither plugin subfolder, so existence is checked before
                // deleting.
                if (Directory.Exists(pluginDir))
                {
                    Directory.Delete(pluginDir, true);
                }
            }
        }

        private string Folder(params string[] names)
        {
            // Nested Path.Combine turns the names into one relative path, and CreateDirectory
            // makes every missing level and leaves existing ones.
            return Directory.CreateDirectory(Path.Combine(root, Path.Combine(names))).FullName;
        }

        private string WriteFile(string text, params string[] names)
        {
            var path = Path.Combine(root, Path.Combine(names));
            // File.WriteAllText doesn't create folders, so the parent is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static void SetValue(string key, string name, string value)
        {
            using (var rk = Registry.LocalMachine.CreateSubKey(key))
            {
                rk.SetValue(name, value);
            }
        }

        [Fact]
        public void CreateProtkDatForProE_WritesRegistrationInPluginFolder()
        {
            // With root as the install folder, the expected paths lie under root\Creo_<version>.
            Assert.True(ProE.CreateProtkDatForProE(root, version));

            var text = File.ReadAllText(Path.Combine(Common.GetPluginFolderPath(), "Creo", version, "protk.dat"));
            // Each line is matched with its trailing newline, so a longer path with the same start
            // would fail.
            Assert.Contains("EXEC_FILE " + Path.Combine(root, "Creo_" + version, "dll", "PDMProe.dll") + Environment.NewLine, text);
            Assert.Contains("TEXT_DIR " + Path.Combine(root, "Creo_" + version, "text_fbt") + Environment.NewLine, text);
        }

        [Fact]
        public void ProeInstallDirAndBat_FromDatecodeKey()
        {
            var installDir = Folder("proe");
            // The InstallDir sits under a datecode subkey of the version key, and the lookup is
            // only given the version.
            SetValue("SOFTWARE\\PTC\\Pro/ENGINEER\\" + version + "\\M270", "InstallDir", installDir);
            Assert.Equal(installDir, ProE.GetProeInstallDir(version));
            // The bat lookup stays empty until bin\proe1.bat exists, so the file itself is checked
            // and not only the registry.
            Assert.Equal("", ProE.GetProe1BatPath(version));

            var bat = WriteFile("", "proe", "bin", "proe1.bat");
            Assert.Equal(bat, ProE.GetProe1BatPath(version));
            // An unknown version gives empty strings rather than null or an exception.
            Assert.Equal("", ProE.GetProeInstallDir(version + "X"));
            Assert.Equal("", ProE.GetProe1BatPath(version + "X"));
        }

        [Fact]
        public void CreoInstallDir_Below45_FromVersionKeyAndParametric1BatFor10()
        {
            var creo2 = Folder("creo2");
            var creo1 = Folder("creo1");
            SetValue("SOFTWARE\\PTC\\Creo Parametric\\2.0\\M060", "InstallDir", creo2);
            // 1.0 is registered only under Wow6432Node, so both registry views must be searched.
            SetValue("SOFTWARE\\Wow6432Node\\PTC\\Creo Parametric\\1.0\\F000", "InstallDir", creo1);

            Assert.Equal(creo2, ProE.GetCreoInstallDir("2.0"));
            Assert.Equal("", ProE.GetParametric1BatPath("2.0"));
            var bat2 = WriteFile("", "creo2", "bin", "parametric.bat");
            Assert.Equal(bat2, ProE.GetParametric1BatPath("2.0"));

            Assert.Equal(creo1, ProE.GetCreoInstallDir("1.0"));
            WriteFile("", "creo1", "bin", "parametric.bat");
            // For 1.0 a parametric.bat is not enough and only parametric1.bat counts, while 2.0
            // takes parametric.bat.
            Assert.Equal("", ProE.GetParametric1BatPath("1.0"));
            var bat1 = WriteFile("", "creo1", "bin", "parametric1.bat");
            Assert.Equal(bat1, ProE.GetParametric1BatPath("1.0"));

            Assert.Equal("", ProE.GetCreoInstallDir("3.0"));
        }

        [Fact]
        public void CreoInstallDir_From45_SubKeyWhoseFirstTwoNumbersMatch()
        {
            var creo7 = Folder("creo7");
            var creo8 = Folder("creo8");
            SetValue("SOFTWARE\\PTC\\PTC Creo Parametric\\7.0.2.0", "InstallDir", creo7);
            SetValue("SOFTWARE\\PTC\\PTC Creo Parametric\\7.1.0.0", "InstallDir", Folder("creo71"));
            SetValue("SOFTWARE\\Wow6432Node\\PTC\\PTC Creo Parametric\\8.0.4.0", "InstallDir", creo8);

            Assert.Equal(creo7, ProE.GetCreoInstallDir("7.0"));
            Assert.Equal(creo8, ProE.GetCreoInstallDir("8.0"));
            Assert.Equal("", ProE.GetCreoInstallDir("9.0"));
        }

        [Fact]
        public void SolidworksInstallDir_FromSetupKey()
        {
            var installDir = Folder("sw");
            // The version is part of the key name, and the folder is a value of its Setup subkey.
            SetValue("SOFTWARE\\SolidWorks\\SOLIDWORKS " + version + "\\Setup", "SolidWorks Folder", installDir);

            Assert.Equal(installDir, Solidworks.GetSolidworksInstallDir(version));
            Assert.Equal("", Solidworks.GetSolidworksInstallDir(version + "X"));
        }

        [Fact]
        public void V5InstallDir_NewestOfThatOsWhoseFolderExists()
        {
            // Numbered subkeys of the version key, each giving an OS name and a folder.
            var key = "SOFTWARE\\Dassault Systemes\\" + version + "\\";
            SetValue(key + "0", "OSNAME", "INTEL");
            SetValue(key + "0", "DEST_FOLDER_OSDS", Folder("v5", "intel_a"));
            SetValue(key + "1", "OSNAME", "WIN64");
            SetValue(key + "1", "DEST_FOLDER_OSDS", Folder("v5old", "win_b64"));
            SetValue(key + "2", "OSNAME", "WIN64");
            SetValue(key + "2", "DEST_FOLDER_OSDS", Folder("v5", "win_b64"));
            SetValue(key + "3", "OSNAME", "WIN64");
            // Subkey 3 is the highest WIN64 entry, but its folder was never created, so the
            // expected result is subkey 2 and not the older 1.
            SetValue(key + "3", "DEST_FOLDER_OSDS", Path.Combine(root, "removed", "win_b64"));

            Assert.Equal(Path.Combine(root, "v5", "win_b64"), V5.GetV5InstallDir64(version));
            // The 32-bit lookup takes the INTEL entry, subkey 0.
            Assert.Equal(Path.Combine(root, "v5", "intel_a"), V5.GetV5InstallDir32(version));
        }

        [Fact]
        public void DefaultEnvFile_LastLinesOfEnvDirAndEnvName()
        {
            var osds = Folder("win_b64");
            // Without EnvDir.txt in the OSDS folder, both lookups are empty.
            Assert.Equal("", V5.GetDefaultEnvDir(osds));
            Assert.Equal("", V5.GetDefaultEnvFilePath(osds));

            var envDir = Folder("CATEnv");
            // Both text files hold two lines, and the expected values are the last lines with the
            // trailing newline dropped.
            WriteFile("old" + Environment.NewLine + envDir + Environment.NewLine, "win_b64", "EnvDir.txt");
            WriteFile("CATIA.V5R27.B27" + Environment.NewLine + "CATIA.V5R28.B28", "win_b64", "EnvName.txt");
            Assert.Equal(envDir, V5.GetDefaultEnvDir(osds));
            // The env file path stays empty until <env dir>\<env name>.txt exists.
            Assert.Equal("", V5.GetDefaultEnvFilePath(osds));

            var envFile = WriteFile("", "CATEnv", "CATIA.V5R28.B28.txt");
            Assert.Equal(envFile, V5.GetDefaultEnvFilePath(osds));
        }

        [Fact]
        public void MergeEnvText_ExtendsPathLinesForEachInstallDir()
        {
            var baseEnv = WriteFile(string.Join(Environment.NewLine,
                "CATInstallPath=C:\\V5",
                "CATDLLPath=C:\\V5\\code\\bin",
                "CATDictionaryPath=C:\\V5\\code\\dictionary",
                "CATGraphicPath=C:\\V5\\resources\\graphic",
                "CATMsgCatalogPath=C:\\V5\\resources\\msgcatalog",
                "catknowledgepath=C:\\V5\\resources\\knowledge",
                "PATH=C:\\V5\\code\\bin",
                "CATReferenceSettingPath="), "base.txt");

            // The two install folders are split by a semicolon, and the second one and the env
            // folder end in backslashes, which the expected output shows are dropped before
            // joining.
            Assert.True(V5.CreateOrMergeEnvTextForV5("D:\\A;D:\\B\\", Folder("osds"), Folder("env") + "\\", "New.txt", baseEnv));

            // Worked example: CATDLLPath=C:\V5\code\bin gains ;D:\A\code\bin;D:\B\code\bin in
            // install folder order, and the graphic path gains six folders per install folder.
            // CATInstallPath and the empty CATReferenceSettingPath stay unchanged, and the
            // lowercase catknowledgepath is still extended.
            Assert.Equal(new[]
            {
                "CATInstallPath=C:\\V5",
                "CATDLLPath=C:\\V5\\code\\bin;D:\\A\\code\\bin;D:\\B\\code\\bin",
                "CATDictionaryPath=C:\\V5\\code\\dictionary;D:\\A\\code\\dictionary;D:\\B\\code\\dictionary",
                "CATGraphicPath=C:\\V5\\resources\\graphic"
                    + ";D:\\A\\resources\\graphic;D:\\A\\resources\\graphic\\icons;D:\\A\\resources\\graphic\\figures"
                    + ";D:\\A\\resources\\graphic\\splashscreens;D:\\A\\resources\\graphic\\symbols;D:\\A\\resources\\graphic\\textures"
                    + ";D:\\B\\resources\\graphic;D:\\B\\resources\\graphic\\icons;D:\\B\\resources\\graphic\\figures"
                    + ";D:\\B\\resources\\graphic\\splashscreens;D:\\B\\resources\\graphic\\symbols;D:\\B\\resources\\graphic\\textures",
                "CATMsgCatalogPath=C:\\V5\\resources\\msgcatalog;D:\\A\\resources\\msgcatalog;D:\\B\\resources\\msgcatalog",
                "catknowledgepath=C:\\V5\\resources\\knowledge;D:\\A\\resources\\knowledge;D:\\B\\resources\\knowledge",
                "PATH=C:\\V5\\code\\bin;D:\\A\\code\\bin;D:\\B\\code\\bin",
                "CATReferenceSettingPath=",
            }, File.ReadAllLines(Path.Combine(root, "env", "New.txt")));
        }

        [Fact]
        public void CreateEnvText_WithoutBaseRunsSetcatenv()
        {
            var osds = Folder("osds");
            var envDir = Folder("env");
            // An empty base path and no setcatenv.exe under <osds>\code\bin leave nothing to start
            // from, so the call returns false.
            Assert.False(V5.CreateOrMergeEnvTextForV5(Path.Combine(root, "fbt"), osds, envDir, "New.txt", ""));

            // With setcatenv.exe copied from the test binaries into the OSDS code\bin folder, a
            // base file that doesn't exist is enough.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setcatenv.exe"), Path.Combine(Folder("osds", "code", "bin"), "setcatenv.exe"));
            Assert.True(V5.CreateOrMergeEnvTextForV5(Path.Combine(root, "fbt"), osds, envDir, "New.txt", Path.Combine(root, "none.txt")));

            // The OSDS folder's own code\bin comes before the new install folder's.
            Assert.Contains("CATDLLPath=" + osds + "\\code\\bin;" + Path.Combine(root, "fbt") + "\\code\\bin", File.ReadAllLines(Path.Combine(envDir, "New.txt")));
        }

        [Theory]
        [InlineData("intel_a")]
        [InlineData("win_b64")]
        public void CreateOrMergeEnvTextForUcpV5_WritesCyviraEnvFileForTheOsFolder(string osFolder)
        {
            // The OS folder name is taken from the end of the OSDS path, so the added path ends in
            // FBT\<os folder> below the version folder in root.
            var osds = Folder("B28", osFolder);
            var baseEnv = WriteFile("CATDLLPath=C:\\V5\\code\\bin", "base.txt");

            // The OSDS path ends in a backslash here, and the expected path still ends in the OS
            // folder name.
            Assert.True(V5.CreateOrMergeEnvTextForUcpV5(root, osds + "\\", version, baseEnv));

            var ucp = Path.Combine(Common.GetPluginFolderPath(), "CATIAV5", version, "CYVIRA_CATIAV5_UCP_" + version + ".txt");
            // TrimEnd ignores any trailing line break the writer leaves.
            Assert.Equal("CATDLLPath=C:\\V5\\code\\bin;" + Path.Combine(root, "CATIAV5_" + version, "FBT", osFolder) + "\\code\\bin",
                File.ReadAllText(ucp).TrimEnd());
        }
    }
}
