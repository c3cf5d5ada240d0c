/*
 * Creates Exchange mailboxes by running Exchange management cmdlets through a local PowerShell
 * runspace. Each public method checks its arguments, then loads the Exchange admin snap-in into a
 * new runspace configuration. It builds one script string, escaping every value with
 * EscapeSingleQuoted, and runs it. If the run reports errors, it writes them to the Windows event
 * log and throws a PowerShellException. Calls share no state, so they need no particular order.
 */
using System;
using System.Collections;
using System.Diagnostics;

using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace LannoNex.PowerControls.NETLibrary {
    /// <summary>
    /// Custom HRESULT that the parameterless PowerShellException constructor assigns to itself.
    /// </summary>
    public enum DSErrorCodes : uint {
            E_POWERSHELL_ERROR = 0x80040311,
    };

    /// <summary>
    /// Only the parameterless constructor sets the custom HResult; the message constructors keep
    /// whatever HResult the base class assigns.
    /// </summary>
    public class PowerShellException : ApplicationException {
		public PowerShellException() : base()
		{
			// The value is above int.MaxValue, so unchecked reinterprets its bits as a negative
			// int instead of failing the conversion.
			HResult = unchecked((int) DSErrorCodes.E_POWERSHELL_ERROR);
		}
		
		public PowerShellException(string message) : base(message)
		{
		}
		
		public PowerShellException(string message, Exception inner) : base(message, inner)
		{
		}
	}

    public interface IExchangePowerShell {
            void EnableMailbox(string identity, string alias, string database);
            void NewMailbox(
                string userPrincipalName,
                string alias,
                string database,
                string name,
                string organizationalUnit,
                string password,
                string firstName,
                string lastName,
                string initials,
                string samAccountName);
    }

    /// <summary>
    /// Each call opens and disposes its own runspace, so no instance state is kept between calls.
    /// </summary>
    public class CExchangePowerShell : IExchangePowerShell {
            /// <summary>
            /// Only null is rejected here; empty strings pass the checks and go to the cmdlet as
            /// ''.
            /// </summary>
            public void EnableMailbox(string identity, string alias, string database) {
            if (identity == null)
            {
                throw new ArgumentNullException("identity");
            }

            if (alias == null)
            {
                throw new ArgumentNullException("alias");
            }

            if (database == null)
            {
                throw new ArgumentNullException("database");
            }

            try
            {
                RunspaceConfiguration rspacecfg = RunspaceConfiguration.Create();
                PSSnapInException warning = null;
                // The snap-in warning is returned in warning but never read.
                rspacecfg.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);

                // Disposing the invoker releases the runspace it opened.
                using (RunspaceInvoke invoker = new RunspaceInvoke(rspacecfg))
                {
                    // Each value is wrapped in single quotes after escaping, so an alias O'Brien
                    // becomes -alias 'O''Brien' and cannot end the quoted argument early.
                    string cmd = string.Format("enable-mailbox -identity '{0}' -alias '{1}' -database '{2}'", EscapeSingleQuoted(identity), EscapeSingleQuoted(alias), EscapeSingleQuoted(database));
                    IList errors;

                    // Null input means the script runs without pipeline input; non-terminating
                    // errors come back through errors instead of being thrown.
                    invoker.Invoke(cmd, null, out errors);

                    
                    if (errors != null && errors.Count > 0)
                    {
                            // Only the first error's text goes into the log message; the count of
                            // the rest is appended below.
                            string message = "'enable-mailbox' cmdlet failure for mailbox '" + alias + "'. " + "Error '" + errors[0].ToString() + "'";

                            if (errors.Count > 1)
                            {
                                    // With three errors, this appends " (2 additional error(s) not
                                    // included.)".
                                    message = message + " (" + (errors.Count - 1) + " additional error(s) not included.)";
                            }
                            // The event log gets the error details, while the thrown exception
                            // carries only a generic message naming the cmdlet.
                            EventLog.WriteEntry("PowerShell Invocation", message, EventLogEntryType.Error);
                            throw new PowerShellException("Error occured while running Cmdlet 'enable-mailbox'");
                    }
                }
            }
            catch (Exception e)
            {
                    throw e;
            }
    }

        /// <summary>
        /// Seven parameters are required and must be non-null and non-empty; firstName, lastName
        /// and initials are optional.
        /// </summary>
        public void NewMailbox(
            string userPrincipalName,
            string alias,
            string database,
            string name,
            string organizationalUnit,
            string password,
            string firstName,
            string lastName,
            string initials,
            string samAccountName)
        {
            // An empty string is reported with ArgumentNullException, just as null is.
            if (userPrincipalName == null || userPrincipalName.Length == 0)
            {
                throw new ArgumentNullException("userPrincipalName");
            }

            if (alias == null || alias.Length == 0)
            {
                throw new ArgumentNullException("alias");
            }

            if (database == null || database.Length == 0)
            {
                throw new ArgumentNullException("database");
            }

            if (name == null || name.Length == 0)
            {
                throw new ArgumentNullException("name");
            }

            if (organizationalUnit == null || organizationalUnit.Length == 0)
            {
                throw new ArgumentNullException("organizationalUnit");
            }

            if (password == null || password.Length == 0)
            {
                throw new ArgumentNullException("password");
            }

            if (samAccountName == null || samAccountName.Length == 0)
            {
                throw new ArgumentNullException("samAccountName");
            }

            try
            {
                RunspaceConfiguration rspacecfg = RunspaceConfiguration.Create();
                PSSnapInException warning = null;
                rspacecfg.AddPSSnapIn("Microsoft.Exchange.Management.PowerShell.Admin", out warning);

                using (RunspaceInvoke invoker = new RunspaceInvoke(rspacecfg))
                {
                    // Set the password
                    //
                    string cmd = "$password = ConvertTo-SecureString '" + EscapeSingleQuoted(password) + "' -asplaintext -force\n";

                    cmd += "new-mailbox";
                    // The required values reach this point non-null, so their branches always
                    // append; only firstName, lastName and initials can be left out, when null.
                    if (userPrincipalName != null)
                    {
                        cmd += " -userPrincipalName '" + EscapeSingleQuoted(userPrincipalName) + "'";
                    }
                    if (alias != null)
                    {
                        cmd += " -alias '" + EscapeSingleQuoted(alias) + "'";
                    }
                    if (database != null)
                    {
                        cmd += " -database '" + EscapeSingleQuoted(database) + "'";
                    }
                    if (name != null)
                    {
                        cmd += " -name '" + EscapeSingleQuoted(name) + "'";
                    }
                    // name is sent twice, as both the mailbox name and its display name.
                    if (name != null)
                    {
                        cmd += " -displayName '" + EscapeSingleQuoted(name) + "'";
                    }
                    if (organizationalUnit != null)
                    {
                        cmd += " -organizationalUnit '" + EscapeSingleQuoted(organizationalUnit) + "'";
                    }
                    // $password is left unquoted so PowerShell passes the SecureString variable
                    // created on the first line.
                    cmd += " -password $password";
                    if (firstName != null)
                    {
                        cmd += " -firstName '" + EscapeSingleQuoted(firstName) + "'";
                    }
                    if (lastName != null)
                    {
                        cmd += " -lastName '" + EscapeSingleQuoted(lastName) + "'";
                    }
                    if (initials != null)
                    {
                        cmd += " -initials '" + EscapeSingleQuoted(initials) + "'";
                    }
                    if (samAccountName != null)
                    {
                        cmd += " -samAccountName '" + EscapeSingleQuoted(samAccountName) + "'";
                    }
                    // Passing $false means the new user is not asked to change the password at
                    // first logon.
                    cmd += " -ResetPasswordOnNextLogon $false";
                    IList errors;

                    // Do it
                    //
                    invoker.Invoke(cmd, null, out errors);


                    // Failures are handled the same way as in EnableMailbox, naming new-mailbox
                    // instead.
                    if (errors != null && errors.Count > 0)
                    {
                        string message = "'new-mailbox' cmdlet failure for mailbox '" + alias + "'. " + "Error '" + errors[0].ToString() + "'";

                        if (errors.Count > 1)
                        {
                            message = message + " (" + (errors.Count - 1) + " additional error(s) not included.)";
                        }

                        EventLog.WriteEntry("PowerShell Invocation", message, EventLogEntryType.Error);

                        throw new PowerShellException("Error occured while running Cmdlet 'new-mailbox'");
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        // Doubles every quote character that ends a single-quoted PowerShell string.
        private static string EscapeSingleQuoted(string value)
        {
            // A null input is returned unchanged rather than becoming an empty string.
            if (value == null)
            {
                return value;
            }

            // Each quote is doubled, so "it's" becomes "it''s". The typographic single-quote forms
            // are doubled too, because PowerShell also accepts them as single-quote delimiters.
            return value
                .Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018")
                .Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A")
                .Replace("\u201B", "\u201B\u201B");
        }
    }
}
