/*
 * Finds the install folder for a given version by scanning the subkeys of one HKEY_LOCAL_MACHINE
 * key and reading a folder value from the matching subkey's Setup child. It returns an empty
 * string when nothing matches or the registry cannot be read.
 */
using System;
using Microsoft.Win32;

namespace InstallerHelper
{
    public class Solidworks
    {
        /*
         * 指定したバージョン番号のsolidworksのインストールパスを取得する
         */
        public static string GetSolidworksInstallDir(string version)
        {
            try
            {
                using (var rkSolidworks = Registry.LocalMachine.OpenSubKey("SOFTWARE\\SolidWorks"))
                {
                    string value;
                    if(rkSolidworks == null)
                    {
                        return "";
                    }

                    foreach(var subDir in rkSolidworks.GetSubKeyNames())
                    {
                        var researchPath = string.Format("{0}\\{1}\\{2}", "SOFTWARE\\SolidWorks", subDir, "Setup");
                        // Subkey names are lowercased but version is not, so the version must be
                        // given in lowercase; for example, version 2020 matches subkey SolidWorks
                        // 2020. A match whose value is empty lets the scan continue with later
                        // subkeys.
                        if (subDir.ToLower() == "solidworks " + version)
                        {
                            value = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + researchPath, "SolidWorks Folder", "");
                            if(!string.IsNullOrEmpty(value))
                            {
                                return value;
                            }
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
    }
}
