/*
 * Copies an ODBC driver file into a fixed folder under Program Files and registers it under HKLM
 * in ODBCINST.INI. Each RegistryValues row is a key path, a subkey, a value name and the data.
 * RegEvaluate swaps the @ placeholders using a dictionary built in Install and turns "dword:" text
 * into an integer.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Installer.Drivers
{
    class SQLite
    {
        private const string DriverName = "SQLite CB ODBC Driver";
        /// <summary>
        /// For example, the third row stores the integer 1 as UsageCount under the driver's own
        /// subkey. The last row stores "Installed" under the ODBC Drivers subkey, in a value named
        /// after the driver.
        /// </summary>
        private static readonly string[][] RegistryValues = new string[][] {
            new string[] { "SOFTWARE\\ODBC\\ODBCINST.INI", "@DriverName", "Driver", "@DriverFileName" },
            new string[] { "SOFTWARE\\ODBC\\ODBCINST.INI", "@DriverName", "Setup", "@DriverFileName" },
            new string[] { "SOFTWARE\\ODBC\\ODBCINST.INI", "@DriverName", "UsageCount", "dword:1" },
            new string[] { "SOFTWARE\\ODBC\\ODBCINST.INI", "ODBC Drivers", "@DriverName", "Installed" } };

        /// <summary>
        /// Copies the driver file into ProgramFiles\DorreNia\Drivers\SQLite, overwriting any older
        /// copy, then writes its ODBC registration under HKLM.
        /// </summary>
        internal static void Install(string folder, string driverFileName)
        {
            string sourceFileName = Path.Combine(folder, driverFileName);
            string driverPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"DorreNia\Drivers"), @"SQLite");
            string destinationFileName = Path.Combine(driverPath, driverFileName);
            Common.Utilities.CreateDirectory(driverPath);
            Common.Utilities.CopyFile(sourceFileName, destinationFileName, Common.Utilities.CopyMode.Overwrite, true);

            // @DriverFileName resolves to the copied file, so the registry points at the installed
            // copy and not at the source folder.
            string[][] dictionary = new string[][] { new string[] { "@DriverName", DriverName }, new string[] { "@DriverFileName", destinationFileName } };
            foreach (string[] Row in RegistryValues)
            {
                string KeyName = RegEvaluate(Row[0], dictionary) as string;
                string SubKeyName = RegEvaluate(Row[1], dictionary) as string;
                string DataName = RegEvaluate(Row[2], dictionary) as string;
                object Data = RegEvaluate(Row[3], dictionary);
                // This creates the key if it is missing; any exception is discarded and the open
                // below runs regardless.
                try { using (RegistryKey Key = Registry.LocalMachine.CreateSubKey(KeyName)) { } }
                catch (Exception) { }
                using (RegistryKey Source = Registry.LocalMachine.OpenSubKey(KeyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    try { using (RegistryKey Subkey = Source.CreateSubKey(SubKeyName)) { } }
                    catch (Exception) { }
                    using (RegistryKey Destination = Source.OpenSubKey(SubKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        // SetValue picks the registry type from the object, so the integer from
                        // "dword:1" is stored as a DWORD and strings are stored as string values.
                        Destination.SetValue(DataName, Data);
                    }
                }
            }
        }

        /// <summary>
        /// A placeholder must match exactly; "dword:1" returns 1, and any other text comes back
        /// unchanged.
        /// </summary>
        private static object RegEvaluate(string value, string[][] dictionary)
        {
            foreach (string[] Line in dictionary)
                if (value == Line[0]) return Line[1];

            if (value.StartsWith("dword:") == true)
                return Convert.ToInt32(value.Substring(6));

            return value;
        }
    }
}
