// Stand-in for the Windows Installer host: it creates the custom action, hands it the CustomActionData as
// Context.Parameters and the saved state, and calls one phase a run, as the installer does.
// Usage: mono InstallHost.exe <install|commit|rollback|uninstall> <state file> [/key=value ...]
// The state file holds one key=value a line; it is read before the phase and written after it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using Setup.CustomActions;

namespace Setup.InstallHost
{
    public static class InstallHost
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: InstallHost.exe <install|commit|rollback|uninstall> <state file> [/key=value ...]");
                return 2;
            }
            CustomAction theCustomAction = new CustomAction();
            theCustomAction.Context = new InstallContext();
            for (int i = 2; i < args.Length; i++)
            {
                int theSplit = args[i].IndexOf('=');
                if (!args[i].StartsWith("/") || theSplit < 0)
                {
                    Console.Error.WriteLine("not /key=value: " + args[i]);
                    return 2;
                }
                theCustomAction.Context.Parameters[args[i].Substring(1, theSplit - 1)] = args[i].Substring(theSplit + 1);
            }
            Hashtable theState = new Hashtable();
            if (File.Exists(args[1]))
            {
                foreach (string theLine in File.ReadAllLines(args[1]))
                {
                    int theSplit = theLine.IndexOf('=');
                    if (theSplit >= 0)
                    {
                        theState[theLine.Substring(0, theSplit)] = theLine.Substring(theSplit + 1);
                    }
                }
            }
            switch (args[0])
            {
                case "install": theCustomAction.Install(theState); break;
                case "commit": theCustomAction.Commit(theState); break;
                case "rollback": theCustomAction.Rollback(theState); break;
                case "uninstall": theCustomAction.Uninstall(theState); break;
                default:
                    Console.Error.WriteLine("unknown phase: " + args[0]);
                    return 2;
            }
            List<string> theLines = new List<string>();
            foreach (DictionaryEntry theEntry in theState)
            {
                theLines.Add(theEntry.Key + "=" + theEntry.Value);
            }
            File.WriteAllLines(args[1], theLines);
            return 0;
        }
    }
}
