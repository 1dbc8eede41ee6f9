using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share the registry folder, TEMP and the display: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Setup.CustomActions.Tests
{
    /// <summary>
    /// Lays out a scratch install folder as the package does, with the stand-ins from stubs/, starts each test
    /// with an empty log and registry keys, calls the phases as the installer host does and answers their
    /// message boxes.
    /// </summary>
    public abstract class InstallerTestBase : IDisposable
    {
        protected const string Manufacturer = "TestMaker";
        protected const string ProductName = "TestProduct";
        protected static readonly string Temp = Environment.GetEnvironmentVariable("TEMP");
        protected static readonly string LogPath = Path.Combine(Temp, "CPInstallLog.txt");
        protected static readonly string StubsLogPath = Path.Combine(Temp, "stubs.log");
        protected const string UsbFlagsKey = @"SYSTEM\CurrentControlSet\Control\UsbFlags";
        protected const string ComDBKey = @"SYSTEM\CurrentControlSet\Control\COM Name Arbiter";
        protected const string SerialCommKey = @"HARDWARE\DEVICEMAP\SERIALCOMM";

        protected readonly string TargetDir = Path.Combine(Temp, "app-" + Guid.NewGuid().ToString("N"));
        protected readonly string FtdiDir;
        protected readonly string AirInstallerPath;
        protected readonly string ConfigDir;

        protected InstallerTestBase()
        {
            string theRuntimeDir = Path.Combine(TargetDir, "Support Files", "Runtime");
            FtdiDir = Path.Combine(theRuntimeDir, "FTDI_driver", "2.08.02");
            AirInstallerPath = Path.Combine(theRuntimeDir, "AdobeAIR", "AdobeAIRInstaller.exe");
            Directory.CreateDirectory(FtdiDir);
            Directory.CreateDirectory(Path.GetDirectoryName(AirInstallerPath));
            string theStubs = Path.Combine(findRepositoryRoot(), "stubs");
            File.Copy(Path.Combine(theStubs, "dpinst"), Path.Combine(FtdiDir, "dpinst64.exe"));
            File.Copy(Path.Combine(theStubs, "dpinst"), Path.Combine(FtdiDir, "dpinst32.exe"));
            File.WriteAllText(Path.Combine(FtdiDir, "ftdibus.inf"), "");
            File.WriteAllText(Path.Combine(FtdiDir, "ftdiport.inf"), "");
            File.Copy(Path.Combine(theStubs, "AdobeAIRInstaller"), AirInstallerPath);

            // Under Mono LocalApplicationData is $XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(TargetDir, "data"));
            ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Manufacturer, ProductName);

            File.Delete(LogPath);
            File.Delete(StubsLogPath);
            foreach (string theKey in new[] { UsbFlagsKey, ComDBKey, SerialCommKey })
            {
                Registry.LocalMachine.DeleteSubKeyTree(theKey, false);
            }
            Registry.ClassesRoot.DeleteSubKeyTree(".pdf", false);
        }

        public void Dispose()
        {
            Directory.Delete(TargetDir, true);
        }

        private static string findRepositoryRoot()
        {
            string theDir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(theDir, "CustomAction.sln")))
            {
                theDir = Path.GetDirectoryName(theDir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return theDir;
        }

        /// <summary>A custom action as the installer host makes it, with the CustomActionData given as key, value, ...</summary>
        protected static CustomAction NewCustomAction(params string[] theKeysAndValues)
        {
            CustomAction theAction = new CustomAction();
            theAction.Context = new InstallContext();
            for (int i = 0; i < theKeysAndValues.Length; i += 2)
            {
                theAction.Context.Parameters[theKeysAndValues[i]] = theKeysAndValues[i + 1];
            }
            return theAction;
        }

        /// <summary>Runs the Install phase with targetos or targetos64 given and returns the saved state.</summary>
        protected Hashtable Install(string theTargetOSKey, string theTargetOS)
        {
            Hashtable theState = new Hashtable();
            NewCustomAction("targetdir", TargetDir, theTargetOSKey, theTargetOS, "manufacturer", Manufacturer,
                "productname", ProductName, "productversion", "1.0").Install(theState);
            return theState;
        }

        /// <summary>
        /// The state as a Windows Install phase leaves it on 64-bit Windows: Mono has no machine-wide
        /// PROCESSOR_ARCHITECTURE, so here Install stops before it saves the platform and the dpinst name.
        /// </summary>
        protected Hashtable InstalledState(string theTargetOS64)
        {
            Hashtable theState = Install("targetos64", theTargetOS64);
            theState["targetplatform"] = "AMD64";
            theState["dpinstname"] = "dpinst64.exe";
            return theState;
        }

        /// <summary>
        /// Runs a phase and answers its message boxes in turn (Cancel once the answers run out); returns the
        /// captions of the boxes that came up. The timer ticks on this thread while a modal box is open.
        /// </summary>
        protected static List<string> Answering(Action thePhase, params DialogResult[] theAnswers)
        {
            List<string> theCaptions = new List<string>();
            HashSet<Form> theAnswered = new HashSet<Form>();
            Queue<DialogResult> theQueue = new Queue<DialogResult>(theAnswers);
            using (System.Windows.Forms.Timer theTimer = new System.Windows.Forms.Timer())
            {
                theTimer.Interval = 100;
                theTimer.Tick += delegate
                {
                    List<Form> theForms = new List<Form>();
                    foreach (Form theForm in Application.OpenForms)
                    {
                        theForms.Add(theForm);
                    }
                    foreach (Form theForm in theForms)
                    {
                        if (theAnswered.Add(theForm))
                        {
                            theCaptions.Add(theForm.Text);
                            theForm.DialogResult = theQueue.Count > 0 ? theQueue.Dequeue() : DialogResult.Cancel;
                        }
                    }
                };
                theTimer.Start();
                thePhase();
            }
            return theCaptions;
        }

        protected static string Log()
        {
            return File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
        }

        /// <summary>
        /// What the stand-ins were started as, each line its file name and arguments; waits up to ten seconds
        /// for at least the given number of lines (Commit starts the help runtime installer without waiting).
        /// </summary>
        protected static List<string> StubRuns(int theAtLeast = 0)
        {
            List<string> theRuns = new List<string>();
            for (int theTry = 0; theTry < 100; theTry++)
            {
                theRuns.Clear();
                if (File.Exists(StubsLogPath))
                {
                    foreach (string theLine in File.ReadAllLines(StubsLogPath))
                    {
                        theRuns.Add(Regex.Replace(theLine, @"^.*/(?=[^/ ]+\.exe\b)", ""));
                    }
                }
                if (theRuns.Count >= theAtLeast)
                {
                    break;
                }
                Thread.Sleep(100);
            }
            return theRuns;
        }
    }
}
