/*
 * Lists, creates and changes membership of user accounts and groups through Netapi32 and advapi32,
 * on a named server or, when serverName is null, on the local computer. The isGlobal flag chooses
 * between the NetGroup* functions and the NetLocalGroup* functions. Enumerations ask for all
 * entries in one call and copy the native buffer into structures with
 * InteropHelper.MarshalToStructArray, which releases the buffer through NetApiBufferFree. Each
 * returned name is then qualified by GetFullName, which calls GetAuthority and LookupAccountName.
 * Incoming names lose any prefix up to the first backslash before they reach the Net calls. Any
 * non-zero status becomes a Win32Exception whose message comes from DecodeError.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Cyvoto.CertManager
{
    public static class UsersAndGroupsInterop
    {
        /// <summary>
        /// The Net* functions return their status directly, so callers compare the return value
        /// with 0 instead of reading the last error. The buffers they allocate belong to the caller
        /// until NetApiBufferFree is called on them.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int NetLocalGroupEnum([MarshalAs(UnmanagedType.LPWStr)] string servername,
   int level, out IntPtr buffer, int prefmaxlen, out int entriesread, out int totalentries, ref int resume_handle);

        [DllImport("Netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int NetGroupEnum([MarshalAs(UnmanagedType.LPWStr)] string servername,
   int level, out IntPtr buffer, int prefmaxlen, out int entriesread, out int totalentries, ref int resume_handle);

        [DllImport("Netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int NetUserEnum([MarshalAs(UnmanagedType.LPWStr)] string servername,
   int level, int filter, out IntPtr buffer, int prefmaxlen, out int entriesread, out int totalentries, ref int resume_handle);

        [DllImport("Netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int NetUserAdd([MarshalAs(UnmanagedType.LPWStr)] string servername,
   int level, out IntPtr buffer, ref int resume_handle);

        [DllImport("Netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int NetLocalGroupGetMembers([MarshalAs(UnmanagedType.LPWStr)] string servername, [MarshalAs(UnmanagedType.LPWStr)] string groupname,
    int level, out IntPtr buffer, int prefmaxlen, out int entriesread, out int totalentries, ref int resume_handle);

        [DllImport("Netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int NetGroupGetUsers([MarshalAs(UnmanagedType.LPWStr)] string servername, [MarshalAs(UnmanagedType.LPWStr)] string groupname,
            int level, out IntPtr Infos, int prefmaxlen, out int entriesread, out int totalentries, ref int resume_handle);

        [DllImport("Netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int NetLocalGroupAdd([MarshalAs(UnmanagedType.LPWStr)] string servername, int level, IntPtr buffer, out int parm_err);

        /// <summary>
        /// Passed as the free callback to InteropHelper.MarshalToStructArray, so an enumeration
        /// buffer is released once its entries have been copied.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// A single LOCALGROUP_MEMBERS_INFO_3 is passed by ref with totalentries 1, so its address
        /// serves as a one-element member array.
        /// </summary>
        [DllImport("NetApi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int NetLocalGroupAddMembers(
            string servername,
            string groupname,
            uint level,
            ref LOCALGROUP_MEMBERS_INFO_3 buf,
            uint totalentries);

        [DllImport("NetApi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int NetLocalGroupDelMembers(
            string serverName,
            string groupName,
            uint level,
            ref LOCALGROUP_MEMBERS_INFO_3 buf,
            uint totalentries);

        /// <summary>
        /// These take a bare account name, which is why the global paths below keep only the part
        /// after a backslash.
        /// </summary>
        [DllImport("NetApi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int NetGroupAddUser(
            string serverName,
            string groupName,
            string userName);

        [DllImport("NetApi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int NetGroupDelUser(
    string serverName,
    string groupName,
    string userName);

        [DllImport("NetApi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int NetGroupAdd(
string serverName,
int level,
IntPtr buffer,
out int parm_err);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountSid(
            string lpSystemName,
            IntPtr lpSid,
            StringBuilder AccountName,
            ref uint cchName,
            StringBuilder ReferencedDomainName,
            ref uint cchReferencedDomainName,
            out SID_NAME_USE peUse);

        /// <summary>
        /// SetLastError = true lets GetAuthority read the failure code with
        /// Marshal.GetLastWin32Error after this returns false.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountName(
            string lpSystemName,
            string lpAccountName,
            [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
            ref Int32 cbSid,
            StringBuilder ReferencedDomainName,
            ref Int32 cchReferencedDomainName,
            out SID_NAME_USE peUse);

        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr hMem);

        #region Structures
        [StructLayout(LayoutKind.Sequential)]
        private struct GROUP_INFO_0
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string name;
        }

        /// <summary>
        /// Sequential layout and LPWStr fields let Marshal.PtrToStructure turn each native string
        /// pointer into a managed string. The field order must follow the native record, because
        /// MarshalToStructArray advances by Marshal.SizeOf for each element.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GROUP_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string name;
            [MarshalAs(UnmanagedType.LPWStr)] public string comment;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct GROUP_INFO_3
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string name;
            [MarshalAs(UnmanagedType.LPWStr)] public string comment;
            public IntPtr SID;
            public int Attributes;
        }

        /// <summary>
        /// These are the level-1 entries read from NetGroupGetUsers; only name is used, and it
        /// becomes the result of GetUsersInGroup.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct GROUP_USERS_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string name;
            public uint attributes;
        }

        /// <summary>
        /// This level-3 member record holds one string. It is used both to read local group members
        /// and to pass a single member to the add and delete calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LOCALGROUP_MEMBERS_INFO_3
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string DomainAndName;
        }

        /// <summary>
        /// DecodeError reports a status by its member name when it appears here, and otherwise as
        /// hexadecimal text.
        /// </summary>
        private enum NetworkErrors
        {
            NERR_Success = 0x0,
            ERROR_ACCESS_DENIED = 5,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_INVALID_LEVEL = 124,
            ERROR_MORE_DATA = 234,
            ERROR_NO_SUCH_ALIAS = 1376,
            ERROR_MEMBER_IN_ALIAS = 1378,
            ERROR_ALIAS_EXISTS = 1379,
            ERROR_NO_SUCH_MEMBER = 1387,
            NERR_Base = 0x834,
            NERR_GroupNotFound = 0x8AC,
            NERR_GroupExists = 0x8AF,
            NERR_UserExists = 0x8B0,
            NERR_SpeGroupOp = 0x8BA,
            NERR_UserInGroup = 0x8BC,
            NERR_UserNotFound = 0x8AD,
            NERR_ResourceExists = 0x8B1,
            NERR_NotPrimary = 0x8B2,
            NERR_InvalidComputer = 0x92F,
            NERR_BufTooSmall = 0x84b,
        }

        /// <summary>
        /// Values start at 1 and count up, so SidTypeGroup is 2 and SidTypeComputer is 9.
        /// LookupAccountName fills it, but GetAuthority does not read it.
        /// </summary>
        private enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        /// <summary>
        /// Stored in USER_INFO_1.privilege; with an int underlying type it occupies a 4-byte
        /// integer in the native record.
        /// </summary>
        public enum UserPriv
        {
            USER_PRIV_GUEST = 0x0000,
            USER_PRIV_USER = 0x0001,
            USER_PRIV_ADMIN = 0x0002
        }

        /// <summary>
        /// NetUserEnum fills this level-1 user record; GetAllUsers rewrites only name, with the
        /// authority prefix added.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct USER_INFO_1
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string name;
            [MarshalAs(UnmanagedType.LPWStr)] public string password;
            public int password_age;
            public UserPriv privilege;
            [MarshalAs(UnmanagedType.LPWStr)] public string homedir;
            [MarshalAs(UnmanagedType.LPWStr)] public string comment;
            public int flags;
            [MarshalAs(UnmanagedType.LPWStr)] public string scriptpath;
        }
        #endregion


        /// <summary>
        /// Translates the NetworkError into a string.
        /// </summary>
        /// <param name="res"></param>
        /// <returns></returns>
        private static string DecodeError(int res)
        {
            // Enum.IsDefined tests the raw int against the member values. For example, 0x8AC
            // yields "NERR_GroupNotFound", while 1332 falls through and yields "Error 0x534".
            if (Enum.IsDefined(typeof(NetworkErrors), res))
            {
                return ((NetworkErrors) res).ToString();
            }
            return "Error 0x" + res.ToString("x");
        }

        /// <summary>
        /// Enumerates all groups on the local computer.
        /// </summary>
        /// <returns></returns>
        public static GROUP_INFO_1[] GetAllGroups(bool isGlobal)
        {
            // A null server name makes the Net calls act on the local computer.
            return GetAllGroups(isGlobal, null);
        }

        /// <summary>
        /// Enumerates all groups in the domain.
        /// </summary>
        /// <returns></returns>
        public static GROUP_INFO_1[] GetAllGroups(bool isGlobal, string serverName)
        {
            int result = 0;
            int level = 1;
            IntPtr buffer = IntPtr.Zero;
            // The value -1 asks the API to allocate a buffer large enough for all entries.
            // resume_handle starts at 0 and is never passed back, so only one call is made.
            int max_size = -1;
            int entries_read, total_entries;
            int resume_handle = 0;

            GROUP_INFO_1[] groups = null;
            // Both branches request level 1 and read each entry as GROUP_INFO_1, a name followed
            // by a comment.
            if (isGlobal)
            {
                result = NetGroupEnum(
                    serverName,  // Name of remote server
                    level,           // Level 1
                    out buffer,      // Pointer to buffer for results
                    max_size,  // Return all data
                    out entries_read,// Number of entries read
                    out total_entries,// Total number of entries in the server
                    ref resume_handle);

                if (result == 0)
                {
                    // The copy frees buffer with NetApiBufferFree in its finally block. When
                    // entries_read is 0 it returns an empty array instead.
                    groups = InteropHelper.MarshalToStructArray<GROUP_INFO_1>(buffer, entries_read,
                        new Action<IntPtr>(p => NetApiBufferFree(p)));
                }
            }
            else
            {
                result = NetLocalGroupEnum(
                    serverName,  // Name of remote server
                    level,           // Level 1
                    out buffer,      // Pointer to buffer for results
                    max_size,  // Return all data
                    out entries_read,// Number of entries read
                    out total_entries,// Total number of entries in the server
                    ref resume_handle);

                if (result == 0)
                {
                    groups = InteropHelper.MarshalToStructArray<GROUP_INFO_1>(buffer, entries_read,
                        new Action<IntPtr>(p => NetApiBufferFree(p)));
                }
            }

            // Any non-zero status, including ERROR_MORE_DATA (234), throws here, so groups is only
            // read below after a successful call.
            if (result != 0)
            {
                // Throw Exception with Windows error message
                string strError = DecodeError(result);
                throw new Win32Exception(result, strError);
            }

            // Each name is qualified by its own LookupAccountName lookup. With authority "HOST",
            // "Staff" becomes "HOST\Staff". A failed lookup throws out of the whole enumeration.
            for (int i = 0; i < groups.Length; i++)
            {
                string fullName = GetFullName(serverName, groups[i].name);
                groups[i].name = fullName;
            }
            return groups;
        }

        public static USER_INFO_1[] GetAllUsers(string serverName)
        {
            int result = 0;
            int level = 1;
            IntPtr buffer = IntPtr.Zero;
            int max_size = -1;
            int entries_read, total_entries;
            int resume_handle = 0;

            USER_INFO_1[] users = null;
            // Users follow the same single-call, level-1 pattern as GetAllGroups, and the buffer
            // is released by the same callback.
            result = NetUserEnum(
            serverName,  // Name of remote server
            level,           // Level 1
            0,               // Any users
            out buffer,      // Pointer to buffer for results
            max_size,  // Return all data
            out entries_read,// Number of entries read
            out total_entries,// Total number of entries in the server
            ref resume_handle);

            if (result == 0)
            {
                users = InteropHelper.MarshalToStructArray<USER_INFO_1>(buffer, entries_read,
                    new Action<IntPtr>(p => NetApiBufferFree(p)));
            }

            if (result != 0)
            {
                // Throw Exception with Windows error message
                string strError = DecodeError(result);
                throw new Win32Exception(result, strError);
            }

            // As with groups, each user name is prefixed with the authority reported by
            // LookupAccountName, for example "bob" becomes "HOST\bob".
            for (int i = 0; i < users.Length; i++)
            {
                string fullName = GetFullName(serverName, users[i].name);
                users[i].name = fullName;
            }
            return users;
        }

        /// <summary>
        /// Enumerates all users in a group in the domain.
        /// </summary>
        /// <param name="groupName">Name of the group</param>
        /// <returns>List of all Users in the specified Group.</returns>
        public static string[] GetUsersInGroup(bool isGlobal, string groupName)
        {
            return GetUsersInGroup(isGlobal, null, groupName);
        }

        /// <summary>
        /// Enumerates all users in a group in the domain.
        /// </summary>
        /// <param name="groupName">Name of the group</param>
        /// <returns>List of all Users in the specified Group.</returns>
        public static string[] GetUsersInGroup(bool isGlobal, string serverName, string groupName)
        {
            // The Net group functions take a bare group name, so "HOST\Staff" is reduced to
            // "Staff" here.
            groupName = GetNameWithoutAuthority(groupName);

            int result = 0;
            int level;
            IntPtr buffer = IntPtr.Zero;
            int max_size = -1;
            int entries_read, total_entries;
            int resume_handle = 0;

            string[] outUsers = null;
            // The global path reads level-1 GROUP_USERS_INFO_1 names. The local path reads level-3
            // DomainAndName strings.
            if (isGlobal)
            {
                GROUP_USERS_INFO_1[] users = null;
                level = 1;
                result = NetGroupGetUsers(
                serverName,  // Name of remote server
                groupName, // Group name
                level,           // Level 1
                out buffer,      // Pointer to buffer for results
                max_size,  // Return all data
                out entries_read,// Number of entries read
                out total_entries,// Total number of entries in the server
                ref resume_handle);

                if (result == 0)
                {
                    users = InteropHelper.MarshalToStructArray<GROUP_USERS_INFO_1>(buffer, entries_read,
                        new Action<IntPtr>(p => NetApiBufferFree(p)));
                }
                // users stays null when the call failed. outUsers is then null, and the throw
                // below runs before outUsers is used.
                if (users != null)
                {
                    outUsers = users.Select(c => c.name).ToArray();
                }
            }
            else
            {
                LOCALGROUP_MEMBERS_INFO_3[] users = null;
                level = 3;
                result = NetLocalGroupGetMembers(
                   serverName,  // Name of remote server
                   groupName, // Group name
                   level,           // Level 3
                   out buffer,      // Pointer to buffer for results
                   max_size,  // Return all data
                   out entries_read,// Number of entries read
                   out total_entries,// Total number of entries in the server
                   ref resume_handle);

                if (result == 0)
                {
                    users = InteropHelper.MarshalToStructArray<LOCALGROUP_MEMBERS_INFO_3>(buffer, entries_read,
                        new Action<IntPtr>(p => NetApiBufferFree(p)));
                }
                if (users != null)
                {
                    outUsers = users.Select(c => c.DomainAndName).ToArray();
                }
            }

            if (result != 0)
            {
                // Throw Exception with Windows error message
                string strError = DecodeError(result);
                throw new Win32Exception(result, strError);
            }

            // Names that already contain a backslash, such as local-group DomainAndName entries in
            // that form, come back from GetFullName unchanged. Others get one lookup each.
            for(int i = 0; i < outUsers.Length; i++)
            {
                string fullName = GetFullName(serverName, outUsers[i]);
                outUsers[i] = fullName;
            }
            return outUsers;
        }

        public static void CreateGroup(bool isGlobal, string groupName)
        {
            CreateGroup(isGlobal, null, groupName, string.Empty);
        }

        public static void CreateGroup(bool isGlobal, string groupName, string comment)
        {
            CreateGroup(isGlobal, null, groupName, comment);
        }

        /// <summary>
        /// The group name is stripped of its authority first. The same two-string GROUP_INFO_1
        /// block serves level 1 of both NetGroupAdd and NetLocalGroupAdd. The out_parm_err value is
        /// not inspected.
        /// </summary>
        public static void CreateGroup(bool isGlobal, string serverName, string groupName, string comment)
        {
            groupName = GetNameWithoutAuthority(groupName);
            GROUP_INFO_1 gi = new GROUP_INFO_1();
            gi.name = groupName;
            gi.comment = comment;

            // The native copy lives in HGlobal memory that the finally block frees, with the
            // strings StructureToPtr copies, so it is released whether the call succeeds or throws.
            IntPtr ptrGi = Marshal.AllocHGlobal(Marshal.SizeOf(gi));
            Marshal.StructureToPtr(gi, ptrGi, false);

            try
            {
                int result, out_parm_err;
                if(isGlobal)
                {
                    result = NetGroupAdd(serverName, 1, ptrGi, out out_parm_err);
                }
                else
                {
                    result = NetLocalGroupAdd(serverName, 1, ptrGi, out out_parm_err);
                }
                if (result != 0)
                {
                    // Throw Exception with Windows error message
                    string strError = DecodeError(result);
                    throw new Win32Exception(result, strError);
                }
            }
            finally
            {
                // DestroyStructure reads the string pointers stored inside the block, so it has to
                // run before FreeHGlobal releases that block.
                Marshal.DestroyStructure(ptrGi, typeof(GROUP_INFO_1));
                Marshal.FreeHGlobal(ptrGi);
            }
        }

        public static void AddMemberToGroup(bool isGlobal, string userName, string groupName)
        {
            AddMemberToGroup(isGlobal, null, userName, groupName);
        }

        public static void AddMemberToGroup(bool isGlobal, string serverName, string userName, string groupName)
        {
            // Both names are stripped, so "DOM\bob" arrives at the Net calls as "bob".
            userName = GetNameWithoutAuthority(userName);
            groupName = GetNameWithoutAuthority(groupName);

            int result;
            if(isGlobal)
            {
                // After stripping, a backslash remains only if the input had two. For "A\B\C",
                // stripping gives "B\C", and the split then keeps "B".
                string[] vals = userName.Split(new char[] { '\\' });
                string validUserName = userName;
                if(vals.Length > 1)
                {
                    validUserName = vals[1];
                }
                result = NetGroupAddUser(serverName, groupName, validUserName);
            }
            else
            {
                // The local path passes the stripped name as a one-element member list at level 3.
                LOCALGROUP_MEMBERS_INFO_3 members = new LOCALGROUP_MEMBERS_INFO_3();
                members.DomainAndName = userName;
                result = NetLocalGroupAddMembers(serverName, groupName, 3, ref members, 1);
            }

            if (result != 0)
            {
                // Throw Exception with Windows error message
                string strError = DecodeError(result);
                throw new Win32Exception(result, strError);
            }
        }

        /// <summary>
        /// Unlike AddMemberToGroup, userName is not stripped here. The global path keeps the part
        /// after the first backslash, so "DOM\bob" becomes "bob". The local path passes "DOM\bob"
        /// whole as DomainAndName.
        /// </summary>
        public static void RemoveMemberFromGroup(bool isGlobal, string serverName, string groupName, string userName)
        {
            groupName = GetNameWithoutAuthority(groupName);
            int result;
            if(isGlobal)
            {
                string[] vals = userName.Split(new char[] { '\\' });
                string usrName = userName;
                if (vals.Length > 1)
                {
                    usrName = vals[1];
                }
                result = NetGroupDelUser(serverName, groupName, usrName);
            }
            else
            {
                LOCALGROUP_MEMBERS_INFO_3 members = new LOCALGROUP_MEMBERS_INFO_3();
                members.DomainAndName = userName;
                result = NetLocalGroupDelMembers(serverName, groupName, 3, ref members, 1);
            }
            

            if (result != 0)
            {
                // Throw Exception with Windows error message
                string strError = DecodeError(result);
                throw new Win32Exception(result, strError);
            }
        }

        /// <summary>
        /// Strips the domain or computer prefix from an account name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static string GetNameWithoutAuthority(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            // Only the first backslash counts. "DOM\bob" has i = 3 and length 7, which leaves 3
            // characters and returns "bob". With no backslash, i is -1, so Substring(0) returns
            // the whole name.
            int i = name.IndexOf('\\');
            // A name ending in its first backslash, such as "DOM\", would leave nothing after the
            // prefix, so it is returned unchanged.
            if ((name.Length - i - 1) == 0)
            {
                return name;
            }
            // Everything after the first backslash is kept, so "A\B\C" becomes "B\C".
            return name.Substring(i + 1);
        }

        /// <summary>
        /// Gets the full name default format
        /// </summary>
        /// <param name="netName"></param>
        /// <returns></returns>
        public static string GetFullName(string servername, string netName)
        {
            if (string.IsNullOrEmpty(netName))
            {
                return netName;
            }

            // A name already in authority\name form is returned as is, without any lookup.
            if(netName.Contains('\\'))
            {
                return netName;
            }

            string authority = GetAuthority(servername, netName);

            // When the lookup reports an empty domain, the bare name is returned instead of
            // "\name".
            if(string.IsNullOrEmpty(authority))
            {
                return netName;
            }

            return (authority + @"\" + netName);            
        }

        /// <summary>
        /// This method throws Win32Exception when the lookup fails, so GetFullName and the
        /// enumerations that call it pass that failure on to their callers.
        /// </summary>
        public static string GetAuthority(string serverName, string netName)
        {
            if (string.IsNullOrEmpty(netName))
            {
                return netName;
            }
            byte[] Sid = null;
            Int32 cbSid = 0;
            StringBuilder ReferencedDomainName = null; 
            Int32 cchReferencedDomainName = 0;
            SID_NAME_USE eUse;

            // This sizing call passes null buffers and zero sizes, and its return value is
            // ignored. It writes the required SID byte count into cbSid and the domain-name length
            // into cchReferencedDomainName.
            LookupAccountName(serverName, netName, Sid, ref cbSid, ReferencedDomainName, ref cchReferencedDomainName, out eUse);

            Sid = new byte[cbSid];
            // The buffers are allocated at exactly the sizes the first call reported, so the
            // second call can fill them.
            ReferencedDomainName = new StringBuilder(cchReferencedDomainName);

            // Retrieve the domain name of the account.
            if (!LookupAccountName(serverName, netName, Sid, ref cbSid, ReferencedDomainName, ref cchReferencedDomainName, out eUse))
            {
                // The code is read through SetLastError and decoded with the NetworkErrors table.
                // Values such as 5 or 87 get names there, and other values are shown as
                // hexadecimal text.
                int res = Marshal.GetLastWin32Error();
                string strError = DecodeError(res);
                throw new Win32Exception(res, strError);
            }

            // The SID bytes are discarded; only the domain name is returned, with whitespace
            // trimmed.
            return ReferencedDomainName.ToString().Trim();
        }
    }
}
