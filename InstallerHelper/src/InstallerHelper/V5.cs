/*
 * Builds an environment text file and locates installation folders through the registry.
 * CreateOrMergeEnvTextForV5 is the entry point: if a base environment file exists, it copies that
 * file line by line and appends plugin folders to known path variables; otherwise it runs
 * setcatenv.exe from the installation to generate a new file. CreateOrMergeEnvTextForUcpV5 derives
 * the output folder, install subfolder and file name from a version, then delegates to it.
 * GetDefaultEnvDir and GetDefaultEnvFilePath read small pointer text files in osdsDir, and
 * GetV5InstallDir picks the highest-numbered qualifying registry entry for an OS name.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace InstallerHelper
{
    public class V5
    {
        /*
         * 新規環境設定ファイルを作成する
         */
        private static bool CreateEnvTextForV5(string installDir, string osdsDir, string envDirPath, string catEnvFileName)
        {
            // The tool must exist under osdsDir\code\bin; without it no process is started and
            // false is returned.
            var pathName = Path.Combine(osdsDir, "code", "bin", "setcatenv.exe");
            if (!File.Exists(pathName))
            {
                return false;
            }

            // Make Para
            var arg = "";
            // 設定対象フォルダ
            arg += " -p \"" + osdsDir + ";" + installDir + "\"";
            // 作成する環境設定ファイル名
            arg += " -e \"" + catEnvFileName + "\"";
            // 作成する環境設定ファイルの格納パス
            arg += " -d \"" +envDirPath+ "\"";
            // 内容を固定化させるためのその他のパラメータ
            arg += " -icon no";
            // Example: osdsDir C:\O, installDir C:\I, name a.txt and folder C:\E give -p
            // "C:\O;C:\I" -e "a.txt" -d "C:\E" -icon no -menu no. Callers trim trailing
            // backslashes so that no quoted path ends in \", which the command-line parser would
            // read as an escaped quote.
            arg += " -menu no";

            // 実行バイナリ、パラメータなどを設定する
            System.Diagnostics.ProcessStartInfo psInfo = new System.Diagnostics.ProcessStartInfo();
            psInfo.FileName = pathName;
            psInfo.Arguments = arg;
            psInfo.CreateNoWindow = true;           // コンソール・ウィンドウを開かない
            // Redirecting the output streams requires UseShellExecute to be false; if it were
            // true, Start would throw.
            psInfo.UseShellExecute = false;         // シェル機能を使用しない
            psInfo.RedirectStandardOutput = true ;  // 標準出力をバッファに保存
            psInfo.RedirectStandardError = true ;   // エラー出力をバッファに保存

            try
            {
                // アプリケーションの起動
                Process p = System.Diagnostics.Process.Start(psInfo);

                // プロセスが終了するまでタイムアウト付きで待機する
                p.WaitForExit(10000);

                // 標準出力をバッファに保存
                Console.WriteLine(p.StandardOutput.ReadToEnd());
                Console.WriteLine(p.StandardError.ReadToEnd());
                // Output is read only after the wait, which lasts at most 10 seconds. The result
                // is true whenever nothing threw, whatever the tool's exit code.
                return true;
            }
            catch(System.Exception e)
            {
                // Start failures are written to the console and turn into false.
                Console.WriteLine(e.Message);
            }
            return false;
        }

        /*
         * V5のデフォルトの環境設定Fileのフォルダパスを取得する
         */
        public static string GetDefaultEnvDir(string osdsDir)
        {
            // EnvDir.txt must sit directly in osdsDir; if it is missing, the result is an empty
            // string.
            var txtFilePath = Path.Combine(osdsDir, "EnvDir.txt");
            string value = "";
            if (!File.Exists(txtFilePath))
            {
                return value;
            }

            using (StreamReader sr = new StreamReader(txtFilePath))
            {
                // Every line is read and only the last one is kept, so an empty file also yields
                // an empty string.
                while (sr.Peek() > -1)
                {
                    value = sr.ReadLine();
                }
            }
            return value;
        }

        /*
         * V5のデフォルトの環境設定Fileのパスを取得する
         */
        public static string GetDefaultEnvFilePath(string osdsDir)
        {
            var folderPath = GetDefaultEnvDir(osdsDir);
            string fileName = "";
            string value = "";
            var txtFilePath = Path.Combine(osdsDir, "EnvName.txt");
            if (!File.Exists(txtFilePath))
            {
                return value;
            }

            using (StreamReader sr = new StreamReader(txtFilePath))
            {
                // As in GetDefaultEnvDir, the last line of EnvName.txt is taken as the name; the
                // .txt extension is added below.
                while (sr.Peek() > -1)
                {
                    fileName = sr.ReadLine();
                }
            }

            // Example: EnvDir.txt ending in C:\Env and EnvName.txt ending in Base give
            // C:\Env\Base.txt, which is returned only if that file exists. If EnvDir.txt is
            // missing, folderPath is empty and the name is checked relative to the current
            // directory.
            value = Path.Combine(folderPath, fileName + ".txt");
            if (!File.Exists(value))
            {
                return "";
            }
            return value;
        }

        /*
         * infrastructure用の環境設定Fileをテキストマージする
         */
        private static bool MergeEnvTextForV5(string installDir, string newEnvFileDir, string newEnvFileName, string catEnvFilePath)
        {
            // Without a base file, nothing is written and false is returned.
            if (File.Exists(catEnvFilePath) == false)
            {
                return false;
            }

            bool rtn = true;
            var newEnvPath = System.IO.Path.Combine(newEnvFileDir, newEnvFileName);
            // installDir may hold several folders separated by semicolons, and each one is
            // appended in that order.
            var installDirs = installDir.Split(';');

            using (StreamReader sr = new StreamReader(catEnvFilePath))
            {
                // The writer creates or overwrites the target file before any line is read.
                using (StreamWriter sw = new StreamWriter(newEnvPath))
                {
                    try
                    {
                        while (sr.Peek() > -1)
                        {
                            var getLine = sr.ReadLine();
                            // Each directory is tested against the same line, and an extended line
                            // still begins with its key, so every directory gets added. Example:
                            // installDir C:\A;C:\B turns PATH=X into
                            // PATH=X;C:\A\code\bin;C:\B\code\bin. Key matching ignores case, and
                            // lines with any other key are copied unchanged.
                            for (int i = 0; i < installDirs.Length; i++)
                            {
                                if (getLine.StartsWith("CATDLLPath=", System.StringComparison.CurrentCultureIgnoreCase))
                                {
                                    getLine += ";" + installDirs[i] + "\\code\\bin";
                                }
                                else if (getLine.StartsWith("CATDictionaryPath=", System.StringComparison.CurrentCultureIgnoreCase))
                                {
                                    getLine += ";" + installDirs[i] + "\\code\\dictionary";
                                }
                                else if (getLine.StartsWith("CATGraphicPath=", System.StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // CATGraphicPath gets six folders per directory: the graphic
                                    // root and five of its subfolders.
                                    getLine += ";" + installDirs[i] + "\\resources\\graphic";
                                    getLine += ";" + installDirs[i] + "\\resources\\graphic\\icons";
                                    getLine += ";" + installDirs[i] + "\\resources\\graphic\\figures";
                                    getLine += ";" + installDirs[i] + "\\resources\\graphic\\splashscreens";
                                    getLine += ";" + installDirs[i] + "\\resources\\graphic\\symbols";
                                    getLine += ";" + installDirs[i] + "\\resources\\graphic\\textures";
                                }
                                else if (getLine.StartsWith("CATMsgCatalogPath=", System.StringComparison.CurrentCultureIgnoreCase))
                                {
                                    getLine += ";" + installDirs[i] + "\\resources\\msgcatalog";
                                }
                                else if (getLine.StartsWith("CATKnowledgePath=", System.StringComparison.CurrentCultureIgnoreCase))
                                {
                                    getLine += ";" + installDirs[i] + "\\resources\\knowledge";
                                }
                                else if (getLine.StartsWith("PATH=", System.StringComparison.CurrentCultureIgnoreCase))
                                {
                                    getLine += ";" + installDirs[i] + "\\code\\bin";
                                }
                            }
                            sw.WriteLine(getLine);
                        }
                    }
                    catch (Exception e)
                    {
                        // 例外処理
                        Console.WriteLine(e.Message);
                        // A read or write error stops copying, leaving the lines already written
                        // in the file, and the method reports false.
                        rtn = false;
                    }
                }
            }
            return rtn;
        }

        /*
         * 新規環境設定ファイルを作成する or 現行の環境設定ファイルをテキストマージする
         */
        public static bool CreateOrMergeEnvTextForV5(string installDir, string osdsDir, string envFileDir, string envFileName, string baseEnvFilePath)
        {
            // The branch depends only on whether baseEnvFilePath exists. osdsDir is used only when
            // a new file is generated, and envFileName is the full file name in both cases.
            if (File.Exists(baseEnvFilePath))
            {
                // Trailing backslashes are trimmed from folder arguments so that later
                // concatenation, such as a folder plus \code\bin, does not double the separator.
                return MergeEnvTextForV5(RemoveEndBackslash(installDir), RemoveEndBackslash(envFileDir), envFileName, baseEnvFilePath);
            }
            else
            {
                return CreateEnvTextForV5(RemoveEndBackslash(installDir), RemoveEndBackslash(osdsDir), RemoveEndBackslash(envFileDir), envFileName);
            }
        }

        /*
         * UCP用の環境設定Fileをデフォルトの環境設定Fileをもとにテキストマージする
         */ 
        public static bool CreateOrMergeEnvTextForUcpV5(string installDir, string osdsDir, string version, string baseEnvFilePath)
        {
            // UCPプラグインフォルダを作成する
            var ucpPluginFolderPath = Path.Combine(Common.GetPluginFolderPath(), "CATIAV5", version);
            // The output folder is the shared plugin base plus CATIAV5 and the version; it is
            // created here before being passed on.
            if (!Directory.Exists(ucpPluginFolderPath))
            {
                Directory.CreateDirectory(ucpPluginFolderPath);
            }

            // 32bit or 64bitの判定を行う
            var targetOsFolderName = RemoveEndBackslash(osdsDir).EndsWith("intel_a") ? "intel_a" : "win_b64";

            // インストールパスを作成する
            var ucpInstallDir = Path.Combine(installDir, "CATIAV5_" + version, "FBT", targetOsFolderName);

            // 環境設定ファイル名を作成する
            var ucpEnvFileName = "CYVIRA_CATIAV5_UCP_" + version + ".txt";
            // osdsDir decides the platform subfolder: a path ending in intel_a, with or without a
            // trailing backslash, selects intel_a, and any other path selects win_b64. For
            // example, version X gives installDir\CATIAV5_X\FBT\win_b64 and a file name made of
            // the fixed prefix, X and .txt.
            return CreateOrMergeEnvTextForV5(ucpInstallDir, osdsDir, ucpPluginFolderPath, ucpEnvFileName, baseEnvFilePath);
        }

        /*
         * 指定したバージョン番号のV5(32bit用)のインストールパスを取得する
         */
        public static string GetV5InstallDir32(string version)
        {
            // INTEL is compared exactly with each entry's OSNAME registry value.
            return GetV5InstallDir(version, "INTEL");
        }

        /*
         * 指定したバージョン番号のV5(64bit用)のインストールパスを取得する
         */
        public static string GetV5InstallDir64(string version)
        {
            return GetV5InstallDir(version, "WIN64");
        }

        /*
         * 指定したバージョン番号のV5(OS 32/64bit)のインストールパスを取得する
         */
        public static string GetV5InstallDir(string version, string targetOsName)
        {
            // version is used as a subkey of a fixed root. When no entry qualifies, recentValue
            // stays null, so this method returns null rather than an empty string; registry errors
            // return an empty string.
            var v5Dir = string.Format("SOFTWARE\\Dassault Systemes\\{0}", version);
            try
            {
                int cmpVer = -1;
                string recentValue = null;
                using (var rkV5Version = Registry.LocalMachine.OpenSubKey(v5Dir))
                {
                    if (rkV5Version != null)
                    {
                        foreach (var subKey in rkV5Version.GetSubKeyNames())
                        {
                            int num;
                            // Only subkeys whose names parse as integers are candidates; all
                            // others are skipped.
                            if (!int.TryParse(subKey, out num))
                            {
                                continue;
                            }

                            // Entries that are not above the best accepted number are skipped, so
                            // the highest qualifying number wins regardless of enumeration order.
                            // Example: with subkeys 0, 2 and 1, where 2 has the wrong OSNAME, the
                            // folder comes from 1.
                            if (num <= cmpVer)
                            {
                                continue;
                            }

                            var researchPath = string.Format("{0}\\{1}", v5Dir, subKey);
                            using(var rkV5 = Registry.LocalMachine.OpenSubKey(researchPath))
                            {
                                if (rkV5 == null)
                                {
                                    continue;
                                }
                                var rkFullPath = string.Format("HKEY_LOCAL_MACHINE\\{0}", researchPath);
                                var osName = (string)Registry.GetValue(rkFullPath, "OSNAME", null);
                                // OSNAME must equal targetOsName exactly, including case; a
                                // missing value reads as null and never matches.
                                if (osName != targetOsName)
                                {
                                    continue;
                                }
                                var dest_osds = (string)Registry.GetValue(rkFullPath, "DEST_FOLDER_OSDS", null);
                                // The folder must exist on disk. cmpVer advances only when an
                                // entry is accepted, so a rejected higher entry does not hide a
                                // lower valid one.
                                if (!string.IsNullOrEmpty(dest_osds) && Directory.Exists(dest_osds))
                                {
                                    recentValue = dest_osds;
                                    cmpVer = num;
                                }
                            }
                        }
                    }
                }
                return recentValue;
            }
            catch (Exception)
            {
                // in case we are forbidden to open the key, just return nothing.
            }
            return "";
        }

        /*
         * 文字列の最後に\がある場合はそれを削除する
         */
        private static string RemoveEndBackslash(string str)
        {
            // All trailing backslashes are removed and nothing else, so C:\X\ becomes C:\X; a null
            // str makes TrimEnd throw.
            char[] charsToTrim = { '\\' };
            return str.TrimEnd(charsToTrim);
        }
    }
}
