/*
 * Connects a network share through the Windows networking API in mpr.dll, optionally under a drive
 * letter, and disconnects it again. A setting holds a UNC path, an optional drive letter and
 * optional credentials. Mount builds a NETRESOURCE from them through NetworkResource and passes
 * the user name and password only when both are set. It then turns the API's return code into a
 * success flag and a message. Unmount cancels the connection by drive letter, or by UNC path when
 * no letter is given; the password can be a PlainPassword or an AesPassword.
 */
using System.Runtime.InteropServices;

namespace Elysium.CalriRa
{
    public class DriveMountSetting
    {
        private readonly string driveLetter;
        private readonly string uncPath;
        private readonly string userName;
        private readonly IPassword password;

        /// <summary>
        /// Wraps the string in a PlainPassword, so a null or empty string counts as no password.
        /// </summary>
        public DriveMountSetting(string driveLetter, string uncPath, string userName, string plainPassword)
        {
            this.driveLetter = driveLetter;
            this.uncPath = uncPath;
            this.userName = userName;
            this.password = new PlainPassword(plainPassword);
        }

        public DriveMountSetting(string driveLetter, string uncPath, string userName, IPassword password)
        {
            this.driveLetter = driveLetter;
            this.uncPath = uncPath;
            this.userName = userName;
            this.password = password;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// Passed to WNetAddConnection2 as a pointer to the native NETRESOURCE structure, so the
        /// field order and the Unicode string marshalling must stay as they are.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class NetResource
        {
            public ResourceScope Scope;
            public ResourceType ResourceType;
            public ResourceDisplaytype DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        public enum ErrorCode : int
        {
            NO_ERROR = 0,
            ERROR_ALREADY_ASSIGNED = 85,
            ERROR_DEVICE_ALREADY_REMEMBERED = 1202,
        }

        public enum ResourceScope : int
        {
            Connected = 0x00000001,
            GlobalNetwork = 0x00000002,
            Remembered = 0x00000003,
            Recent = 0x00000004,
            Context = 0x00000005,
        }

        public enum ResourceType : int
        {
            Any = 0x00000000,
            Disk = 0x00000001,
            Print = 0x00000002,
            Reserved = 0x00000008,
        }

        public enum ResourceDisplaytype : int
        {
            Generic = 0x00000000,
            Domain = 0x00000001,
            Server = 0x00000002,
            Share = 0x00000003,
            File = 0x00000004,
            Group = 0x00000005,
            Network = 0x00000006,
            Root = 0x00000007,
            Shareadmin = 0x00000008,
            Directory = 0x00000009,
            Tree = 0x0000000a,
            Ndscontainer = 0x0000000b,
        }

        /// <summary>
        /// Builds a fresh structure on each read. Scope is 0, which is not a named member;
        /// WNetAddConnection2 reads only the type, local name, remote name and provider. A null
        /// LocalName connects to the share without assigning a drive letter.
        /// </summary>
        private NetResource NetworkResource
        {
            get
            {
                return new NetResource()
                {
                    Scope = default(ResourceScope),
                    ResourceType = ResourceType.Any,
                    DisplayType = ResourceDisplaytype.Share,
                    RemoteName = uncPath,
                    LocalName = string.IsNullOrEmpty(driveLetter) ? null : driveLetter
                };
            }
        }

        /// <summary>
        /// すくなとも UNCパスを指定しているか
        /// </summary>
        public bool Mountable()
        {
            return !string.IsNullOrEmpty(uncPath);
        }

        /// <summary>
        /// 全情報なし状態か
        /// </summary>
        public bool Empty()
        {
            // All four parts must be empty; password must not be null here, since its Empty is
            // read.
            return string.IsNullOrEmpty(driveLetter) && string.IsNullOrEmpty(uncPath) && string.IsNullOrEmpty(userName) && password.Empty;
        }

        /// <summary>
        /// 共有ドライブを接続する
        /// </summary>
        public bool Mount(out string message)
        {
            //! UNCパスがなければどうにもできない
            if (!Mountable())
            {
                message = "Drive Mount Setting is insufficient. Stop trying to mount.";
                return false;
            }

            //! 分岐: UNCパス認証用にユーザ名、パスワードの指定があるか
            int rc;
            if (MountUserConfigured())
            {
                // Flags 0 means the connection is not saved to the user profile, so it is not
                // restored at the next logon.
                rc = WNetAddConnection2(NetworkResource, password.PlainValue, userName, 0);
            }
            else
            {
                // Null credentials make the API use those of the current security context. For
                // example, user name "svc" with an empty PlainPassword is not Configured, so this
                // branch runs.
                rc = WNetAddConnection2(NetworkResource, null, null, 0);
            }

            //! 分岐: Windows API呼び出しの戻り値で分岐
            switch ((ErrorCode)rc)
            {
                case ErrorCode.ERROR_ALREADY_ASSIGNED:
                    {
                        message = "Already mounted. Nothing to do.";
                        return true;
                    }

                case ErrorCode.ERROR_DEVICE_ALREADY_REMEMBERED:
                    {
                        message = "Attempted reassignment of remembered drive.";
                        return true;
                    }

                case ErrorCode.NO_ERROR:
                    {
                        message = "";
                        return true;
                    }
                default:
                    {
                        // The message names the user but not the password.
                        message = string.Format(@"WNetAddConnection2() failed by rc={0}
                        UncPath: {1}
                        DriveLetter: {2}
                        UserName: {3}
                        ", rc, uncPath, driveLetter, userName);
                        return false;
                    }
            }
        }

        /// <summary>
        /// 共有ドライブを切断する
        /// </summary>
        public bool Unmount(out string message)
        {
            // Uses the same name the connection was made under. Force true disconnects even when
            // files on the share are still open, and flags 0 leaves the user profile unchanged.
            int rc = WNetCancelConnection2(string.IsNullOrEmpty(driveLetter) ? uncPath : driveLetter, 0, true);

            if ((ErrorCode)rc == ErrorCode.NO_ERROR)
            {
                message = "";
                return true;
            }
            else
            {
                message = string.Format(@"WNetCancelConnection2() failed by rc={0}
                        UncPath: {1}
                        DriveLetter: {2}
                        UserName: {3}
                        ", rc, uncPath, driveLetter, userName);
                return false;
            }
        }

        /// <summary>
        /// Evaluated left to right, so with no user name the password is not consulted.
        /// </summary>
        private bool MountUserConfigured()
        {
            return (!string.IsNullOrEmpty(userName)) && (password.Configured);
        }
    }
}
