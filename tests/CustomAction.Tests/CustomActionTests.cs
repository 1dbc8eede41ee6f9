using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Setup.CustomActions.Tests
{
    public class InstallPhaseTests : InstallerTestBase
    {
        [Fact]
        public void Install_SavesCustomActionDataAndPathsUnderTargetDir()
        {
            // Only targetos64 is passed, so the targetos key that Install saves is expected to be
            // an empty string rather than missing.
            Hashtable theState = Install("targetos64", "601");

            Assert.Equal(TargetDir, theState["targetdir"]);
            Assert.Equal("601", theState["targetos64"]);
            Assert.Equal("", theState["targetos"]);
            Assert.Equal(Manufacturer, theState["manufacturer"]);
            Assert.Equal(ProductName, theState["productname"]);
            Assert.Equal("1.0", theState["productversion"]);
            Assert.Equal(Path.Combine(TargetDir, @"Support Files\Runtime\FTDI_driver\2.08.02\"), theState["ftdidir"]);
            Assert.Equal(Path.Combine(TargetDir, @"Support Files\Runtime\Atmel\virtualCOM\"), theState["atmelvcomdir"]);
            Assert.Equal(Path.Combine(TargetDir, @"Support Files\Runtime\Atmel\USB\"), theState["atmelusbdir"]);
            Assert.Equal(Path.Combine(TargetDir, @"Support Files\Runtime\AdobeAIR\AdobeAIRInstaller.exe"), theState["airruntimepath"]);
            Assert.Contains(": Start of Install-Phase of installation of " + ProductName + " 1.0.", Log());
        }

        [Fact]
        public void Install_WithTargetOS_LeavesTargetOS64Empty()
        {
            Hashtable theState = Install("targetos", "601");

            Assert.Equal("601", theState["targetos"]);
            Assert.Equal("", theState["targetos64"]);
        }
    }

    public class CommitPhaseTests : InstallerTestBase
    {
        [Fact]
        public void Commit_WarnsSetsSerialNumberFlagAndRunsDpinstAndHelpRuntime()
        {
            Hashtable theState = InstalledState("601");

            // OK answers the single Warning box; any box beyond the queued answers would get
            // Cancel and still show up in the captions.
            var theBoxes = Answering(() => NewCustomAction().Commit(theState), DialogResult.OK);

            Assert.Equal(new[] { "Warning!" }, theBoxes);
            // Commit is expected to write the flag as a one-byte binary value under UsbFlags.
            Assert.Equal(new byte[] { 1 }, Registry.LocalMachine.OpenSubKey(UsbFlagsKey).GetValue("IgnoreHWSerNum04036001"));
            // The wait is for two lines because the help runtime installer is started without
            // waiting, so its line can land after Commit returns.
            Assert.Equal(new[] { "dpinst64.exe /Q", "AdobeAIRInstaller.exe -silent" }, StubRuns(2));
            Assert.Contains(": End of Commit-Phase of installation of " + ProductName + " 1.0.", Log());
        }

        [Fact]
        public void Commit_On64BitXP_AsksForManualHelpRuntimeInstall()
        {
            // Compared with 601, targetos64 502 makes Commit ask for a manual help runtime install
            // instead of starting the installer.
            Hashtable theState = InstalledState("502");

            var theBoxes = Answering(() => NewCustomAction().Commit(theState), DialogResult.OK, DialogResult.OK);

            Assert.Equal("Warning!", theBoxes[0]);
            Assert.EndsWith("help system", theBoxes[1]);
            Assert.Equal(new[] { "dpinst64.exe /Q" }, StubRuns(1));
            // This separates the deliberate skip here from the missing-installer case below, which
            // logs this text.
            Assert.DoesNotContain("RuntimeInstaller not found", Log());
        }

        [Fact]
        public void Commit_WithoutHelpRuntimeInstaller_ShowsFailureBox()
        {
            Hashtable theState = InstalledState("601");
            // With the installer file gone, Commit still reaches its end but shows a second box
            // ending in "help system".
            File.Delete(AirInstallerPath);

            var theBoxes = Answering(() => NewCustomAction().Commit(theState), DialogResult.OK, DialogResult.OK);

            Assert.Equal(2, theBoxes.Count);
            Assert.EndsWith("help system", theBoxes[1]);
            Assert.Contains("RuntimeInstaller not found", Log());
            Assert.Contains(": End of Commit-Phase", Log());
        }
    }

    public class RollbackPhaseTests : InstallerTestBase
    {
        [Fact]
        public void Rollback_Yes_UninstallsBothDriverPackages()
        {
            Hashtable theState = InstalledState("601");

            var theBoxes = Answering(() => NewCustomAction().Rollback(theState), DialogResult.Yes);

            Assert.Equal(new[] { "Uninstall USB-driver?" }, theBoxes);
            Assert.Equal(new[] { "dpinst64.exe /Q /U ftdibus.inf", "dpinst64.exe /Q /U ftdiport.inf" }, StubRuns());
            Assert.Contains("/Q /U \"ftdibus.inf\"", Log());
            Assert.Contains(": End of Rollback-Phase", Log());
        }

        [Fact]
        public void Rollback_No_RunsNothing()
        {
            Hashtable theState = InstalledState("601");

            // Answering No skips both driver removals, but the phase still logs its end.
            Answering(() => NewCustomAction().Rollback(theState), DialogResult.No);

            Assert.Empty(StubRuns());
            Assert.Contains(": End of Rollback-Phase", Log());
        }

        [Fact]
        public void Rollback_MissingInfFile_IsLoggedAndNotRun()
        {
            Hashtable theState = InstalledState("601");
            // A missing .inf is logged and skipped, and the other package is still removed.
            File.Delete(Path.Combine(FtdiDir, "ftdiport.inf"));

            Answering(() => NewCustomAction().Rollback(theState), DialogResult.Yes);

            Assert.Equal(new[] { "dpinst64.exe /Q /U ftdibus.inf" }, StubRuns());
            Assert.Contains(".inf-File not found!", Log());
        }
    }

    public class UninstallPhaseTests : InstallerTestBase
    {
        /// <summary>
        /// This builds an installed machine: a nested config folder, the UsbFlags value, COM5 in
        /// SERIALCOMM and a ComDB with all sixteen bits set.
        /// </summary>
        private Hashtable prepareInstalledMachine()
        {
            Hashtable theState = InstalledState("601");
            Directory.CreateDirectory(Path.Combine(ConfigDir, "sub"));
            string theReadOnlyFile = Path.Combine(ConfigDir, "sub", "settings.xml");
            File.WriteAllText(theReadOnlyFile, "<settings/>");
            // The read-only file makes the Yes test also check that deletion of the config folder
            // copes with read-only files.
            File.SetAttributes(theReadOnlyFile, FileAttributes.ReadOnly);
            Registry.LocalMachine.CreateSubKey(UsbFlagsKey).SetValue("IgnoreHWSerNum04036001", new byte[] { 1 }, RegistryValueKind.Binary);
            Registry.LocalMachine.CreateSubKey(SerialCommKey).SetValue(@"\Device\VCP0", "COM5");
            Registry.LocalMachine.CreateSubKey(ComDBKey).SetValue("ComDB", new byte[] { 0xFF, 0xFF });
            return theState;
        }

        [Fact]
        public void Uninstall_Yes_DeletesConfigurationAndRemovesDrivers()
        {
            Hashtable theState = prepareInstalledMachine();

            // The answers go, in order, to the config question, the driver question and the
            // closing Warning box.
            var theBoxes = Answering(() => NewCustomAction().Uninstall(theState), DialogResult.Yes, DialogResult.Yes, DialogResult.OK);

            Assert.Equal(new[] { "Delete configuration data?", "Uninstall USB-driver?", "Warning!" }, theBoxes);
            Assert.False(Directory.Exists(ConfigDir));
            Assert.Equal(new[] { "dpinst64.exe /Q /U ftdibus.inf", "dpinst64.exe /Q /U ftdiport.inf" }, StubRuns());
            Assert.Null(Registry.LocalMachine.OpenSubKey(UsbFlagsKey).GetValue("IgnoreHWSerNum04036001"));
            // Bit n-1 of ComDB stands for COM n, low bit first. 0x13 keeps bits 0, 1 and 4 (COM1,
            // COM2, COM5), and the second byte (COM9 to COM16) is cleared.
            Assert.Equal(new byte[] { 0x13, 0x00 }, Registry.LocalMachine.OpenSubKey(ComDBKey).GetValue("ComDB"));
            Assert.Contains(": End of Uninstall-Phase of installation of " + ProductName + " 1.0.", Log());
        }

        [Fact]
        public void Uninstall_No_KeepsConfigurationAndDrivers()
        {
            Hashtable theState = prepareInstalledMachine();

            // With both answers No, no Warning box comes up, and the registry values must stay as
            // they were set.
            var theBoxes = Answering(() => NewCustomAction().Uninstall(theState), DialogResult.No, DialogResult.No);

            Assert.Equal(new[] { "Delete configuration data?", "Uninstall USB-driver?" }, theBoxes);
            Assert.True(Directory.Exists(ConfigDir));
            Assert.Empty(StubRuns());
            Assert.Equal(new byte[] { 1 }, Registry.LocalMachine.OpenSubKey(UsbFlagsKey).GetValue("IgnoreHWSerNum04036001"));
            Assert.Equal(new byte[] { 0xFF, 0xFF }, Registry.LocalMachine.OpenSubKey(ComDBKey).GetValue("ComDB"));
        }
    }

    public class RegistryFunctionTests : InstallerTestBase
    {
        [Fact]
        public void ClearBlockedComPorts_KeepsPresentPortsAndCom1Com2()
        {
            RegistryKey theSerialComm = Registry.LocalMachine.CreateSubKey(SerialCommKey);
            theSerialComm.SetValue(@"\Device\VCP0", "COM5");
            theSerialComm.SetValue(@"\Device\VCP1", " COM10 ");
            theSerialComm.SetValue(@"\Device\Parallel0", "LPT3");
            theSerialComm.SetValue(@"\Device\VCP2", "COM30");
            // COM1 not reserved before; COM3 (the LPT3 bit) reserved but not a serial port.
            Registry.LocalMachine.CreateSubKey(ComDBKey).SetValue("ComDB", new byte[] { 0xFE, 0xFF, 0xFF });

            // The padded " COM10 " still counts as 10, and LPT3 is left out. The results are
            // sorted because their order is not asserted.
            Assert.Equal(new[] { 5, 10, 30 }, CustomAction.GetComPortList().OrderBy(theNumber => theNumber));
            CustomAction.ClearBlockedComPorts();

            // In byte 0, 0x12 keeps COM2 and COM5. COM1 stays clear because it was clear before,
            // and the COM3 bit is dropped. Byte 1 is 0x02 for COM10. COM30 would be bit 29, past
            // this three-byte array, so no bit is set for it.
            Assert.Equal(new byte[] { 0x12, 0x02, 0x00 }, Registry.LocalMachine.OpenSubKey(ComDBKey).GetValue("ComDB"));

            // With no serial port left Windows drops the SERIALCOMM key: only COM1/COM2 stay reserved.
            Registry.LocalMachine.DeleteSubKeyTree(SerialCommKey);
            Assert.Empty(CustomAction.GetComPortList());
            CustomAction.ClearBlockedComPorts();
            // Only COM2 survives, since COM1 was already clear. The array keeps its three bytes.
            Assert.Equal(new byte[] { 0x02, 0x00, 0x00 }, Registry.LocalMachine.OpenSubKey(ComDBKey).GetValue("ComDB"));
        }

        [Fact]
        public void CheckReaderPDF_TrueOnlyWithAnOpenWithListSubkey()
        {
            // Neither a missing .pdf key nor an OpenWithList key without subkeys is enough; the
            // OpenWithList key needs at least one subkey.
            Assert.False(CustomAction.CheckReaderPDF());
            RegistryKey theOpenWithList = Registry.ClassesRoot.CreateSubKey(@".pdf\OpenWithList");
            Assert.False(CustomAction.CheckReaderPDF());
            theOpenWithList.CreateSubKey("Reader.exe");
            Assert.True(CustomAction.CheckReaderPDF());
        }

        [Fact]
        public void LogMessageToFile_AppendsDatedLinesToTempLog()
        {
            CustomAction theAction = NewCustomAction();
            // Each call appends a line to the file at LogPath, ending in ": " plus the message and
            // a full stop.
            theAction.LogMessageToFile("first");
            theAction.LogMessageToFile("second");

            string[] theLines = File.ReadAllLines(LogPath);
            Assert.Equal(2, theLines.Length);
            Assert.EndsWith(": first.", theLines[0]);
            Assert.EndsWith(": second.", theLines[1]);
            // DateTime.Parse throws if the prefix is not a date, so this line is itself the
            // assertion.
            DateTime.Parse(theLines[0].Substring(0, theLines[0].Length - ": first.".Length));
        }
    }
}
