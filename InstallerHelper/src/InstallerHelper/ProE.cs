/*
 * Locates installations through HKEY_LOCAL_MACHINE registry lookups and writes a protk.dat
 * descriptor into a per-version plugin folder. GetProeInstallDir and GetCreoInstallDir read the
 * InstallDir value of a version subkey. GetProe1BatPath and GetParametric1BatPath build a launcher
 * path under that folder's bin directory and return it only if the file exists.
 * CreateProtkDatForProE first calls PrepareProePluginFolder so the target directory exists before
 * the file is written. Lookup failures, including registry access errors, end in an empty string
 * rather than an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;

namespace InstallerHelper
{
    public class ProE
    {
        /*
         * ProE用のProtkファイルの作成する
         */
        public static bool CreateProtkDatForProE(string installDir, string version)
        {
            // Protk.datファイルの保存先Folderを作成しPathを返す
            var protkFilepath = Path.Combine(PrepareProePluginFolder(version), "protk.dat");
            // Each key goes on its own line; AppendLine uses Environment.NewLine, so on Windows
            // the file gets CRLF line endings.
            var text = new StringBuilder();
            text.AppendLine("NAME PROE_FEAT_CAPTURER");

            // Paths are absolute under installDir: for example, installDir C:\App and version 4.0
            // give EXEC_FILE C:\App\Creo_4.0\dll\PDMProe.dll and TEXT_DIR
            // C:\App\Creo_4.0\text_fbt.
            var datDir = Path.Combine(installDir, "Creo_" + version);
            text.AppendLine("EXEC_FILE " + Path.Combine(datDir, "dll", "PDMProe.dll"));
            text.AppendLine("TEXT_DIR " + Path.Combine(datDir, "text_fbt"));
            text.AppendLine("REVISION Wildfire");
            text.AppendLine("STARTUP dll");
            text.AppendLine("END");
            // WriteAllText replaces any existing protk.dat, and write failures surface as
            // exceptions, so true is the only value this method returns.
            File.WriteAllText(protkFilepath, text.ToString());
            return true;
        }

        /*
         * 指定したバージョン番号のProeのインストールパスを取得する
         */
        public static string GetProeInstallDir(string version)
        {
            // version becomes the last segment of the key path; if that key is absent, OpenSubKey
            // returns null and the method falls through to an empty string.
            var researchPath = string.Format("SOFTWARE\\PTC\\Pro/ENGINEER\\{0}", version);
            try
            {
                using (var rkProeVersion = Registry.LocalMachine.OpenSubKey(researchPath))
                {
                    if (rkProeVersion != null)
                    {
                        // Last takes the final name in the order GetSubKeyNames reports; if there
                        // are no subkeys, Last throws and the catch turns this into an empty
                        // string.
                        var subKeyName = rkProeVersion.GetSubKeyNames()
                            .ToList()
                            .Last();
                        if(subKeyName != null)
                        {
                            // GetValue returns the default empty string when InstallDir is missing
                            // under an existing key; a non-string value makes the cast throw,
                            // which also ends in an empty string.
                            var value = Registry.GetValue("HKEY_LOCAL_MACHINE\\" + researchPath + "\\" + subKeyName, "InstallDir", "");
                            return (string)value;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // in case we are forbidden to open the key, just return nothing.
            }
            return "";
        }

        /*
         * 指定したバージョン番号のProeのBatパスを取得する
         */
        public static string GetProe1BatPath(string version)
        {
            var installDir = GetProeInstallDir(version);
            if (string.IsNullOrEmpty(installDir) == false)
            {
                // The launcher path is returned only if the file exists, so callers can treat an
                // empty result as not found.
                var batFilePath = Path.Combine(installDir, "bin", "proe1.bat");
                if (File.Exists(batFilePath))
                {
                    return batFilePath;
                }
            }
            return "";
        }

        /*
         * 指定したバージョン番号のCreoのインストールパスを取得する
         */
        public static string GetCreoInstallDir(string version)
        {
            // Roots are searched in list order; the Wow6432Node entries cover the registry view
            // used by 32-bit software.
            var preResearchDirs = new List<string>
            {
                "SOFTWARE\\PTC\\PTC Creo Parametric",
                "SOFTWARE\\Wow6432Node\\PTC\\PTC Creo Parametric",
            };
            try
            {
                // Parsing uses the invariant culture, so 4.0 reads the same under any locale, and
                // a non-numeric version throws, which returns an empty string. Below 4.5 the
                // version must be an exact subkey name; from 4.5 on it is matched against the
                // first two dot-separated parts of each subkey.
                if (double.Parse(version, System.Globalization.CultureInfo.InvariantCulture) < 4.5)
                {
                    // Only the pre-4.5 branch adds these two roots, after the first two, and the
                    // first root that holds the version key wins.
                    preResearchDirs.Add("SOFTWARE\\PTC\\Creo Parametric");
                    preResearchDirs.Add("SOFTWARE\\Wow6432Node\\PTC\\Creo Parametric");
                    foreach (var preResearchDir in preResearchDirs)
                    {
                        var subResearchPath = string.Format("{0}\\{1}", preResearchDir, version);
                        using (var rkCreoVersion = Registry.LocalMachine.OpenSubKey(subResearchPath))
                        {
                            if (rkCreoVersion != null)
                            {
                                // As in GetProeInstallDir, the last subkey name is used, and an
                                // empty subkey list ends in an empty string through the catch.
                                var subKeyName = rkCreoVersion.GetSubKeyNames()
                                    .ToList()
                                    .Last();

                                if (subKeyName != null)
                                {
                                    var value = Registry.GetValue("HKEY_LOCAL_MACHINE\\" + subResearchPath + "\\" + subKeyName, "InstallDir", "");
                                    return (string)value;
                                }
                            }
                        }
                    }
                }
                else
                {
                    string recentValue = "";
                    foreach (var preResearchDir in preResearchDirs)
                    {
                        using (var rkCreoVersion = Registry.LocalMachine.OpenSubKey(preResearchDir))
                        {
                            if (rkCreoVersion != null)
                            {
                                // サブフォルダを取得する
                                var subKeyName = "";
                                var subFolders = rkCreoVersion.GetSubKeyNames();
                                foreach (var subFolder in subFolders)
                                {
                                    var subVersion = subFolder.Split('.');
                                    if (subVersion.Count() >= 2
                                        && string.Format("{0}.{1}", subVersion[0], subVersion[1]) == version)
                                    {
                                        // The loop does not break, so the last matching subkey in
                                        // enumeration order is kept.
                                        subKeyName = subFolder;
                                    }
                                }

                                if (string.IsNullOrEmpty(subKeyName) == false)
                                {
                                    var value = Registry.GetValue("HKEY_LOCAL_MACHINE\\" + preResearchDir + "\\" + subKeyName, "InstallDir", "");
                                    if (!string.IsNullOrEmpty((string)value))
                                    {
                                        // A non-empty value from a later root overwrites one found
                                        // under an earlier root, so the Wow6432Node result takes
                                        // precedence when both roots have one.
                                        recentValue = (string)value;
                                    }
                                }
                            }
                        }
                    }
                    return recentValue;
                }
            }
            catch (Exception)
            {
                // in case we are forbidden to open the key, just return nothing.
            }
            return "";
        }

        /*
         * 指定したバージョン番号のCreoのBatパスを取得する
         */
        public static string GetParametric1BatPath(string version)
        {
            var installDir = GetCreoInstallDir(version);
            var batFileName = "parametric.bat";
            // Only the exact string 1.0 selects the numbered launcher name; every other version,
            // including 1, looks for parametric.bat.
            if(version == "1.0")
            {
                batFileName = "parametric1.bat";
            }
            if (!string.IsNullOrEmpty(installDir))
            {
                var batFilePath = Path.Combine(installDir, "bin", batFileName);
                if (File.Exists(batFilePath))
                {
                    return batFilePath;
                }
            }
            return "";
        }

        /*
         * プラグインフォルダのパスを組み立て、ディレクトリを作成する
         */
        private static string PrepareProePluginFolder(string version)
        {
            // The folder is the shared plugin base plus a fixed subfolder and the version, for
            // example base\Creo\4.0; CreateDirectory also creates any missing parent folders.
            var pluginDir = Path.Combine(Common.GetPluginFolderPath(), "Creo", version);
            if (!System.IO.Directory.Exists(pluginDir))
            {
                System.IO.Directory.CreateDirectory(pluginDir);
            }

            return pluginDir;
        }
    }
}
