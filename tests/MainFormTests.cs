using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace EthernetConfigTool.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void Start_ShowsTitleAndFirstLogLines()
        {
            using (FormDriver d = new FormDriver())
            {
                // Tests run as root, which is the administrator under Mono.
                Assert.Equal("Ethernet IP / Maske / Ağ Geçidi Hızlı Ayar Aracı v1.5   [Yönetici]", d.Form.Text);
                string[] lines = d.Log.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Contains("] Baslatildi. CLR: " + Environment.Version + " | Yonetici izni: VAR", lines[0]);
                Assert.EndsWith("] Profil dosyasi: " + FormDriver.ProfileFile, lines[1]);
            }
        }

        [Fact]
        public void AdapterList_PutsUpEthernetFirstAndShowsItsSettings()
        {
            List<NetworkInterface> listed = new List<NetworkInterface>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                if (n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel) listed.Add(n);
            using (FormDriver d = new FormDriver())
            {
                ComboBox cbo = d.Get<ComboBox>("cboAdapters");
                Assert.Equal(listed.Count, cbo.Items.Count);
                AdapterInfo first = d.Selected;
                Assert.Equal(0, cbo.SelectedIndex);
                Assert.True(first.IsEthernet);
                Assert.Equal(OperationalStatus.Up, first.Nif.OperationalStatus);
                Assert.Equal(first.Nif.Name + "  -  " + first.Nif.Description + "  [Etkin]", first.ToString());

                string ip = "-";
                foreach (UnicastIPAddressInformation u in first.Nif.GetIPProperties().UnicastAddresses)
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork) { ip = u.Address.ToString(); break; }
                Assert.StartsWith(ip + "  (", d.Get<Label>("lblCurIp").Text);
                Assert.StartsWith("Etkin", d.Get<Label>("lblCurStatus").Text);
                Assert.Equal(first.Nif.NetworkInterfaceType.ToString(), d.Get<Label>("lblCurType").Text);
            }
        }

        [Fact]
        public void Refresh_KeepsTheSelectedAdapter()
        {
            using (FormDriver d = new FormDriver())
            {
                ComboBox cbo = d.Get<ComboBox>("cboAdapters");
                cbo.SelectedIndex = cbo.Items.Count - 1;
                string id = d.Selected.Nif.Id;
                d.Click("btnRefresh");
                Assert.Equal(id, d.Selected.Nif.Id);
                Assert.Equal(d.Selected.Nif.Description, d.Get<Label>("lblCurDesc").Text);
            }
        }

        [Fact]
        public void ImportCurrent_CopiesTheShownSettingsIntoTheFields()
        {
            using (FormDriver d = new FormDriver())
            {
                d.Set("txtIp", "1.1.1.1");
                d.Set("txtGw", "1.1.1.254");
                d.Click("btnImport");
                Assert.Equal(d.Get<Label>("lblCurIp").Text.Split(' ')[0], d.Get<TextBox>("txtIp").Text);
                string gw = d.Get<Label>("lblCurGw").Text;
                Assert.Equal(gw == "-" ? "" : gw, d.Get<TextBox>("txtGw").Text);
                Assert.Contains("Mevcut ayarlar alanlara alindi (" + d.Selected.Name + ").", d.Log);
            }
        }

        private static void SaveProfile(FormDriver d, string name, string ip, string gw, string dns1, string dns2)
        {
            d.Set("txtProfileName", name);
            d.Set("txtIp", ip);
            d.Set("cboMask", "255.255.255.0");
            d.Set("txtGw", gw);
            d.Set("txtDns1", dns1);
            d.Set("txtDns2", dns2);
            d.Click("btnSaveProfile");
        }

        [Fact]
        public void Profiles_SaveLoadAndDelete_LastAcrossStarts()
        {
            File.Delete(FormDriver.ProfileFile);
            using (FormDriver d = new FormDriver())
            {
                SaveProfile(d, "Ofis", "192.168.1.50", "192.168.1.1", "192.168.1.2", "192.168.1.3");
                SaveProfile(d, "Ev", "10.0.0.5", "10.0.0.1", "10.0.0.1", "");
                Assert.Empty(d.Boxes);
                Assert.Contains("Profil kaydedildi: Ev (10.0.0.5 / 255.255.255.0)", d.Log);
            }
            using (FormDriver d = new FormDriver())
            {
                ListBox lst = d.Get<ListBox>("lstProfiles");
                Assert.Equal(new object[] { "Ofis  (192.168.1.50 / 255.255.255.0 / GW:192.168.1.1)", "Ev  (10.0.0.5 / 255.255.255.0 / GW:10.0.0.1)" },
                    new object[] { lst.Items[0].ToString(), lst.Items[1].ToString() });

                // A double click loads the selected profile into the fields.
                lst.SelectedIndex = 0;
                typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(lst, new object[] { EventArgs.Empty });
                Assert.Equal("192.168.1.50", d.Get<TextBox>("txtIp").Text);
                Assert.Equal("192.168.1.1", d.Get<TextBox>("txtGw").Text);
                Assert.Equal("192.168.1.2", d.Get<TextBox>("txtDns1").Text);
                Assert.Equal("192.168.1.3", d.Get<TextBox>("txtDns2").Text);
                Assert.Contains("Profil yuklendi: Ofis (192.168.1.50 / 255.255.255.0 / GW:192.168.1.1)", d.Log);

                // Deleting asks first; answered Yes, the profile leaves the list and the file.
                d.Answer = DialogResult.Yes;
                d.Click("btnDeleteProfile");
                Assert.Equal(new string[] { "Onay" }, d.Boxes.ToArray());
                Assert.Single(lst.Items);
                Assert.Equal(new string[] { "Ev\t10.0.0.5\t255.255.255.0\t10.0.0.1\t10.0.0.1\t" }, File.ReadAllLines(FormDriver.ProfileFile));
            }
        }

        [Fact]
        public void SaveProfile_WithoutName_WarnsAndWritesNothing()
        {
            File.Delete(FormDriver.ProfileFile);
            using (FormDriver d = new FormDriver())
            {
                SaveProfile(d, "  ", "192.168.1.50", "", "", "");
                Assert.Equal(new string[] { "Uyarı" }, d.Boxes.ToArray());
                Assert.False(File.Exists(FormDriver.ProfileFile));
                Assert.Empty(d.Get<ListBox>("lstProfiles").Items);
            }
        }

        [Fact]
        public void Ping_Loopback_ReportsTheReply()
        {
            using (FormDriver d = new FormDriver())
            {
                d.Set("txtPingTarget", "127.0.0.1");
                d.Click("btnPing");
                Label result = d.Get<Label>("lblPingResult");
                Assert.True(d.PumpUntil(delegate { return result.Text.StartsWith("OK", StringComparison.Ordinal); }, 10), result.Text);
                Assert.StartsWith("OK: 127.0.0.1 yanıt ", result.Text);
                Assert.True(d.Get<Button>("btnPing").Enabled);
            }
        }

        [Fact]
        public void ProfileFile_LineRules()
        {
            File.WriteAllLines(FormDriver.ProfileFile, new string[] {
                "Bos\t10.0.0.6\t255.255.255.0\t\t\t",
                "",
                "   ",
                "Eksik\t10.0.0.7\t255.255.255.0",
                "Fazla\t10.0.0.8\t255.255.0.0\t10.0.0.1\t10.0.0.2\t10.0.0.3\tek alan" });
            using (FormDriver d = new FormDriver())
            {
                List<ProfileEntry> list = d.Get<List<ProfileEntry>>("profiles");
                Assert.Equal(2, list.Count);
                Assert.Equal("Bos|10.0.0.6|255.255.255.0|||", string.Join("|", new string[] { list[0].Name, list[0].Ip, list[0].Mask, list[0].Gw, list[0].Dns1, list[0].Dns2 }));
                Assert.Equal("Fazla|10.0.0.3", list[1].Name + "|" + list[1].Dns2);
                Assert.Equal("Bos  (10.0.0.6 / 255.255.255.0)", list[0].ToString());
            }
            File.Delete(FormDriver.ProfileFile);
        }

        [Fact]
        public void IsValidIPv4_Rules()
        {
            foreach (string ok in new string[] { "0.0.0.0", "192.168.1.50", "255.255.255.255" })
                Assert.True((bool)FormDriver.Static("IsValidIPv4", ok), ok);
            foreach (string bad in new string[] { null, "", "1.2.3", "1.2.3.4.5", "1.2.3.256", "01.2.3.4", "1.2..4", "+1.2.3.4", " 1.2.3.4", "1.2.3.a" })
                Assert.False((bool)FormDriver.Static("IsValidIPv4", bad), bad);
        }

        [Fact]
        public void PrefixToMask_Rules()
        {
            Assert.Equal("0.0.0.0", FormDriver.Static("PrefixToMask", 0));
            Assert.Equal("255.255.255.0", FormDriver.Static("PrefixToMask", 24));
            Assert.Equal("255.255.255.224", FormDriver.Static("PrefixToMask", 27));
            Assert.Equal("255.255.255.255", FormDriver.Static("PrefixToMask", 32));
            Assert.Throws<ArgumentOutOfRangeException>(delegate { FormDriver.Static("PrefixToMask", 33); });
            Assert.Throws<ArgumentOutOfRangeException>(delegate { FormDriver.Static("PrefixToMask", -1); });
        }
    }
}
