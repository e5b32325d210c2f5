/*
 * Registers an ODBC system data source for a database or spreadsheet file by writing the registry
 * entries the ODBC driver manager reads. The driver is chosen from the file extension, its library
 * path is looked up among the installed drivers, and the source is then added to the list of data
 * sources.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Installer.Common
{
    public static class Odbc
    {
        /// <summary>
        /// Registers a system data source named after the file (without extension) for an Access,
        /// Excel or SQLite file.
        /// </summary>
        public static void Add(string fileName)
        {
            // Lowercased, so ".XLSX" also picks the spreadsheet driver; any other extension keeps
            // the default driver and its "DBQ" file value.
            string extension = Path.GetExtension(fileName).ToLower();
            string driverName = "Microsoft Access Driver (*.mdb, *.accdb)";
            string fileValueName = "DBQ";
            if (".xls" == extension || ".xlsx" == extension)
            {
                driverName = "Microsoft Excel Driver (*.xls, *.xlsx, *.xlsm, *.xlsb)";
            }
            else if (".sqlite" == extension)
            {
                // The driver file ships beside Installer.exe.
                Drivers.SQLite.Install(AppDomain.CurrentDomain.BaseDirectory, "sqlite3odbc.dll");
                driverName = "SQLite CB ODBC Driver";
                fileValueName = "Database";
            }

            string driver = driverName;
            using (RegistryKey driverKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\" + driverName))
            {
                if (null != driverKey)
                {
                    // The installed driver's library path; when the driver isn't registered, the
                    // driver name itself is written instead.
                    driver = driverKey.GetValue("Driver", driverName) as string;
                }
            }

            // "C:\Data\Stock.xlsx" gives the source "Stock"; an existing source of that name has
            // its values overwritten.
            string name = Path.GetFileNameWithoutExtension(fileName);
            using (RegistryKey dataSourceKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ODBC\ODBC.INI\" + name))
            {
                dataSourceKey.SetValue("Driver", driver);
                dataSourceKey.SetValue(fileValueName, fileName);
            }
            using (RegistryKey dataSourcesKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ODBC\ODBC.INI\ODBC Data Sources"))
            {
                // The list maps the source to the driver's name, not to its library path.
                dataSourcesKey.SetValue(name, driverName);
            }
        }
    }
}
