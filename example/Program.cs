/*
 * Runs each step with the command-line values and prints its result. It looks up the 64-bit OSDS
 * folder for the version and, when one is found, builds the UCP environment file from the default
 * one. It then writes protk.dat and, given the four extra arguments, encrypts the password, mounts
 * the drive, logs the outcome and unmounts it. The printed file paths are rebuilt here from the
 * plugin folder, so they must match where the helper methods write. The exit code is 1 for a wrong
 * argument count and 0 otherwise, whatever each step returned.
 */
using System;
using System.IO;
using Elysium.CalriRa;
using InstallerHelper;

namespace Example
{
    /// <summary>
    /// Does what the installation's actions and the service do with the two parts: finds CATIA V5,
    /// writes the UCP environment file and Creo's protk.dat, then mounts and unmounts a network
    /// drive with a protected password, writing the outcome to the event log.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // Four to six arguments would be a partial mount setting, so they are refused as well.
            if (args.Length != 3 && args.Length != 7)
            {
                Console.Error.WriteLine("usage: Example.exe <V5 version> <Creo version> <install folder> [<drive letter> <UNC path> <user name> <password>]");
                return 1;
            }
            string v5Version = args[0], creoVersion = args[1], installDir = args[2];

            var osdsDir = V5.GetV5InstallDir64(v5Version);
            Console.WriteLine("CATIA V5 {0} 64-bit OSDS folder: {1}", v5Version, osdsDir);
            // An empty result means nothing was found for that version, so the environment file is
            // skipped but protk.dat is still written.
            if (!string.IsNullOrEmpty(osdsDir))
            {
                var baseEnvFile = V5.GetDefaultEnvFilePath(osdsDir);
                Console.WriteLine("Default environment file: {0}", baseEnvFile);
                var written = V5.CreateOrMergeEnvTextForUcpV5(installDir, osdsDir, v5Version, baseEnvFile);
                var ucpEnvFile = Path.Combine(Common.GetPluginFolderPath(), "CATIAV5", v5Version, "CYVIRA_CATIAV5_UCP_" + v5Version + ".txt");
                Console.WriteLine("UCP environment file {0}: {1}", ucpEnvFile, written);
                if (written)
                {
                    Console.WriteLine(File.ReadAllText(ucpEnvFile));
                }
            }

            var protkDat = Path.Combine(Common.GetPluginFolderPath(), "Creo", creoVersion, "protk.dat");
            Console.WriteLine("{0}: {1}", protkDat, ProE.CreateProtkDatForProE(installDir, creoVersion));
            Console.WriteLine(File.ReadAllText(protkDat));

            if (args.Length == 7)
            {
                var password = AesPassword.Encrypt(args[6]);
                Console.WriteLine("Encrypted password: {0}", password.EncryptedPassword);
                var logger = new EventLogger("Elysium.CalriRa.Example", 1000, 2000, 3000);
                var setting = new DriveMountSetting(args[3], args[4], args[5], password);
                string message;

                var mounted = setting.Mount(out message);
                Console.WriteLine("Mount: {0} {1}", mounted, message);
                if (mounted)
                {
                    // A first successful mount returns an empty message, as the tests expect, so
                    // the UNC path is logged instead.
                    logger.Info(string.IsNullOrEmpty(message) ? "Mounted " + args[4] : message);
                }
                else
                {
                    logger.Error(message);
                }

                // Unmount runs even after a failed mount, and its failure is logged as an error
                // too.
                var unmounted = setting.Unmount(out message);
                Console.WriteLine("Unmount: {0} {1}", unmounted, message);
                if (unmounted)
                {
                    logger.Info("Unmounted " + args[4]);
                }
                else
                {
                    logger.Error(message);
                }
            }
            return 0;
        }
    }
}
