using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace EthernetConfigTool.Tests
{
    // Apply, DHCP and Network Connections through the stand-ins in stubs/ (netsh, ipconfig, ncpa.cpl).
    public class StandInTests
    {
        private static void TypeStatic(FormDriver d, string gw, string dns1, string dns2)
        {
            d.Set("txtIp", "10.20.30.40");
            d.Set("cboMask", "255.255.255.0");
            d.Set("txtGw", gw);
            d.Set("txtDns1", dns1);
            d.Set("txtDns2", dns2);
            d.Get<CheckBox>("chkDns").Checked = true;
        }

        [Fact]
        public void ApplyStatic_RunsNetshAndRecordsTheSettings()
        {
            using (FormDriver d = new FormDriver())
            {
                string name = d.Selected.Name;
                TypeStatic(d, "10.20.30.1", "10.20.30.2", "10.20.30.3");
                d.Click("btnApply");
                Assert.Empty(d.Boxes);
                Assert.Contains("Statik adres [" + name + "] exit=0", d.Log);
                Assert.Contains("DNS 1 [" + name + "] exit=0", d.Log);
                Assert.Contains("DNS 2 [" + name + "] exit=0", d.Log);
                Assert.Contains("Uygulandi: IP=10.20.30.40  Maske=255.255.255.0  GW=10.20.30.1  (DNS guncellendi)", d.Log);
                Assert.Equal("10.20.30.1", d.Get<TextBox>("txtPingTarget").Text);
                Assert.Equal(false, FormDriver.Static("RegDhcpFlag", d.Selected.Nif.Id));
                Assert.Equal("10.20.30.40", FormDriver.Static("RegText", d.Selected.Nif.Id, "IPAddress"));
                Assert.Equal("10.20.30.2,10.20.30.3", FormDriver.Static("RegText", d.Selected.Nif.Id, "NameServer"));
                Assert.EndsWith("(Statik)", d.Get<Label>("lblCurIp").Text);
                Assert.True(d.Get<Button>("btnApply").Enabled);
            }
        }

        [Fact]
        public void ApplyDhcp_TurnsDhcpOnAndEnablesTheButtonsAgain()
        {
            using (FormDriver d = new FormDriver())
            {
                string name = d.Selected.Name;
                d.Answer = DialogResult.Yes;
                d.Click("btnDhcp");
                Assert.Equal("Onay", d.Boxes[0]);
                Button apply = d.Get<Button>("btnApply");
                Assert.True(d.PumpUntil(delegate { return apply.Enabled; }, 90), d.Log);
                Assert.Contains("DHCP adres [" + name + "] exit=0", d.Log);
                Assert.Contains("ncpa karsiligi: 'IP adresini otomatik olarak al' = ISARETLI (EnableDHCP=1);  'DNS sunucu adresini otomatik al' = ISARETLI", d.Log);
                Assert.Contains("DHCP", d.Get<Label>("lblCurIp").Text);
                Assert.True(d.Get<Button>("btnDhcp").Enabled);
            }
        }

        [Fact]
        public void NetworkConnections_OpensWithoutWarning()
        {
            using (FormDriver d = new FormDriver())
            {
                d.Click("btnNcpa");
                Assert.Empty(d.Boxes);
            }
        }

        [Fact]
        public void ApplyStatic_Dns2WithoutDns1_WarnsAndRunsNothing()
        {
            using (FormDriver d = new FormDriver())
            {
                TypeStatic(d, "10.20.30.1", "", "10.20.30.3");
                d.Click("btnApply");
                Assert.Equal(new string[] { "Uyarı" }, d.Boxes.ToArray());
                Assert.DoesNotContain("Statik adres", d.Log);
            }
        }

        [Fact]
        public void ApplyStatic_GatewayInAnotherSubnetAnsweredNo_AppliesNothing()
        {
            using (FormDriver d = new FormDriver())
            {
                TypeStatic(d, "10.20.99.1", "", "");
                d.Answer = DialogResult.No;
                d.Click("btnApply");
                Assert.Equal(new string[] { "Alt ağ uyarısı" }, d.Boxes.ToArray());
                Assert.DoesNotContain("Statik adres", d.Log);
            }
        }

        [Fact]
        public void ApplyStatic_NetshFails_EndsInTheWarning()
        {
            // A netsh that always fails stands before stubs/ on PATH for this test only.
            string dir = Path.Combine(Path.GetTempPath(), "ect-failing-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string netsh = Path.Combine(dir, "netsh.exe");
            File.WriteAllText(netsh, "#!/bin/sh\necho \"The requested operation requires elevation.\"\nexit 1\n");
            Process.Start("chmod", "+x " + netsh).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
            try
            {
                using (FormDriver d = new FormDriver())
                {
                    TypeStatic(d, "10.20.30.1", "", "");
                    d.Click("btnApply");
                    Assert.Contains("Statik adres [" + d.Selected.Name + "] exit=1 | The requested operation requires elevation.", d.Log);
                    Assert.DoesNotContain("Uygulandi", d.Log);
                    Assert.Equal(new string[] { "Uyarı" }, d.Boxes.ToArray());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(dir, true);
            }
        }
    }
}
