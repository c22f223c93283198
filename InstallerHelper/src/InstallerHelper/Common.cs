/*
 * Gives a fixed-named folder under the machine-wide application data folder, and the plugin files
 * are looked for below it.
 */
using System;
using System.IO;

namespace InstallerHelper
{
    public class Common
    {
        /*
         * 製品のプラグインフォルダ(全ユーザ共通)のパスを取得する
         */
        public static string GetPluginFolderPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CYVIRA");
        }
    }
}
