using System;
using System.Linq;
using System.Management.Automation;
using LannoNex.PowerControls.NETLibrary;

namespace LannoNex.Examples
{
    /// <summary>
    /// Reads one job a line, fields separated by tabs, runs it through CExchangePowerShell and
    /// prints what came of it, then the mailboxes that the shell holds.
    /// </summary>
    public static class MailboxExample
    {
        public static void Main()
        {
            IExchangePowerShell shell = new CExchangePowerShell();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] f = line.Split('\t');
                try
                {
                    if (f[0] == "enable")
                    {
                        shell.EnableMailbox(f[1], f[2], f[3]);
                    }
                    else
                    {
                        shell.NewMailbox(f[1], f[2], f[3], f[4], f[5], f[6], f.ElementAtOrDefault(8), f.ElementAtOrDefault(9), f.ElementAtOrDefault(10), f[7]);
                    }
                    Console.WriteLine("{0} {1}: done", f[0], f[2]);
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0}: {1}: {2}", f[0], e.GetType().Name, e.Message);
                }
            }
            foreach (var mailbox in RunspaceInvoke.Mailboxes)
            {
                Console.WriteLine("mailbox: " + string.Join(", ", mailbox.Select(p => p.Key + "=" + p.Value)));
            }
        }
    }
}
