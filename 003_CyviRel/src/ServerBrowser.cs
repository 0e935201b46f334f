using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Data.Sql;

namespace CyviRel
{
    /// <summary>SQL Server instances found locally, on the network and in Management Studio registrations.</summary>
    internal static class ServerBrowser
    {
        internal static List<string> getLocalServers()
        {
            SortedSet<string> found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both registry views are read so 32-bit and 64-bit installations are found; the
            // SortedSet drops a name seen in both views.
            Microsoft.Win32.RegistryView[] views = {
                Microsoft.Win32.RegistryView.Registry64,
                Microsoft.Win32.RegistryView.Registry32
            };
            foreach (var view in views)
            {
                // One try covers both lookups for a view, so a failure reading instance names also
                // skips the LocalDB check for that view.
                try
                {
                    using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine, view))
                    using (var names = hklm.OpenSubKey(
                        @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                    {
                        if (names != null)
                        {
                            foreach (string inst in names.GetValueNames())
                            {
                                // The default instance is listed by machine name alone.
                                found.Add(string.Equals(inst, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                                    ? Environment.MachineName
                                    : Environment.MachineName + "\\" + inst);
                            }
                        }
                    }
                    using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine, view))
                    using (var localDb = hklm.OpenSubKey(
                        @"SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions"))
                    {
                        // Any installed LocalDB version adds the automatic MSSQLLocalDB instance
                        // name; whether that instance exists is not checked.
                        if (localDb != null && localDb.GetSubKeyNames().Length > 0)
                            found.Add("(localdb)\\MSSQLLocalDB");
                    }
                }
                catch (Exception) { }
            }
            return found.ToList();
        }

        internal static List<string> getNetworkServers()
        {
            SortedSet<string> found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // This queries the network and waits for answers, so the call can take noticeably
                // long.
                DataTable dt = SqlDataSourceEnumerator.Instance.GetDataSources();
                foreach (DataRow row in dt.Rows)
                {
                    string server = Convert.ToString(row["ServerName"]).Trim();
                    if (server == "") continue;
                    // The InstanceName column may be missing or empty, as for a default instance;
                    // e.g. ServerName DB01 with InstanceName SQLEXPRESS gives DB01\SQLEXPRESS, and
                    // with no instance just DB01.
                    string instance = dt.Columns.Contains("InstanceName")
                        ? Convert.ToString(row["InstanceName"]).Trim() : "";
                    found.Add(instance != "" ? server + "\\" + instance : server);
                }
            }
            catch (Exception) { }
            return found.ToList();
        }

        // Connection registrations saved by SQL Server Management Studio (RegSrvr.xml).
        internal static List<string> getRegisteredServers()
        {
            SortedSet<string> found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in registeredServerStoreCandidates())
            {
                // Each file has its own try, so one malformed or unreadable file does not stop the
                // rest from being read.
                try
                {
                    if (!File.Exists(path)) continue;
                    XDocument doc = XDocument.Load(path);
                    // Matching on LocalName finds ServerName elements at any depth whatever XML
                    // namespace the file uses.
                    foreach (XElement el in doc.Descendants().Where(e => e.Name.LocalName == "ServerName"))
                    {
                        string server = el.Value.Trim();
                        if (server != "") found.Add(server);
                    }
                }
                catch (Exception) { }
            }
            return found.ToList();
        }

        /// <summary>
        /// Lists the RegSrvr.xml path in the Management Studio folder plus one in each direct
        /// subfolder; the paths need not exist, since getRegisteredServers checks each one.
        /// </summary>
        private static IEnumerable<string> registeredServerStoreCandidates()
        {
            List<string> paths = new List<string>();
            string ssmsFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\SQL Server Management Studio");
            paths.Add(Path.Combine(ssmsFolder, "RegSrvr.xml"));
            try
            {
                if (Directory.Exists(ssmsFolder))
                {
                    paths.AddRange(Directory.GetDirectories(ssmsFolder)
                        .Select(folder => Path.Combine(folder, "RegSrvr.xml")));
                }
            }
            catch (Exception) { }
            return paths;
        }
    }
}
