using System;
using System.Configuration.Install;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Setup.CustomActions
{
    [RunInstaller(true)]
    public class CustomAction : System.Configuration.Install.Installer
    {
        #region Structs
        // These are the names of the keys I'm going to use in the parameter object.
        private struct Keys
        {
            internal const string TargetDirectory = "targetdir";
            internal const string TargetPlatform = "targetplatform";
            internal const string TargetOS = "targetos";
            internal const string TargetOS64 = "targetos64";
            internal const string Manufacturer = "manufacturer";
            internal const string ProductName = "productname";
            internal const string ProductVersion = "productversion";
            internal const string DPInstName = "dpinstname";
            internal const string FTDIDir = "ftdidir";
            internal const string AtmelVCOMDir = "atmelvcomdir";
            internal const string AtmelUSBDir = "atmelusbdir";
            internal const string AIRRuntimePath = "airruntimepath";

        }
        // These are the names of the driver-files
        private struct infFiles
        {
            internal const string FTDIBus = "ftdibus.inf";
            internal const string FTDIPort = "ftdiport.inf";
            internal const string AtmelVirtualCOMa = "at32uc3xxx_cdc.inf";
            internal const string AtmelVirtualCOMb = "avr_cdc.inf";
            internal const string AtmelUSB = "atmel_usb_dfu.inf";
        }
        #endregion
        #region Constants
        // Global registry structure
        private const string mySerialComReg = @"HARDWARE\DEVICEMAP\SERIALCOMM";
        private const string mySerialComBlocking = @"SYSTEM\CurrentControlSet\Control\COM Name Arbiter";
        private const string myBlockingKey = "ComDB";
        private const string myFtdiRegSerKey = @"SYSTEM\CurrentControlSet\Control\UsbFlags";
        private const string myFtdiRegSerValue = "IgnoreHWSerNum04036001";
        private static DebugMode myDebugMode = DebugMode.OFF;
        private static bool isUninstallDrivers = true;
        private static bool isInstallAtmeldrivers = false;
        private static bool isInstallAtmelUSBdriverOnX64Systems = false;
        private enum DebugMode {OFF, ON};
        private enum InstallAction { Install, Uninstall };
        #endregion
        #region RuntimeInstaller
        /// <summary>
        /// Prompts the user that the machine should be unplugged from the PC.
        /// </summary>
        /// <param name="theSavedState"></param>
        private void promptUserToUnplugMachine(IDictionary theSavedState)
        {
            string theCaption = "Warning!";
            string theText = "Please make sure the machine is not connected to the PC. The USB cable needs to be unplugged.";
            showMessageBox(theSavedState, theText, theCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Prompts the User if the FTDI USB-Driver should be uninstalled
        /// </summary>
        /// <returns></returns>
        private System.Windows.Forms.DialogResult askUserToUninstallFTDIDrivers(IDictionary theSavedState)
        {
            string theCaption = "Uninstall USB-driver?";
            string theText = "Found the FDTI USB-Driver which is necessary to connect CircuitPro to a GALDELIO machine via USB.\n" +
                            "It is possibly needed by other versions of CircuitPro or even other Applications.\n" +
                            "Would you like to uninstall it?";


            return showMessageBox(theSavedState, theText, theCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Prompts user if saved configdata should be deleted.
        /// </summary>
        /// <param name="theSavedState"></param>
        /// <returns></returns>
        private DialogResult askToDeleteConfigData(IDictionary theSavedState)
        {
            string theProductName = theSavedState[Keys.ProductName].ToString();
            string theCaption = "Delete configuration data?";
            string theText = "Found configuration data of " + theProductName + ".\n" +
                            "If you want to keep your configuration for another/higher version of " + theProductName + " it is recommended to keep the configuration data.\n" +
                            "Do you want to delete it?";
            return showMessageBox(theSavedState, theText, theCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Prompts user that the installation of the AIR runtime failed.
        /// </summary>
        /// <param name="theSavedState"></param>
        /// <param name="isReaderFound"></param>
        private void promptUserAIRInstallationFailed(IDictionary theSavedState, bool isReaderFound)
        {
            string theCaption = "CircuitPro help system";
            string theText = "";
            if (isReaderFound)
            {
                theText = "The installation of the Adobe AIR Runtime failed. "
                       + "You need the Adobe AIR Runtime to use the full HelpSystem of " + theSavedState[Keys.ProductName].ToString() + " or you can use your "
                       + "installed PDF Reader for the alternative PDF-Helpfile.\n"
                       + "Please visit www.adobe.com to download the latest version of the Adobe AIR Runtime and install it, if you want to use the full Helpsystem instead of the PDF-Helpfile.";
            }
            else
            {
                theText = "The installation of the Adobe AIR Runtime failed. "
                        + "You either need the Adobe AIR Runtime to use the full HelpSystem of " + theSavedState[Keys.ProductName].ToString() + " "
                        + "or the Adobe Reader for the alternative PDF-Helpfile.\n"
                        + "Please visit www.adobe.com to download the latest version of the Adobe AIR Runtime or the AdobeReader and install it before using CircuitPro.";
            }
            showMessageBox(theSavedState, theText, theCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Prompts the user that automated install of AIR runtime is not possible on Windows XP 64bit but for manual installation there is an installer at the given Location
        /// </summary>
        /// <param name="theSavedState"></param>
        /// <param name="theAIRInstallerLocation"></param>
        private void promptUserToManuallyInstallAIROnWinXPx64(IDictionary theSavedState, string theAIRInstallerLocation)
        {
            string theCaption = "CircuitPro help system";
            string theText = "The automated installation of Adobe AIR Runtime is not possible on Windows XP 64bit. Please install it manually.\n"
                        + "The Installer is located in \"" + theAIRInstallerLocation + "\".";
            showMessageBox(theSavedState, theText, theCaption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        #endregion
        #region Installer-Part
        [SecurityPermission(SecurityAction.Demand)]
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // All exceptions are swallowed and logged, so a failure here never aborts the MSI
            // transaction.
            try
            {
                LogMessageToFile("Start of Install-Phase of installation of " + Context.Parameters[Keys.ProductName]
                    + " " + Context.Parameters[Keys.ProductVersion]);
                // The base call runs first so any nested installers see the same state dictionary
                // before it is filled here.
                base.Install(stateSaver);

                // This check comes after the base call and the log line, so a null dictionary is
                // only reported, never used.
                if (stateSaver == null)
                {
                    reportError("stateSaver is null", "Exception at Install-Entry Point");
                    return;
                }

                // Parameters read here are named by the Keys constants and must match the
                // CustomActionData names exactly, or they arrive as null.
                saveParamInStateSaver(stateSaver, Keys.TargetDirectory, Context.Parameters[Keys.TargetDirectory]);
                // Only one of them is "filled", so we have to check whether it's 32 or 64.
                if (!string.IsNullOrEmpty(Context.Parameters[Keys.TargetOS]))
                {
                    saveParamInStateSaver(stateSaver, Keys.TargetOS, Context.Parameters[Keys.TargetOS]);
                    saveParamInStateSaver(stateSaver, Keys.TargetOS64, "");
                }
                else
                {
                    saveParamInStateSaver(stateSaver, Keys.TargetOS64, Context.Parameters[Keys.TargetOS64]);
                    saveParamInStateSaver(stateSaver, Keys.TargetOS, "");
                }
                saveParamInStateSaver(stateSaver, Keys.Manufacturer, Context.Parameters[Keys.Manufacturer]);
                saveParamInStateSaver(stateSaver, Keys.ProductName, Context.Parameters[Keys.ProductName]);
                saveParamInStateSaver(stateSaver, Keys.ProductVersion, Context.Parameters[Keys.ProductVersion]);

                // Save installation paths
                saveParamInStateSaver(stateSaver, Keys.FTDIDir, Path.Combine(stateSaver[Keys.TargetDirectory].ToString(), @"Support Files\Runtime\FTDI_driver\2.08.02\"));
                saveParamInStateSaver(stateSaver, Keys.AtmelVCOMDir, Path.Combine(stateSaver[Keys.TargetDirectory].ToString(), @"Support Files\Runtime\Atmel\virtualCOM\"));
                saveParamInStateSaver(stateSaver, Keys.AtmelUSBDir, Path.Combine(stateSaver[Keys.TargetDirectory].ToString(), @"Support Files\Runtime\Atmel\USB\"));
                saveParamInStateSaver(stateSaver, Keys.AIRRuntimePath, Path.Combine(stateSaver[Keys.TargetDirectory].ToString(), @"Support Files\Runtime\AdobeAIR\AdobeAIRInstaller.exe"));

                try
                {
                    saveParamInStateSaver(stateSaver, Keys.TargetPlatform, Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine));
                }
                catch (Exception eSave)
                {
                    // On failure the key is never added, so the lookup right below throws and the
                    // outer catch ends the phase with no dpinst name saved.
                    reportError("Could not save PROCESSOR_ARCHITECTURE in stateSaver.\n" + eSave.Message, eSave.ToString());
                }

                // Fit the DPInstInstaller to use
                if (!string.IsNullOrEmpty(stateSaver[Keys.TargetPlatform].ToString()))
                {
                    string theInstallationPlatform = stateSaver[Keys.TargetPlatform].ToString();
                    reportInfo("Value from EnviromentVariables: " + theInstallationPlatform, "Processor Architecture");

                    // Only these four spellings choose the 64-bit driver installer; any other
                    // value, such as "x86" or "IA64", falls back to dpinst32.exe.
                    if (theInstallationPlatform == "AMD64" ||
                        theInstallationPlatform == "amd64" ||
                        theInstallationPlatform == "X64" ||
                        theInstallationPlatform == "x64")
                    {
                        saveParamInStateSaver(stateSaver, Keys.DPInstName, "dpinst64.exe");
                    }
                    else
                    {
                        saveParamInStateSaver(stateSaver, Keys.DPInstName, "dpinst32.exe");
                    }
                }
                LogMessageToFile("End of Install-Phase of installation of " + Context.Parameters[Keys.ProductName]
                    + " " + Context.Parameters[Keys.ProductVersion]);
            }
            catch (Exception e)
            {
                LogMessageToFile("Install-Method - " + e.ToString());
            }
        }
        [SecurityPermission(SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            try
            {
                // savedState is read before its null check; a null dictionary throws here and ends
                // in the catch block rather than in the check below.
                LogMessageToFile("Start of Commit-Phase of installation of " + savedState[Keys.ProductName]
                    + " " + savedState[Keys.ProductVersion]);
                base.Commit(savedState);

                #region check if savedState exists
                if (savedState == null)
                {
                    reportError("savedState is null", "Exception at Commit-Entry Point");
                    return;
                }
                #endregion
                #region install drivers
                // The prompt is shown before the driver step so the device is not enumerated
                // against a half-installed driver.
                promptUserToUnplugMachine(savedState);

                // The registry flag is written before dpinst runs, so the driver install sees the
                // ignore-serial-number setting already in place.
                setIgnoreFtdiSerNumberKey();
                // Quiet mode without legacy mode for the FTDI package; the Atmel packages below
                // run with /LM instead.
                dpinstInstaller(InstallAction.Install, Path.Combine(savedState[Keys.FTDIDir].ToString(), savedState[Keys.DPInstName].ToString()), "", true, false);
                #region install Atmel drivers (if desired)
                // Read once and reused for both the Atmel and the help-runtime decisions; a
                // missing TargetPlatform key makes ToString throw.
                String tmpTargetPlatform = savedState[Keys.TargetPlatform].ToString();
                if (isInstallAtmeldrivers)
                {
                    dpinstInstaller(InstallAction.Install, Path.Combine(savedState[Keys.AtmelVCOMDir].ToString(), savedState[Keys.DPInstName].ToString()), "", false, true);
                    // Don't install driver for Atmel USB on x64 systems (except isInstallAtmelUsbdriverOnX64Systems==true)
                    if ((tmpTargetPlatform.ToLower() != "amd64" && tmpTargetPlatform.ToLower() != "x64") || isInstallAtmelUSBdriverOnX64Systems)
                    {
                        dpinstInstaller(InstallAction.Install, Path.Combine(savedState[Keys.AtmelUSBDir].ToString(), savedState[Keys.DPInstName].ToString()), "", false, true);
                    }
                }
                #endregion
                #endregion
                #region install adobe AIR runtime
                // Use defined Adobe AIR installer
                if (!string.IsNullOrEmpty(tmpTargetPlatform) &&
                    (tmpTargetPlatform.ToLower() == "amd64" ||
                     tmpTargetPlatform.ToLower() == "x64") &&
                    savedState[Keys.TargetOS64].ToString() == "502")
                {
                    // NOTICE: Install AIR runtime on WinXP 64bit not possible due to a bug in adobe's installer
                    promptUserToManuallyInstallAIROnWinXPx64(savedState, savedState[Keys.AIRRuntimePath].ToString());
                }
                else if (!adobeRuntimeInstaller(InstallAction.Install, savedState[Keys.AIRRuntimePath].ToString(), true))
                {                    
                    promptUserAIRInstallationFailed(savedState, CheckReaderPDF());
                }
                #endregion
                LogMessageToFile("End of Commit-Phase of installation of " + savedState[Keys.ProductName]
                    + " " + savedState[Keys.ProductVersion]);
            }
            catch (Exception e)
            {
                LogMessageToFile("Commit-Method - " + e.ToString());
            }
        }

        [SecurityPermission(SecurityAction.Demand)]
        public override void Rollback(IDictionary savedState)
        {
            try
            {
                LogMessageToFile("Start of Rollback-Phase of installation of " + savedState[Keys.ProductName]
                    + " " + savedState[Keys.ProductVersion]);
                base.Rollback(savedState);

                #region check if savedState exists
                if (savedState == null)
                {
                    reportError("savedState is null", "Exception at Rollback-Entry Point");
                    return;
                }
                #endregion

                #region prompt User if FTDI-Driver should be uninstalled
                // Rollback asks every time, even though Commit might never have installed the
                // drivers.
                if (DialogResult.Yes == askUserToUninstallFTDIDrivers(savedState))
                {
                    // Bus and port packages are removed in two separate calls, each naming one
                    // .inf file for dpinst.
                    dpinstInstaller(InstallAction.Uninstall, Path.Combine(savedState[Keys.FTDIDir].ToString(), savedState[Keys.DPInstName].ToString()), infFiles.FTDIBus, true, false);
                    dpinstInstaller(InstallAction.Uninstall, Path.Combine(savedState[Keys.FTDIDir].ToString(), savedState[Keys.DPInstName].ToString()), infFiles.FTDIPort, true, false);

                    if (isInstallAtmeldrivers)
                    {
                        // At atmel recommends to uninstall all drivers related with their device separately.
                        dpinstInstaller(InstallAction.Uninstall, Path.Combine(savedState[Keys.AtmelVCOMDir].ToString(), savedState[Keys.DPInstName].ToString()), infFiles.AtmelVirtualCOMa, false, true);
                        dpinstInstaller(InstallAction.Uninstall, Path.Combine(savedState[Keys.AtmelVCOMDir].ToString(), savedState[Keys.DPInstName].ToString()), infFiles.AtmelVirtualCOMb, false, true);
                        String theInstallationPlatform = savedState[Keys.TargetPlatform].ToString();
                        // Don't uninstall driver for Atmel USB on x64 systems (except isInstallAtmelUsbdriverOnX64Systems==true)
                        if ((theInstallationPlatform != "AMD64" && theInstallationPlatform != "amd64" && theInstallationPlatform != "X64" && theInstallationPlatform != "x64") ||
                            isInstallAtmelUSBdriverOnX64Systems)
                        {
                            dpinstInstaller(InstallAction.Uninstall, Path.Combine(savedState[Keys.AtmelUSBDir].ToString(), savedState[Keys.DPInstName].ToString()), infFiles.AtmelUSB, false, true);
                        }
                    }
                }
                #endregion
                LogMessageToFile("End of Rollback-Phase of installation of " + savedState[Keys.ProductName]
                    + " " + savedState[Keys.ProductVersion]);
            }
            catch (Exception e)
            {
                LogMessageToFile("Rollback-Method - " + e.ToString());
            }
        }
        #endregion

        #region Uninstaller-Part
        [SecurityPermission(SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                // The log line reads savedState before the null check below, as in Commit and
                // Rollback.
                LogMessageToFile("Start of Uninstall-Phase of installation of " + savedState[Keys.ProductName]
                    + " " + savedState[Keys.ProductVersion]);
                base.Uninstall(savedState);

                #region check if savedState exists
                if (savedState == null)
                {
                    reportError("savedState is null", "Exception at Uninstall-Entry Point");
                    return;
                }
                #endregion
                #region Config data
                // Config data is handled first and independently of the driver question, so it is
                // offered even if the user keeps the drivers.
                checkForAndDeleteConfigData(savedState);
                #endregion
                #region uninstall Drivers from DPInst and registry
                // isUninstallDrivers is true by default, so only the user's answer decides.
                if (isUninstallDrivers && System.Windows.Forms.DialogResult.Yes == askUserToUninstallFTDIDrivers(savedState))
                {
                    // The device must be unplugged before the drivers are removed, so the dialog
                    // precedes the dpinst calls.
                    promptUserToUnplugMachine(savedState);

                    dpinstInstaller(InstallAction.Uninstall, Path.Combine(savedState[Keys.FTDIDir].ToString(), savedState[Keys.DPInstName].ToString()), infFiles.FTDIBus, true, false);
                    dpinstInstaller(InstallAction.Uninstall, Path.Combine(savedState[Keys.FTDIDir].ToString(), savedState[Keys.DPInstName].ToString()), infFiles.FTDIPort, true, false);

                    delIgnoreFtdiSerNumberKey();
                    if (isInstallAtmeldrivers)
                    {
                        // Atmel recommends to uninstall all drivers related with their device separately.
                        dpinstInstaller(InstallAction.Uninstall, Path.Combine(savedState[Keys.AtmelVCOMDir].ToString(), savedState[Keys.DPInstName].ToString()), infFiles.AtmelVirtualCOMa, false, true);
                        dpinstInstaller(InstallAction.Uninstall, Path.Combine(savedState[Keys.AtmelVCOMDir].ToString(), savedState[Keys.DPInstName].ToString()), infFiles.AtmelVirtualCOMb, false, true);
                        String theInstallationPlatform = savedState[Keys.TargetPlatform].ToString();
                        // Don't uninstall driver for Atmel USB on x64 systems (except isInstallAtmelUsbdriverOnX64Systems==true)
                        if ((theInstallationPlatform != "AMD64" && theInstallationPlatform != "amd64" && theInstallationPlatform != "X64" && theInstallationPlatform != "x64") ||
                            isInstallAtmelUSBdriverOnX64Systems)
                        {
                            dpinstInstaller(InstallAction.Uninstall, Path.Combine(savedState[Keys.AtmelUSBDir].ToString(), savedState[Keys.DPInstName].ToString()), infFiles.AtmelUSB, false, true);
                        }
                    }
                    // Runs only when the user chose to remove drivers, so port reservations
                    // survive a keep-drivers uninstall.
                    ClearBlockedComPorts();
                }
                #endregion

                LogMessageToFile("End of Uninstall-Phase of installation of " + savedState[Keys.ProductName]
                    + " " + savedState[Keys.ProductVersion]);
            }
            catch (Exception e)
            {
                LogMessageToFile("Uninstall-Method - " + e.ToString());
            }
        }
        #endregion
        #region COM-Port-functions
        /// <summary>
        /// Returns the comports which are in the registry field 'HARDWARE\DEVICEMAP\SERIALCOMM'
        /// </summary>
        /// <returns>COM-Port list</returns>
        public static IList<int> GetComPortList()
        {
            IList<int> ret = new List<int>();
            // Opened read-only; the key exists only while the system has at least one serial port,
            // otherwise OpenSubKey returns null and the list stays empty.
            RegistryKey k =
            Registry.LocalMachine.OpenSubKey(mySerialComReg, false);
            if (k == null)
            {
                return ret;
            }
            string[] valueNames = k.GetValueNames();

            foreach (string s in valueNames)
            {
                // Each value's data is the port name such as "COM5"; the value names themselves
                // are device paths and are not used.
                string val = ((string)k.GetValue(s)).Trim();
                // cross check the value name
                if (val.StartsWith("COM", true, null))
                {
                    // Strips the three-letter prefix; a name with a non-numeric tail throws
                    // FormatException and aborts the whole list, and an empty tail converts to 0.
                    int number = Convert.ToInt32(val.Remove(0, 3));
                    // Rejects negatives, but 0 passes and would reach the bit arithmetic in
                    // ClearBlockedComPorts.
                    if (number >= 0)
                    {
                        ret.Add(number);
                    }
                }

            } // foreach

            k.Close();
            return ret;
        }
        /// <summary>
        /// Clears entries that are stored in 'SYSTEM\CurrentControlSet\Control\COM Name Arbiter'
        /// in key 'ComDB'.
        /// This information was learned by the documentation:
        /// http://www.microsoft.com/resources/documentation/windows/xp/all/proddocs/en-us/regentry_hklm_system_currentcontrolset_control__5.mspx?mfr=true
        /// the corresponding thread http://www.codeproject.com/dotnet/SerialPort_with_VB_net_3.asp
        /// and own tests with the own application that I could reopen ports after (correctly) closed programs
        /// and that this didn't work when this key wasn't cleared.
        /// </summary>
        public static void ClearBlockedComPorts()
        {
            // Thanks to the .Net-Framework 1.1 no complete path string is needed.
            RegistryKey RegKeySer = Registry.LocalMachine.CreateSubKey(mySerialComBlocking);
            // The cast assumes ComDB holds binary data; a value of another kind throws
            // InvalidCastException.
            byte[] tmp = (byte[])RegKeySer.GetValue(myBlockingKey);
            // The arrays have to be of the same size.
            byte[] res = new byte[tmp.Length];
            IList<int> theComIds = GetComPortList();

            // The byte-array is handled like a "serialised" 2D-array.
            foreach (int theComId in theComIds)
            {
                // COM numbers are 1-based and each byte of ComDB covers eight ports, so COM1..COM8
                // map to byte 0 and COM9 to byte 1; COM0 would give index 0 through integer
                // division toward zero but bit -1 below.
                int indexByte = (theComId - 1) / 8;
                // Ports beyond the length of the stored ComDB array are skipped, because the
                // result array is the same size as the stored one and writing past it would throw.
                if (indexByte < tmp.Length)
                {
                    // The 2D-array gives the information which bit of which byte has to be set.
                    int bitByte = (theComId - 1) % 8;
                    // calculate the Power of two by the boolean-operation between pow()
                    // and conversion from double to byte.
                    byte myLsBit = (byte)Math.Pow(2, bitByte);
                    // Attention: this operation is not distributive!
                    res[indexByte] |= myLsBit;
                }
            }
            // 0-bits need to be set so that they are not removed from blacklist!
            res[0] |= 0x03;

            // The mask built from present ports is ANDed with the stored reservations, so a bit
            // stays set only if it was reserved before and the port is still present or is
            // COM1/COM2; every other reservation is cleared.
            for (int i = 0; i < tmp.Length; i++)
            {
                res[i] &= tmp[i];
            }
            // Writes the value back as REG_BINARY under HKLM, which needs administrative rights; a
            // missing ComDB value makes the cast above yield null and the Length access throw
            // before anything is written.
            RegKeySer.SetValue(myBlockingKey, res);
            RegKeySer.Close();
        }
        #endregion
        #region Help-functions
        /// <summary>
        /// Checks if a PDF-Reader is installed.
        /// </summary>
        /// <returns></returns>
        public static bool CheckReaderPDF()
        {
            bool isReaderFound = false;

            // Try to retrieve PDF-Reader key of every user.
            // Example: http://bytes.com/forum/thread849657.html
            RegistryKey pdfExtension =
            Registry.ClassesRoot.OpenSubKey(".pdf");

            // Extension was found
            if (pdfExtension != null)
            {
                RegistryKey openWithKeyExtension =
                pdfExtension.OpenSubKey("OpenWithList");

                // Extension has the essential sub-key
                isReaderFound =
                (openWithKeyExtension != null
                && openWithKeyExtension.SubKeyCount > 0);
                if (openWithKeyExtension != null)
                {
                    openWithKeyExtension.Close();
                }
                pdfExtension.Close();
            }
            return isReaderFound;
        }
        /// <summary>
        /// Saves a new key-value-pair in the statesaver.
        /// </summary>
        /// <param name="theSavedState"></param>
        /// <param name="aKey"></param>
        /// <param name="aValue"></param>
        private void saveParamInStateSaver(IDictionary theSavedState, string aKey, string aValue)
        {
            if (theSavedState == null)
            {
                reportError("StateSaver is null", "Exception at saving params in stateSaver.");
                return;
            }

            try
            {
                // Modify or add Key
                if (theSavedState.Contains(aKey))
                {
                    theSavedState[aKey] = aValue;
                }
                else
                {
                    theSavedState.Add(aKey, aValue);
                }
            }
            catch (Exception e)
            {
                reportError("Exception during savig parameters to StateSaver. " +
                    "Whether the StateSaver-Object or the parameter are corrupt. Please check" +
                    " check the CustomActionData-Property.\n" + e.ToString(), e.ToString());
            }
        }
        /// <summary>
        /// Calls the dpinstInstaller to install/uninstall drivers. You can define download and command-line
        /// for the silent-mode.
        /// </summary>
        /// <param name="theAction">Div-Driver-Action (install/uninstall)</param>
        /// <param name="theDPInstPath">DPInstInstaller-Location</param>
        /// <param name="theInfFileName">Filename of the div. Inf-Driver-File (search relative to DPInstInstaller.exe)</param>
        /// <param name="QuietMode">bool-Value if the install/uninstall-Process should be "silent"</param>
        /// <param name="LegacyMode">(True  if theDPInstPath is not an own driver-file if comes with Win XPSP2 and above)</param>
        /// <returns>bool-value if it worked or not</returns>
        private bool dpinstInstaller(InstallAction theAction, string theDPInstPath, string theInfFileName,
            bool QuietMode, bool LegacyMode)
        {
            string myCaption = "Error at driver-installation";
            string myCaptionInfo = "Info from driver-installation";
            string myText = "The Path for dpinst could be corrupted. "
                        + "Check if your ParameterKeys in the CustomActionData-Property fit the predefined Keys in the CustomAction.dll!";
            ProcessStartInfo myProcessStartInfo;
            try
            {
                #region Set Processinfo
                #region Driver available?
                // Every failure before the process starts returns false with the reason logged.
                if (!File.Exists(theDPInstPath))
                {
                    reportError("DPInst.exe not found!\n" + myText, myCaption);
                    return false;
                }
                #endregion
                #region .inf-file available (uninstaller only; installer uses all drivers)?
                // The .inf file is checked only for uninstall; install lets dpinst pick up every
                // package in its own directory.
                if (theAction == InstallAction.Uninstall)
                {
                    if (string.IsNullOrEmpty(theInfFileName))
                    {
                        reportInfo("No Parameter. Trying to uninstall all drivers.", myCaptionInfo);
                    }
                    else if (!theInfFileName.EndsWith(".inf") || !File.Exists(Path.Combine(Path.GetDirectoryName(theDPInstPath), theInfFileName)))
                    {
                        reportError(".inf-File not found!\n" + "Searched in:\n" +
                                Path.Combine(Path.GetDirectoryName(theDPInstPath), theInfFileName), myCaption);
                        return false;
                    }
                }
                #endregion
                myProcessStartInfo = new ProcessStartInfo(theDPInstPath);
                myProcessStartInfo.WorkingDirectory = Path.GetDirectoryName(theDPInstPath);
                myProcessStartInfo.CreateNoWindow = false;
                // UseShellExecute is false so the exe is started directly from the given path with
                // the working directory below.
                myProcessStartInfo.UseShellExecute = false;
                myProcessStartInfo.WindowStyle = ProcessWindowStyle.Normal;
                
                // do not use /Q-Parameter in debug mode
                if (QuietMode && myDebugMode == DebugMode.OFF )
                {
                    myProcessStartInfo.Arguments += "/Q ";
                }
                if (LegacyMode)
                {
                    // Arguments starts empty, so appending builds "/Q /LM " in that order when
                    // both flags are set.
                    myProcessStartInfo.Arguments += "/LM ";
                }
                #endregion
                switch (theAction)
                {
                    #region Driver-Installion
                    case InstallAction.Install:
                        try
                        {
                            using (Process myProc = Process.Start(myProcessStartInfo))
                            {
                                // The install waits for dpinst to finish so later steps run only
                                // after the driver package is staged.
                                myProc.WaitForExit();
                            }
                        }
                        catch (Exception e)
                        {
                            reportError("Could not finish the installation of drivers.\n" + e.Message, myCaption);
                            return false;
                        }
                        break;
                    #endregion
                    #region Driver-Uninstallation
                    case InstallAction.Uninstall:
                        if (!string.IsNullOrEmpty(theInfFileName))
                        {
                            // A single quoted .inf name after /U removes just that package.
                            myProcessStartInfo.Arguments += "/U \"" + theInfFileName + "\"";
                        }
                        else
                        {
                            // With no name given, all five packages are removed in one dpinst run.
                            myProcessStartInfo.Arguments += "/U \"" + infFiles.FTDIBus + "\" ";
                            myProcessStartInfo.Arguments += "/U \"" + infFiles.FTDIPort + "\" ";
                            myProcessStartInfo.Arguments += "/U \"" + infFiles.AtmelVirtualCOMa + "\" ";
                            myProcessStartInfo.Arguments += "/U \"" + infFiles.AtmelVirtualCOMb + "\" ";
                            myProcessStartInfo.Arguments += "/U \"" + infFiles.AtmelUSB + "\"";
                        }
                        reportInfo("This is the Argument:\n" + myProcessStartInfo.Arguments, myCaptionInfo);
                        try
                        {
                            using (Process myProc = Process.Start(myProcessStartInfo))
                            {
                                myProc.WaitForExit();
                            }
                        }
                        catch (Exception e)
                        {
                            reportError("Could not finish the uninstallation of drivers\n" + e.Message, myCaption);
                            return false;
                        }
                        break;
                    #endregion
                }
            }
            catch (Exception e)
            {
                reportError("Undefined error during Install/Uninstall drivers.\n" + e.Message, myCaption);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Calls the installer of adobe's AIR Runtime in the given location.
        /// </summary>
        /// <param name="theAction">Installaction</param>
        /// <param name="theRuntimePath">path of Air Install</param>
        /// <param name="isQuietMode">true if installer shuold install silently</param>
        /// <returns></returns>
        private bool adobeRuntimeInstaller(InstallAction theAction, string theRuntimePath, bool isQuietMode)
        {
            string myCaption = "Un/Installion of the AdobeAIRRuntime";

            if (!File.Exists(theRuntimePath))
            {
                reportError("RuntimeInstaller not found!\n" + "Searchlocation:\n" + theRuntimePath, myCaption);
                return false;
            }

            ProcessStartInfo myProcessStartInfo = new ProcessStartInfo(theRuntimePath);
            myProcessStartInfo.WorkingDirectory = Path.GetDirectoryName(theRuntimePath);
            myProcessStartInfo.CreateNoWindow = false;
            myProcessStartInfo.UseShellExecute = false;
            myProcessStartInfo.WindowStyle = ProcessWindowStyle.Normal;

            // Ensure / Use the quiet mode, if it is not used in debug mode
            if (isQuietMode && myDebugMode == DebugMode.OFF)
            {
                if (theAction == InstallAction.Install)
                {
                    // The leading space keeps the option separate from any earlier text in
                    // Arguments.
                    myProcessStartInfo.Arguments += " -silent";
                }
                else
                {
                    // In quiet uninstall mode the arguments are deliberately nonsense so the
                    // installer fails instead of acting.
                    myProcessStartInfo.Arguments += " provoke fail of installation, since this is not implemented";
                }
            }

            reportInfo("This is the Argument:\n" + myProcessStartInfo.Arguments,
                    "Argument of Installation of an AIRApplication");
            switch (theAction)
            {
                #region AIR-Installation
                case InstallAction.Install:
                    try
                    {
                        // The process is started and disposed at once without waiting, so setup
                        // continues while the runtime installs.
                        using (Process myProc = Process.Start(myProcessStartInfo))
                        {

                        }
                    }
                    catch (Exception e)
                    {
                        reportError("Could not finish the installation of AIRRuntime.\n" + e.Message, myCaption);
                        return false;
                    }
                    break;
                #endregion
                #region AIR-Uninstallation
                case InstallAction.Uninstall:
                    // Uninstall launches nothing and reports success.
                    return true;
                #endregion
                default:
                    {
                        return false;
                    }
            }
            return true;
        }
        /// <summary>
        /// Search for filePath in specific folder structure / tree.
        /// </summary>
        /// <param name="theFileName"></param>
        /// <param name="theSearchDir"></param>
        /// <returns></returns>
        private String getFilePath(String theFileName, String theSearchDir)
        {
            // Only subdirectories are searched, never theSearchDir itself; the first match in
            // enumeration order is returned, else null.
            string[] dirList = Directory.GetDirectories(theSearchDir, "*",
               SearchOption.AllDirectories);
            foreach (string dir in dirList)
            {
                if (System.IO.File.Exists(Path.Combine(dir, theFileName)))
                {
                    return Path.Combine(dir, theFileName);
                }
            }
            return null;
        }
        /// <summary>
        /// This method deletes the IgnoreHWSerNum04036001-key to ensure that FTDI-Driver can set this key.
        /// </summary>
        private void delIgnoreFtdiSerNumberKey()
        {
            // CreateSubKey opens the key and creates it if it is missing.
            RegistryKey RegKeyIgnoreHWSerNum = Registry.LocalMachine.CreateSubKey(myFtdiRegSerKey);
            // A value that does not exist is not an error: there is nothing to delete.
            RegKeyIgnoreHWSerNum.DeleteValue(myFtdiRegSerValue, false);
            RegKeyIgnoreHWSerNum.Close();
        }
        /// <summary>
        /// This method sets the IgnoreHWSerNum04036001-key
        /// </summary>
        private void setIgnoreFtdiSerNumberKey()
        {
            RegistryKey RegKeyIgnoreHWSerNum = Registry.LocalMachine.CreateSubKey(myFtdiRegSerKey);
            // A one-byte binary value of 1 is written, replacing any existing value.
            RegKeyIgnoreHWSerNum.SetValue(myFtdiRegSerValue, new byte[] { 1 }, RegistryValueKind.Binary);
            RegKeyIgnoreHWSerNum.Close();
        }
        /// <summary>
        /// Checks whether any config data exist in the userprofile directory and
        /// product-specific directory and if so prompts the user of deleting it.
        /// </summary>
        /// <param name="theSavedState"></param>
        private void checkForAndDeleteConfigData(IDictionary theSavedState)
        {
            if (theSavedState == null)
            {
                reportError("savedState is null", "Exception at deleting config data");
                return;
            }

            string theUserProfilePath = string.Empty;
            bool isUserProfilePathExisting = false;

            string theGlobalProfilePath = string.Empty;
            bool isGlobalProfilePathExisting = false;

            // Both names are required because the folders are built as
            // <base>\manufacturer\product.
            if (theSavedState.Contains(Keys.Manufacturer) && theSavedState.Contains(Keys.ProductName))
            {
                theUserProfilePath = getUserProfilePath(theSavedState);
                isUserProfilePathExisting = Directory.Exists(theUserProfilePath);

                theGlobalProfilePath = getGlobalProfilePath(theSavedState);
                isGlobalProfilePathExisting = Directory.Exists(theGlobalProfilePath);
            }
            else
            {
                reportError("theSavedState does not contain Keys.Manufacturer && Keys.ProductName", "Error determining config paths");
                return;
            }

            try
            {
                // The question is asked once for both folders, and only if at least one exists.
                if (isUserProfilePathExisting || isGlobalProfilePathExisting)
                {
                    DialogResult userSelection = askToDeleteConfigData(theSavedState);
                    if (userSelection == DialogResult.Yes)
                    {
                        // Errors from both deletions collect in one string, so one failure does
                        // not stop the other folder.
                        string theErrorMessage = ""; //if empty, no error happened
                        if (isUserProfilePathExisting)
                        {
                            deleteDirectoryRecursively(theUserProfilePath, ref theErrorMessage);
                        }
                        if (isGlobalProfilePathExisting)
                        {
                            deleteDirectoryRecursively(theGlobalProfilePath, ref theErrorMessage);
                        }
                        if (theErrorMessage != "")
                        {
                            reportError("An error occurred while trying to delete configuration data:\n" + theErrorMessage, "Error while deleting configuration data");
                        }
                    }
                }
                else
                {
                    reportInfo("ConfigPaths were not definied or do not exist.", "Info while from delete-config-data-method");
                }
            }
            catch (Exception e)
            {
                reportError("Exception while trying to delete config files: " + e.Message + 
                    "There might be files left.", e.ToString());
            }
        }
        /// <summary>
        /// Deletes the directory and subdirectories with all files.
        /// </summary>
        /// <param name="thePath"></param>
        /// <param name="theResult">returns empty string if successfull, else returns string with error message</param>
        private void deleteDirectoryRecursively(String thePath, ref String theResult)
        {
            try
            {
                String[] files = Directory.GetFiles(thePath);
                String[] dirs = Directory.GetDirectories(thePath);

                foreach (string file in files)
                {
                    //remove read-only attribute before deletion
                    String thisFilePath = Path.Combine(thePath, file);
                    FileAttributes attr = File.GetAttributes(thisFilePath);
                    // Read-only files would make File.Delete throw, so the flag is cleared first.
                    File.SetAttributes(thisFilePath, attr & ~FileAttributes.ReadOnly);
                    File.Delete(thisFilePath);
                }

                foreach (string dir in dirs)
                {
                    String thisDirPath = Path.Combine(thePath, dir);
                    // Subfolders are emptied first because Directory.Delete without recursion
                    // needs an empty folder.
                    deleteDirectoryRecursively(thisDirPath, ref theResult);
                }
                Directory.Delete(thePath);
            }
            catch (Exception e)
            {
                // An error stops work in this folder only; the message is appended and the caller
                // keeps going.
                theResult += e.Message + "\n";
                if (e.InnerException != null)
                {
                    theResult += e.InnerException.Message + "\n";
                }
            }            
        }
        /// <summary>
        /// Gets the global profile path and appends the Manufacturer name and a product sub-directory
        /// </summary>
        /// <param name="theSavedState"></param>
        /// <returns></returns>
        private string getGlobalProfilePath(IDictionary theSavedState)
        {
            return addProductSubDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), theSavedState);
        }
        /// <summary>
        /// Gets the user profile path and appends the Manufacturer name and a product sub-directory
        /// </summary>
        /// <param name="theSavedState"></param>
        /// <returns></returns>
        private string getUserProfilePath(IDictionary theSavedState)
        {
            return addProductSubDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), theSavedState); 
        }
        /// <summary>
        /// Appends the Manufacturer name and product sub-directory to a given path
        /// </summary>
        /// <param name="thePath"></param>
        /// <param name="theSavedState"></param>
        /// <returns></returns>
        private string addProductSubDirectory(string thePath, IDictionary theSavedState)
        {
            // An empty base folder is returned as is, so Directory.Exists reports false and
            // nothing is deleted.
            if (!string.IsNullOrEmpty(thePath))
            {
                string productName = theSavedState[Keys.ProductName].ToString();
                string manufacturer = theSavedState[Keys.Manufacturer].ToString();
                return Path.Combine(Path.Combine(thePath, manufacturer), productName);
            }
            else
            {
                return thePath;
            }
        }
        /// <summary>
        /// Wrapper for Windows messagebox. This is necessary, in order to make this message visible when
        /// MSI's quiet mode is enabled.
        /// </summary>
        /// <param name="theSavedState">savedstate, which is used to determine the process' name to be searched</param>
        /// <param name="text">text to be shown in message box</param>
        /// <param name="caption">title of message box window</param>
        /// <param name="buttons">button to be shown</param>
        /// <param name="icon">icon to be shown</param>
        /// <returns>valid parameter otherwise behaves like standard shell message box</returns>
        private DialogResult showMessageBox(IDictionary theSavedState, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // The installer window is found by its caption, which must equal the product name; the
            // wrapper releases the handle when it is disposed.
            using (WindowHandleWrapper wnd = new WindowHandleWrapper(theSavedState[Keys.ProductName].ToString()))
            {
                // With no matching msiexec window the box has no owner and may open behind the setup
                // window.
                if (wnd.Handle == IntPtr.Zero)
                {
                    return MessageBox.Show(text, caption, buttons, icon);
                }
                else //valid window handle from installer gui
                {
                    return MessageBox.Show(wnd, text, caption, buttons, icon);
                }
            }
        }
        /// <summary>
        /// Wrapper for debug functions. Shows errors only in debug mode.
        /// </summary>
        /// <param name="error">Error message text</param>
        /// <param name="errorTitle">Error message title</param>
        private void reportError(string error, string errorTitle)
        {
            // Write to text file all errors
            LogMessageToFile(errorTitle + " - " + error);
            // Only show error box in debug mode
            if (myDebugMode == DebugMode.ON)
            {
                // Error boxes appear only in debug mode; otherwise errors go to the temp log and
                // the MSI log.
                MessageBox.Show(error, errorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Write message to MSI logfile
            Context.LogMessage("MYMESSAGE " + errorTitle + " " + error);
        }
        /// <summary>
        /// Wrapper, which shows a messagebox when debug mode is on.
        /// </summary>
        /// <param name="message">Error message text</param>
        /// <param name="messageTitle">Error message title</param>
        private void reportInfo(string message, string messageTitle)
        {
            LogMessageToFile(messageTitle + " - " + message);
            if (myDebugMode == DebugMode.ON)
            {
                MessageBox.Show(message, messageTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Function to get the temp path on any Windows system.
        /// </summary>
        /// <returns></returns>
        public string GetTempPath()
        {
            // Reads TEMP for this process; if it is unset, path is null and EndsWith throws, which
            // also breaks every log call.
            string path = System.Environment.GetEnvironmentVariable("TEMP");
            if (!path.EndsWith(@"\"))
            {
                path += @"\";
            }
            return path;
        }

        /// <summary>
        /// Write any information or warnings to the CPInstallLog.txt, which is located at
        /// the TEMP location on the user's system.
        /// </summary>
        /// <param name="theMessage"></param>
        public void LogMessageToFile(string theMessage)
        {
            // Each call opens, appends one line and closes the file, so log lines are kept even if
            // setup aborts later.
            System.IO.StreamWriter sw = System.IO.File.AppendText(GetTempPath() + "CPInstallLog.txt");
            try
            {
                // {0:G} writes the local date and time in general format, and a period is added
                // after each message.
                string logLine = System.String.Format("{0:G}: {1}.", System.DateTime.Now, theMessage);
                sw.WriteLine(logLine);
            }
            finally
            {
                sw.Close();
            }
        }
        #region internal classes
        /// <summary>
        /// This class is used in order to transfer the MSIExec process handle to a NativeWindow object. This
        /// is necessary to show native messageBoxes in quiet mode.
        /// </summary>
        internal class WindowHandleWrapper : IWin32Window, IDisposable
        {
            private NativeWindow myMainWindow;

            public WindowHandleWrapper(String theInstallerWindowTitle)
            {
                myMainWindow = new NativeWindow();
                // AssignHandle accepts a zero handle; Handle then stays zero, which showMessageBox
                // treats as no owner.
                myMainWindow.AssignHandle(GetWindowHandleOfInstallerByWindowTitle(theInstallerWindowTitle));
            }

            /// <summary>
            /// Retrieves the window handle of the MSI installer by the the window's caption.
            /// </summary>
            /// <param name="theInstallerWindowTitle"></param>
            /// <returns></returns>
            public static IntPtr GetWindowHandleOfInstallerByWindowTitle(String theInstallerWindowTitle)
            {
                Process[] theProcesses = Process.GetProcesses();
                foreach(Process process in theProcesses)
                {
                    // The first msiexec process whose main window caption matches is used,
                    // ignoring case.
                    if (process.ProcessName.Equals("msiexec", StringComparison.OrdinalIgnoreCase) &&
                        process.MainWindowTitle.Equals(theInstallerWindowTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        return process.MainWindowHandle;
                    }
                }
                return IntPtr.Zero;
            }

            #region IWin32Window Members

            public IntPtr Handle
            {
                get 
                {
                    return myMainWindow.Handle;
                }
            }
            //call at the end
            public void Dispose()
            {
                // ReleaseHandle only detaches this wrapper and leaves the installer window open.
                myMainWindow.ReleaseHandle();
            }
            #endregion
        }
        #endregion
        #endregion
    }
}
