// Stand-in for Windows PowerShell's hosting API with the Exchange admin snap-in, which can't be
// had here: only the members that Exchange2007PowerShell.cs calls. Invoke runs enable-mailbox and
// new-mailbox for real against the mailboxes that this process holds in RunspaceInvoke.Mailboxes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Text.RegularExpressions;

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        internal readonly List<string> mySnapIns = new List<string>();

        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            mySnapIns.Add(name);
        }
    }
}

namespace System.Management.Automation
{
    public class PSSnapInException : Exception
    {
    }

    public class RunspaceInvoke : IDisposable
    {
        /// <summary>
        /// The mailboxes made in this process, each its cmdlet's parameters by name, so that a
        /// calling program can see what the shell did.
        /// </summary>
        public static readonly List<Dictionary<string, object>> Mailboxes = new List<Dictionary<string, object>>();

        // The parameters that no two mailboxes may share.
        private static readonly string[] ourUniqueParameters = { "identity", "alias", "userPrincipalName", "samAccountName" };

        // A single-quoted string, where a doubled quote of any of the four kinds stands for one,
        // or a word.
        private const string Quote = "['\u2018\u2019\u201A\u201B]";
        private static readonly Regex ourToken = new Regex(Quote + "((?:" + Quote + "{2}|[^" + Quote.Substring(1) + ")*)" + Quote + "|\\S+");

        private readonly bool myExchange;
        private readonly Dictionary<string, object> myVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public RunspaceInvoke(RunspaceConfiguration configuration)
        {
            myExchange = configuration.mySnapIns.Contains("Microsoft.Exchange.Management.PowerShell.Admin");
        }

        public void Invoke(string script, IEnumerable input, out IList errors)
        {
            errors = new ArrayList();
            foreach (string line in script.Split('\n'))
            {
                Match assignment = Regex.Match(line, @"^\s*\$(\w+)\s*=(.*)");
                MatchCollection tokens = ourToken.Matches(assignment.Success ? assignment.Groups[2].Value : line);
                object result = tokens.Count > 0 ? Run(tokens, errors) : null;
                if (assignment.Success)
                {
                    myVariables[assignment.Groups[1].Value] = result;
                }
            }
        }

        public void Dispose()
        {
        }

        // Only an unquoted word can name a parameter, so a quoted value may begin with a dash.
        private static bool IsName(Match token)
        {
            return !token.Groups[1].Success && token.Value.StartsWith("-");
        }

        private object Value(Match token)
        {
            string word = token.Value;
            if (token.Groups[1].Success)
            {
                return Regex.Replace(token.Groups[1].Value, "(" + Quote + ")" + Quote, "$1");
            }
            if (!word.StartsWith("$") || word == "$")
            {
                return word;
            }
            string name = word.Substring(1).ToLowerInvariant();
            return name == "true" ? true : name == "false" ? (object) false : myVariables.TryGetValue(name, out object value) ? value : null;
        }

        private object Run(MatchCollection tokens, IList errors)
        {
            // A -name takes the next word as its value unless that is another -name; then it is a
            // switch. Words without a name are positional.
            string cmdlet = tokens[0].Value.ToLowerInvariant();
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            List<object> positional = new List<object>();
            for (int i = 1; i < tokens.Count; i++)
            {
                if (IsName(tokens[i]))
                {
                    bool isSwitch = i + 1 == tokens.Count || IsName(tokens[i + 1]);
                    parameters[tokens[i].Value.Substring(1)] = isSwitch ? true : Value(tokens[++i]);
                }
                else
                {
                    positional.Add(Value(tokens[i]));
                }
            }

            if (cmdlet == "convertto-securestring")
            {
                SecureString secure = new SecureString();
                foreach (char c in positional[0].ToString())
                {
                    secure.AppendChar(c);
                }
                return secure;
            }
            if (!myExchange || (cmdlet != "enable-mailbox" && cmdlet != "new-mailbox"))
            {
                errors.Add("The term '" + tokens[0].Value + "' is not recognized as a cmdlet.");
                return null;
            }

            lock (Mailboxes)
            {
                int before = errors.Count;
                foreach (string unique in ourUniqueParameters)
                {
                    if (parameters.ContainsKey(unique) && Mailboxes.Exists(m => m.ContainsKey(unique) && string.Equals(m[unique] as string, parameters[unique] as string, StringComparison.OrdinalIgnoreCase)))
                    {
                        errors.Add(unique == "identity" ? "'" + parameters[unique] + "' already has a mailbox." : "The " + unique + " '" + parameters[unique] + "' is already in use.");
                    }
                }
                if (errors.Count == before)
                {
                    Mailboxes.Add(parameters);
                }
            }
            return parameters;
        }
    }
}
