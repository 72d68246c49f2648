/*
 * Manages accounts on the local host, passing null as the server, and expects every name qualified
 * as "HOST\name". Each test builds a fresh group name so runs do not collide. No test deletes the
 * groups it creates.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using Cyvoto.CertManager;
using Xunit;

namespace Cyvoto.Tests
{
    /// <summary>
    /// Accounts through the wrapper as the program calls it; the tests run elevated, so it calls
    /// the interop directly, which reaches the stand-in of stubs/.
    /// </summary>
    public class UsersAndGroupsTests
    {
        static readonly string Host = Dns.GetHostName();

        static string NewGroupName()
        {
            // "grp" plus 12 hex digits gives a 15-character name that changes on every call.
            return "grp" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        [Fact]
        public void UsersAndLocalGroupsAreListedQualifiedByTheHost()
        {
            var users = UsersAndGroupsWrapper.GetAllUsers(null).Select(u => u.name);
            var groups = UsersAndGroupsWrapper.GetAllGroups(false, null).Select(g => g.name);

            Assert.Contains(Host + "\\root", users);
            // The same qualified root name is expected among both the users and the local groups.
            Assert.Contains(Host + "\\root", groups);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AGroupIsCreatedAndAMemberAddedListedAndRemoved(bool isGlobal)
        {
            var group = NewGroupName();
            UsersAndGroupsWrapper.CreateGroup(isGlobal, null, group, "created by a test");
            Assert.Contains(Host + "\\" + group, UsersAndGroupsWrapper.GetAllGroups(isGlobal, null).Select(g => g.name));

            // Both the member and the group are passed qualified by the host.
            UsersAndGroupsWrapper.AddMemberToGroup(isGlobal, null, Host + "\\root", Host + "\\" + group);
            Assert.Equal(new[] { Host + "\\root" }, UsersAndGroupsWrapper.GetUsersInGroup(isGlobal, null, Host + "\\" + group));

            // The argument order here is the group and then the member, the reverse of
            // AddMemberToGroup.
            UsersAndGroupsWrapper.RemoveMemberFromGroup(isGlobal, null, Host + "\\" + group, Host + "\\root");
            Assert.Empty(UsersAndGroupsWrapper.GetUsersInGroup(isGlobal, null, group));
        }

        [Theory]
        [InlineData(false, "ERROR_ALIAS_EXISTS")]
        [InlineData(true, "NERR_GroupExists")]
        public void CreatingAGroupTwiceFailsWithTheDecodedError(bool isGlobal, string error)
        {
            var group = NewGroupName();
            UsersAndGroupsWrapper.CreateGroup(isGlobal, null, group, string.Empty);

            var exception = Assert.Throws<Win32Exception>(() => UsersAndGroupsWrapper.CreateGroup(isGlobal, null, group, string.Empty));
            // Message carries the decoded error name, not the system's text.
            Assert.Equal(error, exception.Message);
        }

        [Fact]
        public void GetFullNameQualifiesAnAccountLeavesAQualifiedNameAloneAndFailsForAnUnknownOne()
        {
            Assert.Equal(Host + "\\root", UsersAndGroupsWrapper.GetFullName(null, "root"));
            // A name that already holds a backslash is returned unchanged, even for a domain that
            // is not known.
            Assert.Equal("ELSEWHERE\\someone", UsersAndGroupsWrapper.GetFullName(null, "ELSEWHERE\\someone"));

            var exception = Assert.Throws<Win32Exception>(() => UsersAndGroupsWrapper.GetFullName(null, "no-such-account"));
            // 1332 is ERROR_NONE_MAPPED: no mapping between the account name and a security ID.
            Assert.Equal(1332, exception.NativeErrorCode);
        }
    }
}
