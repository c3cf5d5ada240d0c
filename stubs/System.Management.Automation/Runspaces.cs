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
                List<object> words = new List<object>();
                foreach (Match token in ourToken.Matches(assignment.Success ? assignment.Groups[2].Value : line))
                {
                    words.Add(token.Groups[1].Success ? Regex.Replace(token.Groups[1].Value, "(" + Quote + ")" + Quote, "$1") : Value(token.Value));
                }
                object result = words.Count > 0 ? Run(words, errors) : null;
                if (assignment.Success)
                {
                    myVariables[assignment.Groups[1].Value] = result;
                }
            }
        }

        public void Dispose()
        {
        }

        private object Value(string word)
        {
            if (!word.StartsWith("$") || word == "$")
            {
                return word;
            }
            string name = word.Substring(1).ToLowerInvariant();
            return name == "true" ? true : name == "false" ? (object) false : myVariables.TryGetValue(name, out object value) ? value : null;
        }

        private object Run(List<object> words, IList errors)
        {
            // A -name takes the next word as its value unless that is another -name; then it is a
            // switch. Words without a name are positional.
            string cmdlet = words[0].ToString().ToLowerInvariant();
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            List<object> positional = new List<object>();
            for (int i = 1; i < words.Count; i++)
            {
                string name = words[i] as string;
                if (name != null && name.StartsWith("-"))
                {
                    bool isSwitch = i + 1 == words.Count || (words[i + 1] as string ?? "").StartsWith("-");
                    parameters[name.Substring(1)] = isSwitch ? true : words[++i];
                }
                else
                {
                    positional.Add(words[i]);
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
                errors.Add("The term '" + words[0] + "' is not recognized as a cmdlet.");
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
