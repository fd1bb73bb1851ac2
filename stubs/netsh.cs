// Stand-in for Windows' netsh.exe, which this machine (Linux, Mono) lacks. It answers the command
// lines that MainForm sends and records their effect for the named interface in the registry key
// that Windows keeps for it (SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\<name>;
// under Mono an adapter's Id is its name). No real interface of this machine is touched.
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace NetshStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Words before the first "key=value" form the command; the rest are its parameters.
            string cmd = "";
            Dictionary<string, string> opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string a in args)
            {
                int eq = a.IndexOf('=');
                if (eq > 0) opt[a.Substring(0, eq)] = a.Substring(eq + 1);
                else if (opt.Count == 0) cmd += (cmd.Length > 0 ? " " : "") + a.ToLowerInvariant();
            }
            string[] known = { "interface ipv4 set address", "interface ipv4 set dnsservers", "interface ipv4 add dnsservers",
                "interface ipv4 delete route", "interface set interface" };
            if (Array.IndexOf(known, cmd) < 0)
            {
                Console.WriteLine("The following command was not found: " + string.Join(" ", args) + ".");
                return 1;
            }
            string name = Get(opt, "name");
            if (name.Length == 0) name = Get(opt, "interface");
            if (!InterfaceExists(name))
            {
                Console.WriteLine("Element not found.");
                return 1;
            }
            if (cmd == "interface ipv4 delete route" || cmd == "interface set interface")
            {
                // Answered only: routes and the interface itself stay as they are.
                Console.WriteLine("Ok.");
                return 0;
            }
            string source = Get(opt, "source").ToLowerInvariant();
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(
                @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + name))
            {
                switch (cmd)
                {
                    case "interface ipv4 set address":
                        string ip = Get(opt, "addr");
                        if (ip.Length == 0) ip = Get(opt, "address");
                        if (source == "static" && ip.Length > 0)
                        {
                            k.SetValue("EnableDHCP", 0, RegistryValueKind.DWord);
                            k.SetValue("IPAddress", new string[] { ip }, RegistryValueKind.MultiString);
                        }
                        else if (source == "dhcp")
                        {
                            k.SetValue("EnableDHCP", 1, RegistryValueKind.DWord);
                            k.DeleteValue("IPAddress", false);
                        }
                        else return Incorrect();
                        break;
                    case "interface ipv4 set dnsservers":
                        string dns = Get(opt, "address");
                        if (source == "dhcp" || (source == "static" && dns.ToLowerInvariant() == "none")) k.SetValue("NameServer", "");
                        else if (source == "static" && dns.Length > 0) k.SetValue("NameServer", dns);
                        else return Incorrect();
                        break;
                    case "interface ipv4 add dnsservers":
                        string add = Get(opt, "address");
                        if (add.Length == 0) return Incorrect();
                        string cur = Convert.ToString(k.GetValue("NameServer", ""));
                        k.SetValue("NameServer", cur.Length > 0 ? cur + "," + add : add);
                        break;
                }
            }
            Console.WriteLine("Ok.");
            return 0;
        }

        private static string Get(Dictionary<string, string> opt, string key)
        {
            string v;
            return opt.TryGetValue(key, out v) ? v : "";
        }

        private static bool InterfaceExists(string name)
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                if (nic.Name == name) return true;
            return false;
        }

        private static int Incorrect()
        {
            Console.WriteLine("The parameter is incorrect.");
            return 1;
        }
    }
}
