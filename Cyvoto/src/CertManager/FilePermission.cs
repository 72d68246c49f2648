/*
 * Grants, revokes and checks Windows access-control entries on a file for a named account. Each
 * operation is offered as a FileInfo extension that forwards the full path to a path-taking
 * method, which does the work. Add and remove read the file's whole security descriptor, change it
 * in memory, and write it back. Nothing changes on disk until SetAccessControl runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Cyvoto.CertManager
{
    public static class FilePermission
    {
        public static void AddFileSecurity(this FileInfo file, string account, FileSystemRights rights, AccessControlType controlType)
        {
            AddFileSecurity(file.FullName, account, rights, controlType);
        }

        // file rights
        // http://msdn.microsoft.com/en-us/library/system.security.accesscontrol.filesystemrights.aspx
        // account: http://support.microsoft.com/kb/243330
        public static void AddFileSecurity(string fileName, string account, FileSystemRights rights, AccessControlType controlType)
        {
            FileSecurity fileSecurity = File.GetAccessControl(fileName);
            // The rule is built from the account name, rights and allow/deny type, and it lives
            // only in the in-memory descriptor until the write-back on the next line.
            fileSecurity.AddAccessRule(new FileSystemAccessRule(account, rights, controlType));
            File.SetAccessControl(fileName, fileSecurity);
         }

        public static void RemoveFileSecurity(this FileInfo file, string account, FileSystemRights rights, AccessControlType controlType)
        {
            RemoveFileSecurity(file.FullName, account, rights, controlType);
        }
        public static void RemoveFileSecurity(string fileName, string account, FileSystemRights rights, AccessControlType controlType)
        {
            FileSecurity fileSecurity = File.GetAccessControl(fileName);
            // The same write-back is needed here; without SetAccessControl the removal would stay
            // in memory and be lost.
            fileSecurity.RemoveAccessRule(new FileSystemAccessRule(account, rights, controlType));
            File.SetAccessControl(fileName, fileSecurity);
        } 

        public static bool RuleExists(this FileInfo file, string account, FileSystemRights rights, AccessControlType controlType)
        {
            return RuleExists(file.FullName, account, rights, controlType);
        }
        public static bool RuleExists(string filename, string account, FileSystemRights rights, AccessControlType controlType)
        {
            FileSecurity security = File.GetAccessControl(filename);

            // Both explicit and inherited rules are read, with their identities translated to
            // account names so they can be compared with the account string.
            AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(NTAccount));

            // A rule matches when its account name and allow/deny type are the same and it shares
            // at least one rights bit with the query. For example, a rule granting Modify matches
            // a query for Write, because Modify contains Write's bits. So true does not mean every
            // requested right is present. Rules whose identity is not an NTAccount are skipped.
            var matchedRules = from rule in rules.Cast<FileSystemAccessRule>()
                               let principal = rule.IdentityReference as NTAccount
                               where principal != null &&
                               string.Compare(principal.Value, account, true) == 0 && // case-insensitive match
                               rule.AccessControlType == controlType &&
                               (rule.FileSystemRights & rights) > 0
                               select rule;
            // A single matching rule is enough to return true.
            if (matchedRules.Count() > 0)
            {
                return true;
            }
            return false;
        }
    }
}
