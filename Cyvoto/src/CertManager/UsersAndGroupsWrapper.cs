/*
 * Lists and edits local users and groups. When the current process is elevated, the work runs
 * in-process through UsersAndGroupsInterop. Otherwise, the identical call is forwarded with
 * Elevation.ServiceHelper.InvokeRethrow. Every method has this same two-branch shape and passes
 * its arguments unchanged to either target. Results of forwarded calls come back through a local
 * variable that the lambda captures.
 */
using Cyvoto.ServiceModel;

namespace Cyvoto.CertManager
{
    public static class UsersAndGroupsWrapper
    {
        public static UsersAndGroupsInterop.USER_INFO_1[] GetAllUsers(string serverName)
        {
            if (!Elevation.IsElevated)
            {
                // res starts as null and is set only if the delegate runs and assigns it, so in
                // that case null is what gets returned.
                UsersAndGroupsInterop.USER_INFO_1[] res = null;
                Elevation.ServiceHelper.InvokeRethrow(s => res = s.GetAllUsers(serverName));
                return res;
            }

            return UsersAndGroupsInterop.GetAllUsers(serverName);
        }

        public static UsersAndGroupsInterop.GROUP_INFO_1[] GetAllGroups(bool isGlobal, string serverName)
        {
            if (!Elevation.IsElevated)
            {
                UsersAndGroupsInterop.GROUP_INFO_1[] res = null;
                Elevation.ServiceHelper.InvokeRethrow(s => res = s.GetAllGroups(isGlobal, serverName));
                return res;
            }

            return UsersAndGroupsInterop.GetAllGroups(isGlobal, serverName);
        }

        public static string[] GetUsersInGroup(bool isGlobal, string serverName, string groupName)
        {
            if (!Elevation.IsElevated)
            {
                string[] res = null;
                Elevation.ServiceHelper.InvokeRethrow(s => res = s.GetUsersInGroup(isGlobal, serverName, groupName));
                return res;
            }
            return UsersAndGroupsInterop.GetUsersInGroup(isGlobal, serverName, groupName);
        }

        public static void CreateGroup(bool isGlobal, string serverName, string groupName, string comment)
        {
            if (!Elevation.IsElevated)
            {
                // Void operations need no captured result. The early return keeps the interop call
                // from also running in this process after forwarding.
                Elevation.ServiceHelper.InvokeRethrow(s => s.CreateGroup(isGlobal, serverName, groupName, comment));
                return;
            }
            UsersAndGroupsInterop.CreateGroup(isGlobal, serverName, groupName, comment);
        }

        public static void AddMemberToGroup(bool isGlobal, string serverName, string userName, string groupName)
        {
            if (!Elevation.IsElevated)
            {
                Elevation.ServiceHelper.InvokeRethrow(
                    s => s.AddMemberToGroup(isGlobal, serverName, userName, groupName));
                return;
            }
            UsersAndGroupsInterop.AddMemberToGroup(isGlobal, serverName, userName, groupName);
            return;
        }

        /// <summary>
        /// Unlike AddMemberToGroup, this method takes the group name before the user name and
        /// passes them on in that order to both targets. Both are strings, so swapping them at a
        /// call site compiles without complaint.
        /// </summary>
        public static void RemoveMemberFromGroup(bool isGlobal, string serverName, string groupName, string userName)
        {
            if (!Elevation.IsElevated)
            {
                Elevation.ServiceHelper.InvokeRethrow(
                    s => s.RemoveMemberFromGroup(isGlobal, serverName, groupName, userName));
                return;
            }
            UsersAndGroupsInterop.RemoveMemberFromGroup(isGlobal, serverName, groupName, userName);
            return;
        }

        public static string GetFullName(string servername, string netName)
        {
            if (!Elevation.IsElevated)
            {
                string res = null;
                Elevation.ServiceHelper.InvokeRethrow(s => res = s.GetFullName(servername, netName));
                return res;
            }
            return UsersAndGroupsInterop.GetFullName(servername, netName);
        }
    }
}
