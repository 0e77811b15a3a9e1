// Stand-in for the setup host (Windows Installer's custom action, or InstallUtil.exe): puts each
// /key=value argument into the Context of a new SetupCust, calls Install and Commit, or Rollback
// when they throw, and prints the saved state.
using System;
using System.Collections;
using System.Configuration.Install;
using CustomSteps.Install;

namespace InstallUtil
{
    public class Program
    {
        public static int Main(string[] args)
        {
            InstallContext context = new InstallContext();
            foreach (string arg in args)
            {
                int eq = arg.IndexOf('=');
                if (arg.StartsWith("/") && eq > 1)
                    context.Parameters[arg.Substring(1, eq - 1)] = arg.Substring(eq + 1);
            }
            SetupCust installer = new SetupCust();
            installer.Context = context;
            Hashtable state = new Hashtable();
            try
            {
                installer.Install(state);
                installer.Commit(state);
                foreach (DictionaryEntry entry in state)
                    Console.WriteLine(entry.Key + "=" + entry.Value);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                installer.Rollback(state);
                return 1;
            }
        }
    }
}
