/*
 * Checks how DataMigration sorts its shared MigUserInfo list into selected admins,
 * Microsoft-account users and a single auto-logon user. The assembly attribute below turns off
 * parallel runs between test classes. This matters because these tests replace the process-wide
 * DataMigration.Instance state and environment variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix;
using USMTUtils;
using utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USMTUtils.Tests
{
    public class UserPickingTests
    {
        /// <summary>
        /// The helper sets MSAProviderGuid only when an email is given, so a user built without an
        /// email has neither value.
        /// </summary>
        private static LocalUserWithPassword User(string name, bool selected, string group, string msaEmail = null, DateTime? lastLogon = null)
        {
            return new LocalUserWithPassword
            {
                IsSelected = selected,
                UserInfo = new UserInfo
                {
                    Name = name,
                    Group = group,
                    MSAEmail = msaEmail,
                    MSAProviderGuid = msaEmail == null ? null : "{D7F9888F-E3FC-49B0-9EA6-A85B5F392A4F}",
                    LastLogonTime = lastLogon
                }
            };
        }

        [Fact]
        public void PicksSelectedAdminsMicrosoftAccountsAndTheLatestAdminForAutoLogon()
        {
            // Each user tests one rule. There is a group with a space after ';', a lower-case
            // group name and an unselected admin. There is also a non-admin with an account, and
            // an 'Administrators Backup' group that must not count as the admin group.
            DataMigration.Instance.MigUserInfo = new List<LocalUserWithPassword>
            {
                User("old-admin", true, "Users; Administrators", lastLogon: new DateTime(2024, 1, 1)),
                User("new-admin", true, "administrators", "new@example.com", new DateTime(2025, 1, 1)),
                User("unselected-admin", false, "Administrators", "off@example.com", new DateTime(2026, 1, 1)),
                User("plain", true, "Users", "plain@example.com", new DateTime(2026, 1, 1)),
                User("email-only", true, "Users;Administrators Backup"),
            };
            // This user gets an email but no provider GUID. Its absence from the Microsoft-account
            // result shows that the email alone is not enough.
            DataMigration.Instance.MigUserInfo.Last().UserInfo.MSAEmail = "nope@example.com";

            // Results keep list order, and unselected users are left out.
            Assert.Equal(new[] { "old-admin", "new-admin" }, DataMigration.Instance.GetAdminUsers().Select(u => u.UserInfo.Name));
            Assert.Equal(new[] { "new-admin", "plain" }, DataMigration.Instance.GetMSAUsers().Select(u => u.UserInfo.Name));
            // Of the selected admins, new-admin has the later logon time and is picked.
            Assert.Equal("new-admin", DataMigration.Instance.GetAutoLogonUser().UserInfo.Name);
            // A null group means the user is not an admin, and the check does not throw.
            Assert.False(DataMigration.IsAdminUser(User("no-group", true, null)));
        }
    }
}
