/*
 * Drives CExchangePowerShell through IExchangePowerShell and checks its results in
 * RunspaceInvoke.Mailboxes, a static list that holds every mailbox made in the process. It also
 * checks the exceptions thrown and the Application event log entries written for failed cmdlets.
 * Because the list is shared and refuses a second mailbox with the same identity, alias,
 * userPrincipalName or samAccountName, each test uses its own aliases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Security;
using LannoNex.PowerControls.NETLibrary;
using Xunit;

namespace LannoNex.Tests
{
    public class ExchangePowerShellTests
    {
        private readonly IExchangePowerShell myShell = new CExchangePowerShell();

        /// <summary>
        /// Single throws when no mailbox or more than one has the alias, so an alias that is reused
        /// across tests fails here.
        /// </summary>
        private static Dictionary<string, object> MailboxOf(string alias)
        {
            return RunspaceInvoke.Mailboxes.Single(m => (string) m["alias"] == alias);
        }

        [Fact]
        public void EnableMailboxGivesTheIdentityAMailbox()
        {
            myShell.EnableMailbox("CN=Ann Lee", "alee", "DB1");
            Assert.Equal("CN=Ann Lee", MailboxOf("alee")["identity"]);
            Assert.Equal("DB1", MailboxOf("alee")["database"]);
        }

        [Theory]
        [InlineData("Pat O'Brien", "pobrien")]
        [InlineData("Kim O\u2019Neil", "koneil")]
        public void NewMailboxKeepsQuotedValuesAndLeavesOffANullFirstName(string name, string alias)
        {
            // One name has a straight quote and the other a typographic one; the runspace treats
            // both as quote characters, so both must come back unchanged.
            myShell.NewMailbox(alias + "@corp.example", alias, "DB1", name, "OU=Staff", "pa'ss", null, "Lee", "K", alias);
            Dictionary<string, object> mailbox = MailboxOf(alias);
            Assert.Equal(name, mailbox["name"]);
            Assert.Equal(name, mailbox["displayName"]);
            // NetworkCredential reads the SecureString back as plain text for the comparison.
            Assert.Equal("pa'ss", new NetworkCredential("", (SecureString) mailbox["password"]).Password);
            Assert.False(mailbox.ContainsKey("firstName"));
            Assert.Equal(false, mailbox["ResetPasswordOnNextLogon"]);
        }

        [Fact]
        public void AFailingCmdletIsLoggedAndThrown()
        {
            // Points the Mono event log at a new empty directory, so the log holds only the two
            // entries this test writes.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            // This first mailbox makes the two calls below clash with it.
            myShell.EnableMailbox("CN=Bo Ek", "boek", "DB1");

            // Both the identity and the alias repeat, so there are two errors; the log entry shows
            // the first and counts the other.
            Assert.Equal("Error occured while running Cmdlet 'enable-mailbox'", Assert.Throws<PowerShellException>(() => myShell.EnableMailbox("CN=Bo Ek", "boek", "DB2")).Message);
            // Only the alias repeats here, so the entry holds one error and no count.
            Assert.Equal("Error occured while running Cmdlet 'new-mailbox'", Assert.Throws<PowerShellException>(() => myShell.NewMailbox("bo@corp.example", "boek", "DB1", "Bo", "OU=Staff", "pw", null, null, null, "bo")).Message);

            EventLogEntry[] entries = new EventLog("Application").Entries.Cast<EventLogEntry>().ToArray();
            Assert.Equal(new[] { "PowerShell Invocation", "PowerShell Invocation" }, entries.Select(e => e.Source));
            Assert.Equal(EventLogEntryType.Error, entries[0].EntryType);
            Assert.Equal("'enable-mailbox' cmdlet failure for mailbox 'boek'. Error ''CN=Bo Ek' already has a mailbox.' (1 additional error(s) not included.)", entries[0].Message);
            Assert.Equal("'new-mailbox' cmdlet failure for mailbox 'boek'. Error 'The alias 'boek' is already in use.'", entries[1].Message);
        }

        [Fact]
        public void AMissingRequiredArgumentThrowsArgumentNullException()
        {
            Assert.Equal("database", Assert.Throws<ArgumentNullException>(() => myShell.EnableMailbox("CN=Cy", "cy", null)).ParamName);
            // An empty samAccountName is refused the same way as a null one.
            Assert.Equal("samAccountName", Assert.Throws<ArgumentNullException>(() => myShell.NewMailbox("cy@corp.example", "cy", "DB1", "Cy", "OU=Staff", "pw", null, null, null, "")).ParamName);
        }
    }
}
