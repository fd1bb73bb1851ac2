/*
 * Lists the machine's network adapters in a Windows Forms window, shows the selected adapter's
 * current IPv4 address, mask, gateway and DNS, and changes them by running netsh, PowerShell and
 * ipconfig as hidden child processes. Static settings are applied synchronously on the UI thread.
 * The switch to DHCP runs on a background thread that re-reads the adapter's state from the
 * registry and the NetworkInterface API after every attempt, and it moves to the next fallback
 * only while the DHCP flag stays off. The displayed settings refresh on selection changes, on a
 * three-second timer and on address-change events, and the closing flag stops all of these from
 * touching the form once it starts closing. Named address sets are kept as profiles in a
 * tab-separated text file beside the executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace EthernetConfigTool
{
    /// <summary>
    /// Button and timer handlers run on the UI thread, while DhcpWorker and the address-change and
    /// ping callbacks may not; that code reaches controls only through Log, UiInvoke or
    /// BeginInvoke.
    /// </summary>
    internal class MainForm : Form
    {
        // --- Ust panel ---
        private ComboBox cboAdapters;
        private Button btnRefresh;
        /// <summary>
        /// The lblCur labels are written only by RefreshCurrentInfo, which resets all of them to
        /// "-" (and the description to empty) when no adapter is selected.
        /// </summary>
        private Label lblCurIp;
        private Label lblCurMask;
        private Label lblCurGw;
        private Label lblCurDns;
        private Label lblCurStatus;
        private Label lblCurType;
        private Label lblCurDesc;

        // --- Yeni ayar paneli ---
        private TextBox txtIp;
        /// <summary>
        /// Editable combo box, so its text can be any string; ApplyStatic and SaveProfile check it
        /// with IsValidIPv4 before using it.
        /// </summary>
        private ComboBox cboMask;
        private TextBox txtGw;
        private TextBox txtDns1;
        private TextBox txtDns2;
        /// <summary>
        /// When unchecked, ApplyStatic leaves DNS servers unchanged; when checked with DNS 1 empty,
        /// it clears the adapter's static DNS list.
        /// </summary>
        private CheckBox chkDns;
        private Button btnApply;
        private Button btnDhcp;
        private Button btnImport;
        private Button btnNcpa;

        // --- Profiller ---
        private ListBox lstProfiles;
        private TextBox txtProfileName;
        private Button btnSaveProfile;
        private Button btnDeleteProfile;

        // --- Ping ---
        private TextBox txtPingTarget;
        private Button btnPing;
        private Label lblPingResult;

        // --- Gunluk ---
        private TextBox txtLog;

        /// <summary>
        /// A Windows Forms timer, so its Tick and the RefreshCurrentInfo call it triggers run on
        /// the UI thread; OnFormClosing stops it.
        /// </summary>
        private Timer tmrInfo;

        /// <summary>
        /// Full path of the profile file, set once in the constructor; LoadProfiles reads it whole
        /// and SaveProfilesFile rewrites it whole.
        /// </summary>
        private string profileFile;
        /// <summary>
        /// Set at the start of OnFormClosing; RefreshCurrentInfo, OnAddressChanged and UiInvoke
        /// check it so that timer ticks and background callbacks arriving during shutdown do
        /// nothing.
        /// </summary>
        private bool closing;
        /// <summary>
        /// The in-memory profile list; the list box is rebuilt from it and the file is rewritten
        /// from it, so every change goes here first and then to SaveProfilesFile and
        /// ReloadProfileList.
        /// </summary>
        private List<ProfileEntry> profiles = new List<ProfileEntry>();

        public MainForm()
        {
            // BaseDirectory is the folder of the running program, so profiles stay next to the
            // executable; if that folder is not writable, SaveProfilesFile reports the error and
            // the in-memory list keeps the change.
            profileFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiler.txt");
            // BuildUi has to come first: Log silently drops messages while txtLog is null, and
            // LoadProfiles and LoadAdapters fill controls that BuildUi creates.
            BuildUi();
            Log("Baslatildi. CLR: " + Environment.Version + " | Yonetici izni: " + (Program.IsAdmin() ? "VAR" : "YOK!"));
            Log("Profil dosyasi: " + profileFile);
            LoadProfiles();
            // Passing null means no adapter to keep, so LoadAdapters selects the first entry of
            // its ordered list.
            LoadAdapters(null);
            // NetworkAddressChanged is a static event raised off the UI thread; OnAddressChanged
            // marshals to the form, and OnFormClosing unsubscribes so the static event stops
            // referring to this form.
            NetworkChange.NetworkAddressChanged += OnAddressChanged;

            tmrInfo = new Timer();
            // With a 3000 ms interval, the displayed status lags a real change by at most about
            // three seconds even when no address-change event arrives; each refresh reads the
            // registry and a new adapter enumeration.
            tmrInfo.Interval = 3000;
            tmrInfo.Tick += delegate { RefreshCurrentInfo(); };
            tmrInfo.Start();
        }

        // ================= Arayuz =================

        private void BuildUi()
        {
            // Admin status only affects the window title and the startup log line; the apply paths
            // learn of missing rights only through a failing netsh exit code or an unchanged DHCP
            // flag.
            bool admin = Program.IsAdmin();
            Text = "Ethernet IP / Maske / Ağ Geçidi Hızlı Ayar Aracı v1.5" + (admin ? "   [Yönetici]" : "   [YÖNETİCİ DEĞİL]");
            Font = new System.Drawing.Font("Segoe UI", 9f);
            // Layout uses fixed pixel positions inside the group boxes; only the Anchor settings
            // make controls stretch or move when the window grows beyond this size.
            ClientSize = new System.Drawing.Size(760, 618);
            MinimumSize = new System.Drawing.Size(700, 560);
            StartPosition = FormStartPosition.CenterScreen;

            // Bagdastirici + mevcut ayarlar
            GroupBox gbTop = G(this, "Bağdaştırıcı ve mevcut ayarlar", 12, 12, 736, 130);
            gbTop.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Non-editable drop-down list, so the selected item is always one of the AdapterInfo
            // objects added by LoadAdapters, or null when the list is empty.
            cboAdapters = C(gbTop, 14, 24, 556, false);
            cboAdapters.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            cboAdapters.SelectedIndexChanged += delegate
            {
                // LoadAdapters clears and refills the list, which fires this event on each index
                // change; updatingList suppresses those refreshes, and LoadAdapters refreshes once
                // itself at the end.
                if (!updatingList) RefreshCurrentInfo();
            };
            // Passes the current adapter's Id so the same adapter stays selected after the list is
            // rebuilt, even if its position changes.
            btnRefresh = B(gbTop, "Yenile", 580, 23, 142, 23, delegate { LoadAdapters(CurrentAdapterId()); });
            btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            L(gbTop, "IP:", 14, 56, 34);
            lblCurIp = L(gbTop, "-", 50, 56, 204);
            L(gbTop, "Maske:", 268, 56, 50);
            lblCurMask = L(gbTop, "-", 320, 56, 142);
            L(gbTop, "Ağ Geçidi:", 476, 56, 66);
            lblCurGw = L(gbTop, "-", 544, 56, 174);

            L(gbTop, "DNS:", 14, 78, 34);
            lblCurDns = L(gbTop, "-", 50, 78, 204);
            L(gbTop, "Durum:", 268, 78, 50);
            lblCurStatus = L(gbTop, "-", 320, 78, 142);
            L(gbTop, "Tür:", 476, 78, 66);
            lblCurType = L(gbTop, "-", 544, 78, 174);

            lblCurDesc = L(gbTop, "", 14, 100, 704);

            // Yeni ayarlar
            GroupBox gbSet = G(this, "Yeni ayarlar (statik)", 12, 148, 360, 300);
            L(gbSet, "IP Adresi:", 18, 28, 88);
            txtIp = T(gbSet, 110, 24, 232);
            txtIp.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            L(gbSet, "Alt Ağ Maskesi:", 18, 60, 88);
            // Editable, so the preset masks are only suggestions and any typed mask is accepted if
            // IsValidIPv4 passes.
            cboMask = C(gbSet, 110, 56, 232, true);
            cboMask.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            cboMask.Items.AddRange(new object[] { "255.255.255.0", "255.255.255.128", "255.255.255.192", "255.255.255.224", "255.255.255.240", "255.255.255.248", "255.255.0.0", "255.0.0.0" });
            // The default mask shown at start; ImportCurrent also falls back to this value when no
            // mask can be read.
            cboMask.Text = "255.255.255.0";
            L(gbSet, "Ağ Geçidi:", 18, 92, 88);
            txtGw = T(gbSet, 110, 88, 232);
            txtGw.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            L(gbSet, "DNS 1:", 18, 124, 88);
            txtDns1 = T(gbSet, 110, 120, 232);
            txtDns1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            L(gbSet, "DNS 2:", 18, 156, 88);
            txtDns2 = T(gbSet, 110, 152, 232);
            txtDns2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            chkDns = CB(gbSet, "DNS ayarlarını da uygula (DNS boşsa temizlenir)", 14, 180, 330);
            // ApplyStatic and ApplyDhcp both go through ConfirmVirtual and disable the action
            // buttons while they run; only ApplyDhcp continues on another thread.
            btnApply = B(gbSet, "Ayarları Uygula", 18, 212, 155, 34, delegate { ApplyStatic(); });
            btnDhcp = B(gbSet, "DHCP'ye Geç", 187, 212, 155, 34, delegate { ApplyDhcp(); });
            // Copies what GetCurrentConfig reads into the edit fields without applying anything.
            btnImport = B(gbSet, "Mevcutu Alanlara Al", 18, 254, 155, 26, delegate { ImportCurrent(); });
            btnNcpa = B(gbSet, "Ağ Bağlantıları Penceresi", 187, 254, 155, 26, delegate { OpenNcpa(); });

            // Profiller
            GroupBox gbPro = G(this, "Profiller  (çift tık = alanlara yükle)", 384, 148, 364, 200);
            gbPro.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lstProfiles = new ListBox();
            lstProfiles.SetBounds(14, 24, 336, 100);
            lstProfiles.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // A double-click loads the selected profile into the edit fields; nothing is applied
            // until the user presses apply.
            lstProfiles.DoubleClick += delegate { LoadSelectedProfile(); };
            gbPro.Controls.Add(lstProfiles);

            L(gbPro, "Profil adı:", 14, 135, 66);
            txtProfileName = T(gbPro, 84, 131, 160);
            txtProfileName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            btnSaveProfile = B(gbPro, "Kaydet", 250, 130, 100, 24, delegate { SaveProfile(); });
            btnSaveProfile.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnDeleteProfile = B(gbPro, "Seçili Profili Sil", 14, 162, 336, 24, delegate { DeleteProfile(); });
            btnDeleteProfile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            // Ping
            GroupBox gbPing = G(this, "Ping testi (bağlantı kontrolü)", 384, 354, 364, 94);
            gbPing.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            L(gbPing, "Hedef IP:", 14, 23, 62);
            txtPingTarget = T(gbPing, 80, 20, 176);
            btnPing = B(gbPing, "Ping At", 262, 19, 88, 25, delegate { DoPing(); });
            btnPing.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Filled by DoPing and then by OnPingCompleted; empty until the first ping.
            lblPingResult = L(gbPing, "", 14, 52, 336);
            lblPingResult.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            // Gunluk
            GroupBox gbLog = G(this, "İşlem günlüğü", 12, 456, 736, 150);
            gbLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txtLog = new TextBox();
            // Read-only multi-line log, written only through AppendLog, which clears it once it
            // exceeds 20000 characters.
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BackColor = System.Drawing.Color.White;
            txtLog.SetBounds(14, 22, 708, 118);
            txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            gbLog.Controls.Add(txtLog);

            // Pressing Enter in any single-line text box of the form triggers ApplyStatic,
            // including the ping target and profile name boxes.
            AcceptButton = btnApply;
        }

        // ---------------- yardimcilar ----------------

        private static GroupBox G(Control parent, string title, int x, int y, int w, int h)
        {
            // The helpers G, L, T, C, CB and B each create one control, place it with SetBounds,
            // add it to the parent's Controls and return it so the caller can keep a field
            // reference or set Anchor.
            GroupBox g = new GroupBox();
            g.Text = title;
            g.SetBounds(x, y, w, h);
            parent.Controls.Add(g);
            return g;
        }
        private static Label L(Control parent, string text, int x, int y, int w)
        {
            Label l = new Label();
            l.Text = text;
            // AutoSize off keeps the label at the given width and a fixed height of 17, so long
            // text is clipped instead of pushing neighbouring labels.
            l.AutoSize = false;
            l.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            l.SetBounds(x, y, w, 17);
            parent.Controls.Add(l);
            return l;
        }
        private static TextBox T(Control parent, int x, int y, int w)
        {
            TextBox t = new TextBox();
            t.SetBounds(x, y, w, 21);
            parent.Controls.Add(t);
            return t;
        }
        private static ComboBox C(Control parent, int x, int y, int w, bool editable)
        {
            ComboBox c = new ComboBox();
            // editable true gives a combo box that accepts typed text; false limits the choice to
            // the items in the list.
            c.DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            c.SetBounds(x, y, w, 21);
            parent.Controls.Add(c);
            return c;
        }
        private static CheckBox CB(Control parent, string text, int x, int y, int w)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.SetBounds(x, y, w, 19);
            parent.Controls.Add(c);
            return c;
        }
        private static Button B(Control parent, string text, int x, int y, int w, int h, EventHandler onClick)
        {
            Button b = new Button();
            b.Text = text;
            b.SetBounds(x, y, w, h);
            // A null handler leaves the button without a Click subscription.
            if (onClick != null) b.Click += onClick;
            parent.Controls.Add(b);
            return b;
        }

        // ================= Bagdastiricilar =================

        private bool updatingList = false;

        /// <summary>
        /// Rebuilds the list from a fresh enumeration in three groups, in this order: adapters
        /// AdapterInfo.IsEthernet reports as Ethernet, then other non-virtual ones, then those
        /// IsVirtualAdapter flags. Loopback and tunnel interfaces are left out entirely. keepId is
        /// reselected when found, and index 0 otherwise.
        /// </summary>
        private void LoadAdapters(string keepId)
        {
            // Set before the list is cleared and reset in the finally block, so an exception
            // cannot leave the selection handler suppressed for good.
            updatingList = true;
            try
            {
                cboAdapters.Items.Clear();
                List<AdapterInfo> eth = new List<AdapterInfo>();
                List<AdapterInfo> other = new List<AdapterInfo>();
                List<AdapterInfo> virt = new List<AdapterInfo>();
                // Enumeration failures are logged, and the method continues with whatever adapters
                // were collected, possibly none.
                try
                {
                    foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        switch (nic.NetworkInterfaceType)
                        {
                            case NetworkInterfaceType.Loopback:
                            case NetworkInterfaceType.Tunnel:
                                // This continue applies to the foreach, not the switch, so these
                                // interfaces are never listed.
                                continue;
                            default: break;
                        }
                        AdapterInfo ai = new AdapterInfo();
                        ai.Nif = nic;
                        ai.StatusText = StatusTr(nic.OperationalStatus);
                        ai.IsVirtual = IsVirtualAdapter(nic);
                        // The virtual test runs first, so an Ethernet-type adapter whose name
                        // matches a virtual fragment still lands in the last group.
                        if (ai.IsVirtual) virt.Add(ai);
                        else if (ai.IsEthernet) eth.Add(ai);
                        else other.Add(ai);
                    }
                }
                catch (Exception ex)
                {
                    Log("Bagdastiricilar listelenemedi: " + ex.Message);
                }
                // Only the Ethernet group is sorted: Up adapters get key 0 and all others 1, so
                // working cards come first. List.Sort is not stable, so adapters with equal status
                // may not keep the enumeration order.
                eth.Sort(delegate(AdapterInfo a, AdapterInfo b)
                {
                    int ua = a.Nif.OperationalStatus == OperationalStatus.Up ? 0 : 1;
                    int ub = b.Nif.OperationalStatus == OperationalStatus.Up ? 0 : 1;
                    return ua.CompareTo(ub);
                });
                // Index of the adapter whose Id equals keepId across all three groups, or -1 when
                // keepId is null or that adapter is gone.
                int select = -1;
                foreach (AdapterInfo ai in eth)
                {
                    cboAdapters.Items.Add(ai);
                    if (keepId != null && ai.Nif.Id == keepId) select = cboAdapters.Items.Count - 1;
                }
                foreach (AdapterInfo ai in other)
                {
                    cboAdapters.Items.Add(ai);
                    if (keepId != null && ai.Nif.Id == keepId) select = cboAdapters.Items.Count - 1;
                }
                foreach (AdapterInfo ai in virt)
                {
                    cboAdapters.Items.Add(ai);
                    if (keepId != null && ai.Nif.Id == keepId) select = cboAdapters.Items.Count - 1;
                }
                // Without a match the first entry is chosen, which is an Up Ethernet adapter
                // whenever one exists, because of the sort above.
                if (select < 0 && cboAdapters.Items.Count > 0) select = 0;
                if (select >= 0) cboAdapters.SelectedIndex = select;
            }
            finally
            {
                updatingList = false;
            }
            // Runs after updatingList is cleared, so the labels refresh exactly once per rebuild,
            // for the final selection.
            RefreshCurrentInfo();
        }

        // Arayuzu id'ye gore yeniden bulur; bulunamazsa null doner.
        private static NetworkInterface FindNic(string id)
        {
            // Finds the adapter again by Id in a new enumeration instead of reusing the object
            // cached in AdapterInfo; a null id, no match and an enumeration error all yield null.
            if (id == null) return null;
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.Id == id) return nic;
                }
            }
            catch { }
            return null;
        }

        private static NetworkInterface FreshNic(AdapterInfo ai)
        {
            // Falls back to the cached object when the Id is no longer found, so the result is
            // never null as long as ai.Nif is set.
            NetworkInterface n = FindNic(ai.Nif.Id);
            return n != null ? n : ai.Nif;
        }

        private static bool IsDhcpEnabled(NetworkInterface nic)
        {
            try
            {
                // GetIPv4Properties returns null for an interface without IPv4, which is treated
                // as DHCP off, the same as any exception.
                IPv4InterfaceProperties p = nic.GetIPProperties().GetIPv4Properties();
                return p != null && p.IsDhcpEnabled;
            }
            catch { return false; }
        }

        private static string FirstDhcpServer(NetworkInterface nic)
        {
            try
            {
                // Returns the first reported DHCP server as text, or "-" when there is none or
                // reading fails; HasDhcpLease compares against that same "-".
                IPAddressCollection c = nic.GetIPProperties().DhcpServerAddresses;
                if (c != null && c.Count > 0) return c[0].ToString();
            }
            catch { }
            return "-";
        }

        // Kayittan bir deger okur (UYGULAMAK veya DEGISTIRMEK icin degil, SADECE OKUMAK).
        private static string RegText(string nicId, string valueName)
        {
            try
            {
                // Opens this interface's TCP/IP parameters key, named by its Id, read-only.
                // Callers rely on three results: "?" when the key is missing or reading fails, ""
                // when the value does not exist, otherwise the value as text. A multi-string value
                // is joined with commas, so two servers a and b become "a,b".
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + nicId, false))
                {
                    if (k == null) return "?";
                    object v = k.GetValue(valueName);
                    if (v == null) return "";
                    string[] parts = v as string[];
                    if (parts != null) return string.Join(",", parts);
                    return v.ToString();
                }
            }
            catch { return "?"; }
        }

        private static int IfIndex(string adId)
        {
            try
            {
                NetworkInterface nif = FindNic(adId);
                // When IPv4 properties are null, the resulting exception is caught and -1 is
                // returned, the same as for an adapter that is not found; DhcpWorker then selects
                // by alias and skips the WMI step.
                if (nif != null) return nif.GetIPProperties().GetIPv4Properties().Index;
            }
            catch { }
            return -1;
        }

        // Kayittaki EnableDHCP bayragi. DEGER DEGISTIRMEZ, sadece okur.
        // null = bulunamadi / okunamadi.
        private static bool? RegDhcpFlag(string nicId)
        {
            try
            {
                // A DWORD value comes back as int, and any nonzero value means enabled. A missing
                // key, a value of another type or a read error gives null, and callers then fall
                // back to the API.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + nicId, false))
                {
                    if (k == null) return null;
                    object v = k.GetValue("EnableDHCP");
                    if (v is int) return (int)v != 0;
                }
            }
            catch { }
            return null;
        }

        // Kayittaki bayrak; kayit okunamazsa donanim API'si.
        private static bool DhcpFlag(NetworkInterface nic)
        {
            // The registry flag wins whenever it can be read; IsDhcpEnabled is consulted only when
            // RegDhcpFlag returns null.
            bool? rf = RegDhcpFlag(nic.Id);
            return rf != null ? rf.Value : IsDhcpEnabled(nic);
        }

        // PnpInstanceID -- sadece OKUMA. ROOT\... = sanal bagdastirici.
        private static string PnpId(string nicId)
        {
            try
            {
                // Reads the adapter's PnpInstanceID under the network class key; a missing key, a
                // missing value or an error gives "", which never matches the ROOT\ prefix test in
                // IsVirtualAdapter.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\" + nicId + @"\Connection", false))
                {
                    if (k != null)
                    {
                        object v = k.GetValue("PnpInstanceID");
                        if (v != null) return v.ToString();
                    }
                }
            }
            catch { }
            return "";
        }

        // Npcap Loopback / VMware / VirtualBox / Hyper-V / VPN / koprucu / PnP=ROOT\...
        private static bool IsVirtualAdapter(NetworkInterface nic)
        {
            try
            {
                // Name and description are joined and lowercased once, then searched for each
                // fragment with ordinal matching, so the test ignores case. For example, a
                // description containing "Virtual" matches "virtual" and ends the search.
                string hay = (nic.Name + " " + nic.Description).ToLowerInvariant();
                string[] keys = { "loopback", "npcap", "vmware", "virtualbox", "vbox", "hyper-v", "vethernet", "virtual",
                    "sanal", "tap-", "wintun", "wireguard", "openvpn", "zerotier", "tailscale", "docker", "wsl",
                    "bluetooth", "wan miniport", "pseudo", "teredo", "isatap", "vpn" };
                foreach (string k in keys)
                    if (hay.IndexOf(k, StringComparison.Ordinal) >= 0) return true;
                string pnp = PnpId(nic.Id);
                // An adapter that matches no fragment still counts as virtual when its PnP
                // instance id starts with ROOT\, compared ignoring case; an exception anywhere
                // counts as not virtual.
                if (pnp.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        // Sanal bagdastirici icin onay iste
        private bool ConfirmVirtual(AdapterInfo ai)
        {
            // Non-virtual adapters pass without a dialog; for virtual ones the default button is
            // No, so pressing Enter cancels.
            if (!ai.IsVirtual) return true;
            DialogResult r = MessageBox.Show(this,
                "\"" + ai.Name + "\" sanal bir bağdaştırıcıya benziyor (Npcap Loopback, VMware, VirtualBox, Hyper-V vb.).\r\n" +
                "Gerçek Ethernet kartını listeden seçtiniz mi?\r\n\r\n" +
                "Yine de bu bağdaştırıcıya uygulansın mı?",
                "Sanal bağdaştırıcı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            return r == DialogResult.Yes;
        }

        // DHCP kaynakli IPv4 adresi ya da DHCP sunucusu varsa true; detail adreslerin kaynagini listeler
        private static bool HasDhcpLease(NetworkInterface nic, out string detail)
        {
            detail = "";
            bool ok = false;
            try
            {
                // Scans every IPv4 unicast address. Any address with a DHCP prefix or suffix
                // origin sets ok, and each address is appended to detail with its origins, for
                // example "a.b.c.d (Dhcp/OriginDhcp)", with entries separated by "; ".
                foreach (UnicastIPAddressInformation u in nic.GetIPProperties().UnicastAddresses)
                {
                    if (u.Address != null && u.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (u.PrefixOrigin == PrefixOrigin.Dhcp || u.SuffixOrigin == SuffixOrigin.OriginDhcp) ok = true;
                        detail += (detail.Length > 0 ? "; " : "") + u.Address + " (" + u.PrefixOrigin + "/" + u.SuffixOrigin + ")";
                    }
                }
                // Without a DHCP-origin address, a reported DHCP server alone also counts. On an
                // exception the method returns whatever ok held at that point.
                if (!ok && FirstDhcpServer(nic) != "-") ok = true;
            }
            catch { }
            return ok;
        }

        // Ayri deger okuyan DhcpState'in ozeti (uzun alanlari surekli gecmemek icin)
        private sealed class DhcpState
        {
            /// <summary>
            /// Found is false when FindNic failed, and every other field then keeps these defaults;
            /// "-" matches the defaults of GetCurrentConfig, and "?" marks a registry value that
            /// could not be read.
            /// </summary>
            public bool Found, DhcpOn, Lease, Up;
            public string Ip = "-", Mask = "-", Gw = "-", Dns = "-", Srv = "-", Detail = "", Status = "-";
            public string Reg = "?", RegIp = "?", RegDns = "?";
        }

        /// <summary>
        /// Takes one snapshot that DhcpWorker uses to choose each next step: registry flag and
        /// values, status, current addresses and DHCP server. DhcpOn prefers the registry flag,
        /// like DhcpFlag.
        /// </summary>
        private static DhcpState ReadDhcpState(string adId)
        {
            DhcpState s = new DhcpState();
            NetworkInterface nif = FindNic(adId);
            if (nif == null) return s;
            s.Found = true;
            s.Up = nif.OperationalStatus == OperationalStatus.Up;
            bool? rf = RegDhcpFlag(nif.Id);
            s.Reg = rf == null ? "?" : (rf.Value ? "1" : "0");
            s.DhcpOn = rf == null ? IsDhcpEnabled(nif) : rf.Value;
            s.RegIp = RegText(nif.Id, "IPAddress");
            s.RegDns = RegText(nif.Id, "NameServer");
            s.Status = StatusTr(nif.OperationalStatus);
            GetCurrentConfig(nif, out s.Ip, out s.Mask, out s.Gw, out s.Dns);
            s.Srv = FirstDhcpServer(nif);
            // Lease needs DHCP on, a DHCP-origin address or a DHCP server, an address at all, and
            // one outside 169.254.x.x. The && chain stops early, so when DhcpOn is false
            // HasDhcpLease never runs and Detail stays "".
            s.Lease = s.DhcpOn && HasDhcpLease(nif, out s.Detail) && s.Ip != "-" &&
                      !s.Ip.StartsWith("169.254.", StringComparison.Ordinal);
            return s;
        }

        // Kira gelene kadar (en fazla verilen sure) saniyede bir yeniden okur.
        private static DhcpState WaitForLease(string adId, int seconds)
        {
            // Reads once, then up to `seconds` more times one second apart, stopping as soon as a
            // lease appears; for seconds = 6 that is at most seven reads and six sleeps. It blocks
            // the calling thread and is only called from DhcpWorker.
            DhcpState cur = ReadDhcpState(adId);
            for (int i = 0; i < seconds && !cur.Lease; i++)
            {
                System.Threading.Thread.Sleep(1000);
                cur = ReadDhcpState(adId);
            }
            return cur;
        }

        private static string DescribeState(DhcpState st)
        {
            // Builds one summary line for the log; for a found adapter every field is included,
            // and "-" stands in when no address sources were recorded.
            if (!st.Found) return "arayuz bulunamadi";
            return "DHCP bayragi=" + (st.DhcpOn ? "ACIK" : "KAPALI") +
                " (EnableDHCP=" + st.Reg + ") | Durum=" + st.Status +
                " | Adres kaynagi=" + (st.Detail.Length > 0 ? st.Detail : "-") +
                " | GW=" + st.Gw + " | DNS=" + st.Dns + " | DHCP sunucu=" + st.Srv +
                " | kayit: IPAddress=[" + st.RegIp + "] NameServer=[" + st.RegDns + "]";
        }

        private string CurrentAdapterId()
        {
            // Id of the selected adapter, or null when nothing is selected; LoadAdapters treats
            // null as nothing to keep.
            AdapterInfo ai = cboAdapters.SelectedItem as AdapterInfo;
            return ai == null ? null : ai.Nif.Id;
        }

        private void OnAddressChanged(object sender, EventArgs e)
        {
            // Runs on the thread that raised the network event. The checks avoid BeginInvoke on a
            // form without a live handle, and the catch covers a handle destroyed between the
            // check and the call.
            if (closing || IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new MethodInvoker(RefreshCurrentInfo)); }
            catch { }
        }

        // ================= Mevcut ayarlari okuma =================

        // Subnet maskesi taniyan PrefixLength cok platformlu okuma
        private static void GetCurrentConfig(NetworkInterface nic, out string ip, out string mask, out string gw, out string dns)
        {
            // All four outputs start as "-", so a failure partway through keeps the values already
            // filled and leaves the rest at "-".
            ip = "-";
            mask = "-";
            gw = "-";
            dns = "-";
            try
            {
                IPInterfaceProperties props = nic.GetIPProperties();
                // IP ve maske
                UnicastIPAddressInformation first = null;
                // Only the first IPv4 unicast address is shown; further addresses on the same
                // adapter are ignored.
                foreach (UnicastIPAddressInformation u in props.UnicastAddresses)
                {
                    if (u.Address != null && u.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        first = u;
                        break;
                    }
                }
                if (first != null)
                {
                    ip = first.Address.ToString();
                    try
                    {
                        System.Reflection.PropertyInfo pi = first.GetType().GetProperty("PrefixLength");
                        if (pi != null)
                        {
                            object v = pi.GetValue(first, null);
                            if (v is int) mask = PrefixToMask((int)v);
                            else if (v is long) mask = PrefixToMask((int)(long)v);
                        }
                    }
                    catch { }
                }
                // Ag gecidi
                foreach (GatewayIPAddressInformation g in props.GatewayAddresses)
                {
                    // Only the first IPv4 gateway is kept.
                    if (g.Address != null && g.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        gw = g.Address.ToString();
                        break;
                    }
                }
                // DNS
                List<string> ds = new List<string>();
                foreach (IPAddress d in props.DnsAddresses)
                {
                    // Keeps at most two IPv4 DNS servers, joined with ", "; ImportCurrent splits
                    // on the comma again to fill DNS 1 and DNS 2.
                    if (d.AddressFamily == AddressFamily.InterNetwork && ds.Count < 2) ds.Add(d.ToString());
                }
                if (ds.Count > 0) dns = string.Join(", ", ds.ToArray());
            }
            catch { }
        }

        private void RefreshCurrentInfo()
        {
            // Must run on the UI thread. Every caller ensures this: the selection change, the
            // timer, the address event through BeginInvoke, the end of LoadAdapters, ApplyStatic,
            // and DhcpWorker through UiInvoke.
            if (closing || IsDisposed) return;
            AdapterInfo ai = cboAdapters.SelectedItem as AdapterInfo;
            if (ai == null)
            {
                lblCurIp.Text = "-"; lblCurMask.Text = "-"; lblCurGw.Text = "-"; lblCurDns.Text = "-";
                lblCurStatus.Text = "-"; lblCurType.Text = "-"; lblCurDesc.Text = "";
                return;
            }
            NetworkInterface nic = FreshNic(ai);
            string ip, mask, gw, dns;
            GetCurrentConfig(nic, out ip, out mask, out gw, out dns);
            string mode = "";
            bool up = nic.OperationalStatus == OperationalStatus.Up;
            // The suffix after the IP comes from the DHCP flag, link status and lease. Flag on and
            // link down gives "(DHCP ayarlı)". Flag on and up with a lease outside 169.254 gives
            // "(DHCP)", and otherwise "(DHCP, kira yok)". Flag off with an address gives
            // "(Statik)". Flag off, no address and down gives "(Statik ayarlı)", and no suffix
            // when up.
            if (DhcpFlag(nic))
            {
                if (!up) mode = "  (DHCP ayarlı)";
                else
                {
                    string d;
                    mode = HasDhcpLease(nic, out d) && !ip.StartsWith("169.254.", StringComparison.Ordinal)
                        ? "  (DHCP)" : "  (DHCP, kira yok)";
                }
            }
            else if (ip != "-") mode = "  (Statik)";
            else if (!up) mode = "  (Statik ayarlı)";
            lblCurIp.Text = ip + mode;
            lblCurMask.Text = mask;
            lblCurGw.Text = gw;
            lblCurDns.Text = dns;
            lblCurStatus.Text = StatusTr(nic.OperationalStatus);
            lblCurType.Text = nic.NetworkInterfaceType.ToString();
            lblCurDesc.Text = nic.Description;
            if (nic.OperationalStatus == OperationalStatus.Up)
            {
                // Speed is in bits per second, so 1000000000 shows as 1000 Mbit/s; reading it can
                // throw for some adapters, which only drops the speed text.
                try { lblCurStatus.Text += "  (" + (nic.Speed / 1000000L) + " Mbit/s)"; }
                catch { }
            }
        }

        private void ImportCurrent()
        {
            AdapterInfo ai = cboAdapters.SelectedItem as AdapterInfo;
            if (ai == null)
            {
                Warn("Önce listeden bir bağdaştırıcı seçin.");
                return;
            }
            string ip, mask, gw, dns;
            GetCurrentConfig(FreshNic(ai), out ip, out mask, out gw, out dns);
            // A "-" from GetCurrentConfig becomes an empty field, so no placeholder ends up in the
            // inputs.
            txtIp.Text = (ip == "-") ? "" : ip;
            cboMask.Text = (mask == "-" || mask.StartsWith("(")) ? "255.255.255.0" : mask;
            txtGw.Text = (gw == "-") ? "" : gw;
            string d1 = "", d2 = "";
            if (dns != "-")
            {
                // The DNS text is either "a, b" or "a", so splitting on the comma and trimming
                // fills DNS 2 only when a second server was shown.
                string[] parts = dns.Split(',');
                d1 = parts[0].Trim();
                if (parts.Length > 1) d2 = parts[1].Trim();
            }
            txtDns1.Text = d1;
            txtDns2.Text = d2;
            Log("Mevcut ayarlar alanlara alindi (" + ai.Nif.Name + ").");
        }

        // ================= Uygula: Statik =================

        private void ApplyStatic()
        {
            AdapterInfo ai = cboAdapters.SelectedItem as AdapterInfo;
            if (ai == null)
            {
                Warn("Önce listeden bir bağdaştırıcı seçin.");
                return;
            }
            // The virtual-adapter confirmation comes before validation, so the dialog appears even
            // for input that is then rejected.
            if (!ConfirmVirtual(ai)) return;
            string ip = txtIp.Text.Trim();
            string mask = cboMask.Text.Trim();
            string gw = txtGw.Text.Trim();
            string dns1 = txtDns1.Text.Trim();
            string dns2 = txtDns2.Text.Trim();

            // Checks run in order: IP and mask must be valid; the gateway is optional but must be
            // valid if given; DNS 2 requires DNS 1; each DNS entry must be valid if given. The
            // first failure shows a warning, focuses the field where one is set, and aborts.
            if (!IsValidIPv4(ip)) { Warn("Geçerli bir IP adresi girin (örnek: 192.168.1.50)."); txtIp.Focus(); return; }
            if (!IsValidIPv4(mask)) { Warn("Geçerli bir alt ağ maskesi girin (örnek: 255.255.255.0)."); cboMask.Focus(); return; }
            if (gw.Length > 0 && !IsValidIPv4(gw)) { Warn("Ağ geçidi geçersiz. Düzeltin ya da boş bırakın."); txtGw.Focus(); return; }
            if (dns2.Length > 0 && dns1.Length == 0) { Warn("DNS 2 girmek için önce DNS 1 dolu olmalı."); return; }
            if (dns1.Length > 0 && !IsValidIPv4(dns1)) { Warn("Geçerli bir DNS 1 adresi girin."); txtDns1.Focus(); return; }
            if (dns2.Length > 0 && !IsValidIPv4(dns2)) { Warn("Geçerli bir DNS 2 adresi girin."); txtDns2.Focus(); return; }

            // ag gecidi IP alt agi maske ile uyusuyor mu?
            if (gw.Length > 0)
            {
                uint m = IpToUint(mask);
                uint net1 = IpToUint(ip) & m;
                uint net2 = IpToUint(gw) & m;
                if (net1 != net2)
                {
                    DialogResult r = MessageBox.Show(this,
                        "IP ve ağ geçidi farklı alt ağlarda görünüyor.\r\nYine de uygulansın mı?",
                        "Alt ağ uyarısı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (r != DialogResult.Yes) return;
                }
            }

            // Link status comes from a fresh enumeration, and a down adapter needs an explicit
            // Yes.
            if (FreshNic(ai).OperationalStatus != OperationalStatus.Up)
            {
                DialogResult r = MessageBox.Show(this,
                    "Seçili bağdaştırıcı etkin değil (kablo yok / devre dışı olabilir).\r\nYine de uygulansın mı?",
                    "Uyarı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes) return;
            }

            // From here on the work runs synchronously on the UI thread, so the window stops
            // responding while each netsh call runs, for up to its 30 second timeout; the finally
            // block re-enables the controls.
            SetControlsEnabled(false);
            try
            {
                string an = Q(ai.Name);
                // When no gateway is given, "gateway=none" is sent, so applying without one
                // removes any existing default gateway; a given gateway is set with metric 1.
                string addrArgs = "interface ipv4 set address name=" + an + " source=static addr=" + ip +
                    " mask=" + mask + (gw.Length > 0 ? " gateway=" + gw + " gwmetric=1" : " gateway=none");
                string res = RunNetsh(addrArgs);
                Log("Statik adres [" + ai.Name + "] " + res);
                // Success is judged only by the address command's exit code; the DNS commands
                // below are logged, but their results do not change the outcome message.
                bool addrOk = res.StartsWith("exit=0", StringComparison.Ordinal);

                if (chkDns.Checked)
                {
                    if (dns1.Length == 0)
                    {
                        // An empty DNS 1 with the box checked removes all static DNS servers.
                        string r = RunNetsh("interface ipv4 set dnsservers name=" + an + " source=static address=none");
                        Log("DNS temizle [" + ai.Name + "] " + r);
                    }
                    else
                    {
                        // The first server replaces the list and a second one is added at index 2;
                        // validate=no skips netsh's validation of each server.
                        string r = RunNetsh("interface ipv4 set dnsservers name=" + an +
                            " source=static address=" + dns1 + " register=primary validate=no");
                        Log("DNS 1 [" + ai.Name + "] " + r);
                        if (dns2.Length > 0)
                        {
                            string r2 = RunNetsh("interface ipv4 add dnsservers name=" + an +
                                " address=" + dns2 + " index=2 validate=no");
                            Log("DNS 2 [" + ai.Name + "] " + r2);
                        }
                    }
                }

                if (addrOk)
                {
                    Log("Uygulandi: IP=" + ip + "  Maske=" + mask + "  GW=" + (gw.Length > 0 ? gw : "(yok)") +
                        (chkDns.Checked ? "  (DNS guncellendi)" : "  (DNS'e dokunulmadi)"));
                    // After a successful apply, the gateway becomes the ping target, ready for a
                    // connectivity check.
                    if (gw.Length > 0) txtPingTarget.Text = gw;
                }
                else
                {
                    Warn("netsh komutu başarısız oldu (exit!=0). Günlüğe bakın.\r\nUygulama yönetici olarak çalışıyor mu?");
                }
                // Also called after a failed apply, so the labels show what the adapter actually
                // has now.
                RefreshCurrentInfo();
            }
            catch (Exception ex)
            {
                Log("Hata: " + ex.Message);
                Warn("İşlem sırasında hata: " + ex.Message);
            }
            finally
            {
                SetControlsEnabled(true);
            }
        }

        // ================= Uygula: DHCP =================

        private void ApplyDhcp()
        {
            AdapterInfo ai = cboAdapters.SelectedItem as AdapterInfo;
            if (ai == null)
            {
                Warn("Önce listeden bir bağdaştırıcı seçin.");
                return;
            }
            // The confirmation defaults to No, as does the virtual-adapter check before it.
            if (!ConfirmVirtual(ai)) return;
            DialogResult rr = MessageBox.Show(this,
                "\"" + ai.Name + "\"  (" + ai.Nif.Description + ")\r\n" +
                "bağdaştırıcısında \"IP adresini otomatik olarak al\" (DHCP) seçilecek.\r\nOnaylıyor musunuz?",
                "Onay", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (rr != DialogResult.Yes) return;
            // Id and name are copied into locals before the thread starts, so the worker never
            // reads cboAdapters; the name is refreshed from a new lookup because every netsh call
            // addresses the adapter by name.
            string adId = ai.Nif.Id;
            string adName = ai.Name;
            NetworkInterface adNif = FindNic(adId);
            if (adNif != null) adName = adNif.Name;

            // The buttons stay disabled until DhcpWorker's final UiInvoke re-enables them; if the
            // form is closing by then, that step is skipped.
            SetControlsEnabled(false);
            // secim degismis olabilir -- tam olarak hangi adaptor uzerinde islem yapacagimizi soyle goster
            NetworkInterface adCur = FindNic(adId);
            // Before any change, logs from another fresh lookup exactly which adapter is targeted:
            // name, description, type, status, Id and PnP id.
            Log("HEDEF: ad=[" + adName + "] aciklama=[" + (adCur != null ? adCur.Description : "?") +
                "] tip=" + (adCur != null ? adCur.NetworkInterfaceType.ToString() : "?") +
                " durum=" + (adCur != null ? StatusTr(adCur.OperationalStatus) : "?") +
                " GUID=" + adId + " PnP=[" + PnpId(adId) + "]");
            Log("DHCP'ye geciliyor [" + adName + "] ...");
            // A background thread does not keep the process alive, so closing the window while the
            // worker runs ends it with the process.
            System.Threading.Thread thr = new System.Threading.Thread(delegate() { DhcpWorker(adId, adName); });
            thr.IsBackground = true;
            thr.Start();
        }

        // Tum denemeler UI thread'i DISINDA calisir
        private void DhcpWorker(string adId, string adName)
        {
            string failMsg = null;
            try
            {
                // Touches no controls directly: it logs through Log, which marshals itself, and
                // hands the final UI work to UiInvoke. failMsg stays null on success, so no
                // warning dialog appears.
                string an = Q(adName);
                int ifIdx = IfIndex(adId);
                // PowerShell cmdlets get -InterfaceIndex when an IPv4 index was found, and
                // otherwise -InterfaceAlias with the name in single quotes; doubling embedded
                // quotes keeps that string intact, so a'b becomes 'a''b'.
                string ifSel = ifIdx >= 0 ? "-InterfaceIndex " + ifIdx : "-InterfaceAlias '" + adName.Replace("'", "''") + "'";

                DhcpState pre = ReadDhcpState(adId);
                Log("Onceki durum: " + DescribeState(pre));

                // Statik ayarli adaptorde once varsayilan rota temizlenir
                if (pre.Found && !pre.DhcpOn)
                {
                    string r0 = RunNetsh("interface ipv4 delete route prefix=0.0.0.0/0 interface=" + an);
                    Log("Statik varsayilan rota temizle [" + adName + "] " + r0);
                }

                // These netsh results are only logged; whether DHCP is really on is decided by
                // reading the state again right after.
                string ipRes = RunNetsh("interface ipv4 set address name=" + an + " source=dhcp");
                Log("DHCP adres [" + adName + "] " + ipRes);
                string dnsRes = RunNetsh("interface ipv4 set dnsservers name=" + an + " source=dhcp");
                Log("DHCP DNS [" + adName + "] " + dnsRes);

                DhcpState st = ReadDhcpState(adId);
                string method = "netsh";

                // The fallbacks run in a fixed order, each only while the adapter is found and the
                // flag still reads off: PowerShell, then a temporary static address followed by
                // netsh again, then WMI. Each waits 500 ms, re-reads the state and records in
                // method which step turned the flag on.
                if (st.Found && !st.DhcpOn)
                {
                    Log("EnableDHCP hala 1 degil (ncpa'da 'otomatik IP' isaretlenmedi); PowerShell deneniyor...");
                    // The script removes default routes and manually set IPv4 addresses with
                    // errors suppressed, so missing items do not stop it. It then enables DHCP and
                    // resets DNS with -ErrorAction Stop, so a failure there jumps to catch. It
                    // prints either "OK" or "HATA: " and the message.
                    string psFix =
                        "try { " +
                        "Get-NetRoute " + ifSel + " -DestinationPrefix '0.0.0.0/0' -ErrorAction SilentlyContinue | Remove-NetRoute -Confirm:$false -ErrorAction SilentlyContinue; " +
                        "Get-NetIPAddress " + ifSel + " -AddressFamily IPv4 -ErrorAction SilentlyContinue | Where-Object { $_.PrefixOrigin -eq 'Manual' } | Remove-NetIPAddress -Confirm:$false -ErrorAction SilentlyContinue; " +
                        "Set-NetIPInterface " + ifSel + " -AddressFamily IPv4 -Dhcp Enabled -ErrorAction Stop; " +
                        "Set-DnsClientServerAddress " + ifSel + " -ResetServerAddresses -ErrorAction Stop; " +
                        "'OK' } catch { 'HATA: ' + $_.Exception.Message }";
                    Log("PowerShell Set-NetIPInterface [" + adName + "] " + RunPowerShell(psFix, 40000));
                    System.Threading.Thread.Sleep(500);
                    st = ReadDhcpState(adId);
                    if (st.DhcpOn) method = "PowerShell Set-NetIPInterface";
                }

                if (st.Found && !st.DhcpOn)
                {
                    Log("Hala olmadi; gecici statik adres uzerinden netsh DHCP deneniyor...");
                    Log("Gecici statik [" + adName + "] " + RunNetsh("interface ipv4 set address name=" + an +
                        " source=static address=169.254.250.250 mask=255.255.0.0"));
                    Log("DHCP adres, 2. deneme [" + adName + "] " + RunNetsh("interface ipv4 set address name=" + an + " source=dhcp"));
                    System.Threading.Thread.Sleep(500);
                    st = ReadDhcpState(adId);
                    if (st.DhcpOn) method = "netsh (gecici statik uzerinden)";
                }

                // This step needs the interface index because the WMI query filters on
                // InterfaceIndex, so it is skipped when IfIndex returned -1. The ReturnValue is
                // only logged, and the re-read state decides success.
                if (st.Found && !st.DhcpOn && ifIdx >= 0)
                {
                    Log("Hala olmadi; WMI EnableDHCP deneniyor...");
                    string psWmi =
                        "try { $c = Get-CimInstance Win32_NetworkAdapterConfiguration -Filter 'InterfaceIndex=" + ifIdx +
                        "'; $r = Invoke-CimMethod -InputObject $c -MethodName EnableDHCP; 'ReturnValue=' + $r.ReturnValue } " +
                        "catch { 'HATA: ' + $_.Exception.Message }";
                    Log("WMI EnableDHCP [" + adName + "] " + RunPowerShell(psWmi, 40000));
                    System.Threading.Thread.Sleep(500);
                    st = ReadDhcpState(adId);
                    if (st.DhcpOn) method = "WMI EnableDHCP";
                }

                // Logged only when a fallback, and not the first netsh call, turned DHCP on.
                if (st.Found && st.DhcpOn && method != "netsh")
                    Log("DHCP bayragi duzeltildi, calisan yontem: " + method);

                // kayitta statik DNS kalmissa sifirla
                if (st.Found && st.DhcpOn && st.RegDns.Length > 0 && st.RegDns != "?")
                {
                    Log("Statik DNS kalmis (" + st.RegDns + "); sifirlaniyor...");
                    Log("PowerShell DNS sifirla [" + adName + "] " + RunPowerShell(
                        "try { Set-DnsClientServerAddress " + ifSel + " -ResetServerAddresses -ErrorAction Stop; 'OK' } catch { 'HATA: ' + $_.Exception.Message }", 30000));
                    st = ReadDhcpState(adId);
                }

                if (st.Found)
                {
                    // An empty NameServer value corresponds to automatic DNS; "?" means the value
                    // could not be read.
                    string dnsTxt = (st.RegDns == "?") ? "?" : (st.RegDns.Length == 0 ? "ISARETLI" : "ISARETSIZ");
                    Log("ncpa karsiligi: 'IP adresini otomatik olarak al' = " + (st.DhcpOn ? "ISARETLI" : "ISARETSIZ") +
                        " (EnableDHCP=" + st.Reg + ");  'DNS sunucu adresini otomatik al' = " + dnsTxt);
                }

                // There are four outcomes. The adapter is gone. The DHCP flag is still off. The
                // flag is on but the link is down, which counts as success because the address
                // comes later. Or the link is up, and a lease is actively requested.
                if (!st.Found)
                {
                    Log("SONUC: Arayuz artik bulunamadi.");
                    failMsg = "Bağdaştırıcı bulunamadı. \"Yenile\" düğmesine basıp tekrar deneyin.";
                }
                else if (!st.DhcpOn)
                {
                    Log("SONUC: DHCP ETKINLESTIRILEMEDI (netsh, PowerShell ve WMI denendi). Yukaridaki satirlara bakin.");
                    failMsg = "DHCP etkinleştirilemedi (netsh, PowerShell ve WMI denendi).\r\n" +
                              "Günlükteki (log) satırları geliştiriciye gönderin.\r\n" +
                              "Uygulama yönetici olarak çalışıyor mu? \"DHCP Client\" hizmeti açık mı?";
                }
                else if (!st.Up)
                {
                    Log("Kontrol: " + DescribeState(st));
                    Log("TAMAM: [" + adName + "] DHCP (otomatik IP) olarak ayarlandi. Adaptor su an etkin degil (" + st.Status +
                        "); kabloya cihaz/ag baglaninca adres otomatik alinacak.");
                }
                else
                {
                    // ipconfig gets 45 seconds; on exit code 0 its output is replaced by a short
                    // note, and otherwise the whole result is logged.
                    string renewRes = RunTool("ipconfig.exe", "/renew " + Q(adName), 45000);
                    Log("ipconfig /renew [" + adName + "] " + (renewRes.StartsWith("exit=0", StringComparison.Ordinal) ? "exit=0 (tamam)" : renewRes));
                    // Waits up to 6 seconds for a lease. If the link is up with DHCP on but still
                    // no lease, netsh disables and re-enables the adapter with a 2 second pause,
                    // then the code waits up to 20 seconds more.
                    st = WaitForLease(adId, 6);
                    Log("Kontrol: " + DescribeState(st));
                    if (st.DhcpOn && !st.Lease && st.Up)
                    {
                        Log("Kira alinamadi; adaptor kapatilip acilacak (DHCP bastan baslatilir)...");
                        Log("Adaptor kapat [" + adName + "] " + RunNetsh("interface set interface name=" + an + " admin=disabled"));
                        System.Threading.Thread.Sleep(2000);
                        Log("Adaptor ac [" + adName + "] " + RunNetsh("interface set interface name=" + an + " admin=enabled"));
                        st = WaitForLease(adId, 20);
                        Log("Son durum: " + DescribeState(st));
                    }
                    if (st.Lease)
                    {
                        Log("DHCP tamam: IP=" + st.Ip + "  Maske=" + st.Mask + "  GW=" + st.Gw +
                            "  DNS=" + st.Dns + "  DHCP sunucu=" + st.Srv);
                    }
                    else if (st.DhcpOn && !st.Up)
                    {
                        Log("TAMAM: DHCP ayarli; adaptor su an etkin degil (" + st.Status + "), baglanti gelince adres alinacak.");
                    }
                    else
                    {
                        Log("SONUC: 'Otomatik IP' ayari ACIK ama DHCP sunucusundan kira ALINAMADI.");
                        // Without a lease, a 169.254.x.x address and any other address get
                        // different messages; both state that the setting itself took effect.
                        if (st.Ip.StartsWith("169.254.", StringComparison.Ordinal))
                        {
                            failMsg = "Ayar tamam: \"IP adresini otomatik olarak al\" işaretli. " +
                                      "Ancak ağdaki DHCP sunucusu yanıt vermedi; Windows 169.254.x.x (APIPA) adresi verdi.\r\n\r\n" +
                                      "Bu bilgisayarda ayar doğru, sorun ağda: kabloyu / switch'i / modem-router'ın DHCP'sini kontrol edin.";
                        }
                        else
                        {
                            failMsg = "Ayar tamam: \"IP adresini otomatik olarak al\" işaretli. " +
                                      "Ancak sunucudan adres (kira) alınamadı; şu an görünen " + st.Ip + " adresi DHCP'den gelmiyor " +
                                      "(Windows'un \"Alternatif yapılandırma\" ayarı olabilir).\r\n\r\n" +
                                      "Kontrol edin: ağda DHCP sunucusu (modem/router) var mı, kablo doğru porta takılı mı?";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the sequence, and its message becomes the warning; steps
                // already done are not undone.
                Log("Hata: " + ex.Message);
                failMsg = "İşlem sırasında hata: " + ex.Message;
            }
            // Always queued, after success or failure, so the buttons come back and the labels
            // refresh; it is dropped only when the form is closing or has no handle.
            UiInvoke(delegate
            {
                SetControlsEnabled(true);
                RefreshCurrentInfo();
                if (failMsg != null) Warn(failMsg);
            });
        }

        private string RunNetsh(string args)
        {
            // Every netsh call gets a 30 second limit.
            return RunTool("netsh.exe", args, 30000);
        }

        private string RunPowerShell(string script, int timeoutMs)
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // quotes and semicolons in the script need no command-line escaping. RunTool resolves
            // the relative path under the system directory.
            string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            return RunTool(@"WindowsPowerShell\v1.0\powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + b64, timeoutMs);
        }

        // stdout+stderr birlikte; zaman asiminda islem sonlandirilir
        private string RunTool(string exeName, string args, int timeoutMs)
        {
            // Combining with the system directory gives an absolute path, so the tool is not
            // looked up through PATH or the working folder; for PowerShell, the relative subpath
            // lands below that directory.
            string path = System.IO.Path.Combine(Environment.SystemDirectory, exeName);
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = path;
            psi.Arguments = args;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            Encoding enc;
            // Console tools write in the OEM code page of the current culture, so output is
            // decoded with it; if that code page is unavailable, the default encoding is used.
            try { enc = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
            catch { enc = Encoding.Default; }
            psi.StandardOutputEncoding = enc;
            psi.StandardErrorEncoding = enc;

            List<string> lines = new List<string>();
            // Output and error lines arrive on separate threads, hence the lock; each line is
            // trimmed, and empty ones are dropped.
            DataReceivedEventHandler hnd = delegate(object sender, DataReceivedEventArgs e)
            {
                if (e.Data == null) return;
                string t = e.Data.Trim();
                if (t.Length == 0) return;
                lock (lines) lines.Add(t);
            };
            using (Process proc = new Process())
            {
                proc.StartInfo = psi;
                proc.OutputDataReceived += hnd;
                proc.ErrorDataReceived += hnd;
                // If the tool cannot be started, the exception propagates to the caller, whose
                // catch logs it.
                proc.Start();
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // After a timed wait that succeeds, the extra WaitForExit without a timeout waits
                // until the redirected output has been fully read, so no late lines are missed.
                bool exited = proc.WaitForExit(timeoutMs);
                if (!exited)
                {
                    // takili kalan netsh yuzunden bu program da takili kaliyordu
                    try { proc.Kill(); } catch { }
                    try { proc.WaitForExit(); } catch { }
                }
                else proc.WaitForExit();
                string joined;
                // Lines are joined with " | " and cut to 300 characters plus "...", and the
                // timeout note is prepended after that cut. The result is "exit=<code> |
                // <output>", or just "exit=<code>" when there is no output, and callers test
                // success with StartsWith("exit=0"). For example, exit code 1 with lines A and B
                // gives "exit=1 | A | B"; a timeout gives "exit=-1 | Zaman asimi..." followed by
                // the output.
                lock (lines) joined = string.Join(" | ", lines.ToArray());
                if (joined.Length > 300) joined = joined.Substring(0, 300) + "...";
                if (!exited) joined = "Zaman asimi, islem sonlandirildi. " + joined;
                string code = exited ? proc.ExitCode.ToString() : "-1";
                return "exit=" + code + (joined.Length > 0 ? " | " + joined : "");
            }
        }

        private void OpenNcpa()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                // Started through the shell because a .cpl file is not an executable; a failure
                // only shows a warning.
                psi.FileName = "ncpa.cpl";
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Warn("Ağ bağlantıları penceresi açılamadı: " + ex.Message);
            }
        }

        private void SetControlsEnabled(bool on)
        {
            // Only the apply, DHCP, refresh and ping buttons are disabled; the import, profile and
            // network-connections buttons stay usable while an operation runs.
            btnApply.Enabled = on;
            btnDhcp.Enabled = on;
            btnRefresh.Enabled = on;
            btnPing.Enabled = on;
            UseWaitCursor = !on;
        }

        // ================= Ping =================

        private void DoPing()
        {
            string host = txtPingTarget.Text.Trim();
            if (host.Length == 0)
            {
                Warn("Ping hedefi boş. Bir IP yazın (örnek: 192.168.1.1).");
                return;
            }
            // The button is re-enabled in OnPingCompleted, or right away if starting the ping
            // throws.
            btnPing.Enabled = false;
            lblPingResult.Text = "Ping atılıyor: " + host + " ...";
            Ping p = null;
            try
            {
                p = new Ping();
                p.PingCompleted += OnPingCompleted;
                // SendAsync returns at once with a 4000 ms timeout, and OnPingCompleted receives
                // the result; both host names and dotted addresses are accepted.
                p.SendAsync(host, 4000, host);
            }
            catch (Exception ex)
            {
                // The Ping is disposed here only when starting failed; otherwise OnPingCompleted
                // disposes it.
                if (p != null) p.Dispose();
                btnPing.Enabled = true;
                lblPingResult.Text = "Ping başlatılamadı: " + ex.Message;
            }
        }

        private void OnPingCompleted(object sender, PingCompletedEventArgs e)
        {
            ((Ping)sender).Dispose();
            // After the Ping is disposed, the update is skipped when the form is gone. Otherwise
            // the result is shown on the UI thread through BeginInvoke, and the catch covers a
            // handle destroyed in between.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    btnPing.Enabled = true;
                    if (e.Cancelled) { lblPingResult.Text = "Ping iptal edildi."; return; }
                    if (e.Error != null) { lblPingResult.Text = "Ping hatası: " + e.Error.Message; return; }
                    if (e.Reply == null) { lblPingResult.Text = "Yanıt alınamadı."; return; }
                    // Success shows the replying address and round-trip time, for example "OK:
                    // <address> yanıt 3 ms"; any other status, such as a timeout, is shown by its
                    // enum name.
                    if (e.Reply.Status == IPStatus.Success)
                        lblPingResult.Text = "OK: " + e.Reply.Address + " yanıt " + e.Reply.RoundtripTime + " ms";
                    else
                        lblPingResult.Text = "Yanıt yok (" + e.Reply.Status + ") - hedef: " + txtPingTarget.Text.Trim();
                });
            }
            catch { }
        }

        // ================= Profiller =================

        private void LoadProfiles()
        {
            // Starts from an empty list each time; a read error is logged and leaves the list
            // empty, because ReadAllLines fails before any entry is added.
            profiles.Clear();
            try
            {
                if (System.IO.File.Exists(profileFile))
                {
                    string[] lines = System.IO.File.ReadAllLines(profileFile, Encoding.UTF8);
                    foreach (string line in lines)
                    {
                        string t = line.Trim();
                        if (t.Length == 0) continue;
                        // File format: one profile per line, with six tab-separated fields (name,
                        // IP, mask, gateway, DNS 1, DNS 2). The line is split untrimmed, so the
                        // trailing tabs of empty fields still count. Blank lines and lines with
                        // fewer than six fields are skipped. Extra fields are ignored.
                        string[] parts = line.Split('\t');
                        if (parts.Length < 6) continue;
                        ProfileEntry p = new ProfileEntry();
                        p.Name = parts[0];
                        p.Ip = parts[1];
                        p.Mask = parts[2];
                        p.Gw = parts[3];
                        p.Dns1 = parts[4];
                        p.Dns2 = parts[5];
                        // Duplicate names in the file are all loaded; SaveProfile later updates
                        // only the first match.
                        profiles.Add(p);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Profil dosyasi okunamadi: " + ex.Message);
            }
            ReloadProfileList(null);
        }

        private void ReloadProfileList(string selectName)
        {
            lstProfiles.Items.Clear();
            int sel = -1;
            foreach (ProfileEntry p in profiles)
            {
                lstProfiles.Items.Add(p);
                // When several profiles share the name, the last one is selected; a null name
                // selects nothing.
                if (selectName != null && p.Name == selectName) sel = lstProfiles.Items.Count - 1;
            }
            if (sel >= 0) lstProfiles.SelectedIndex = sel;
        }

        private void SaveProfilesFile()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (ProfileEntry p in profiles)
                    lines.Add(p.Name + "\t" + p.Ip + "\t" + p.Mask + "\t" + p.Gw + "\t" + p.Dns1 + "\t" + p.Dns2);
                // The whole file is rewritten. Encoding.UTF8 writes a byte order mark, which
                // reading with UTF-8 skips. On failure the in-memory list keeps the change, so
                // list and file differ until the next successful save.
                System.IO.File.WriteAllLines(profileFile, lines.ToArray(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log("Profil dosyasina yazilamadi: " + ex.Message);
                Warn("Profil dosyasına yazılamadı: " + ex.Message);
            }
        }

        private void SaveProfile()
        {
            string name = txtProfileName.Text.Trim();
            if (name.Length == 0)
            {
                Warn("Önce profil adı yazın.");
                txtProfileName.Focus();
                return;
            }
            // A tab or line break in the name would split the line and shift every field when the
            // file is read back.
            if (name.IndexOf('\t') >= 0 || name.IndexOf('\n') >= 0 || name.IndexOf('\r') >= 0)
            {
                Warn("Profil adında sekme / satır sonu olamaz.");
                return;
            }
            string ip = txtIp.Text.Trim();
            string mask = cboMask.Text.Trim();
            string gw = txtGw.Text.Trim();
            string dns1 = txtDns1.Text.Trim();
            string dns2 = txtDns2.Text.Trim();
            // IP and mask must be valid, and the gateway must be valid when given; DNS values are
            // stored as typed.
            if (!IsValidIPv4(ip) || !IsValidIPv4(mask)) { Warn("IP ve maske geçerli olmalı; profil kaydedilemedi."); return; }
            if (gw.Length > 0 && !IsValidIPv4(gw)) { Warn("Ağ geçidi geçersiz; profil kaydedilemedi."); return; }

            ProfileEntry exist = null;
            // Names are compared with ordinal, case-sensitive equality, so "A" and "a" are
            // separate profiles; an existing profile is overwritten only after confirmation.
            foreach (ProfileEntry p in profiles)
                if (p.Name == name) { exist = p; break; }
            if (exist != null)
            {
                DialogResult r = MessageBox.Show(this, "\"" + name + "\" profili zaten var. Üzerine yazılsın mı?",
                    "Onay", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes) return;
                exist.Ip = ip; exist.Mask = mask; exist.Gw = gw; exist.Dns1 = dns1; exist.Dns2 = dns2;
            }
            else
            {
                ProfileEntry np = new ProfileEntry();
                np.Name = name; np.Ip = ip; np.Mask = mask; np.Gw = gw; np.Dns1 = dns1; np.Dns2 = dns2;
                profiles.Add(np);
            }
            // The file is written first, then the list is rebuilt with the saved name selected.
            SaveProfilesFile();
            ReloadProfileList(name);
            Log("Profil kaydedildi: " + name + " (" + ip + " / " + mask + ")");
        }

        private void DeleteProfile()
        {
            ProfileEntry p = lstProfiles.SelectedItem as ProfileEntry;
            if (p == null)
            {
                Warn("Silinecek profili listeden seçin.");
                return;
            }
            DialogResult r = MessageBox.Show(this, "\"" + p.Name + "\" profili silinsin mi?",
                "Onay", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (r != DialogResult.Yes) return;
            // Removed by reference, so only the selected entry goes even if another entry has the
            // same name.
            profiles.Remove(p);
            SaveProfilesFile();
            ReloadProfileList(null);
            Log("Profil silindi: " + p.Name);
        }

        private void LoadSelectedProfile()
        {
            ProfileEntry p = lstProfiles.SelectedItem as ProfileEntry;
            if (p == null) return;
            // Loading fills the edit fields only; chkDns and the adapter choice are left as they
            // are.
            txtIp.Text = p.Ip;
            cboMask.Text = p.Mask;
            txtGw.Text = p.Gw;
            txtDns1.Text = p.Dns1;
            txtDns2.Text = p.Dns2;
            Log("Profil yuklendi: " + p.Name + " (" + p.Ip + " / " + p.Mask + " / GW:" + p.Gw + ")");
            txtIp.Focus();
        }

        // ================= Gunluk =================

        private void Log(string msg)
        {
            // Messages sent before BuildUi creates txtLog are dropped. From a non-UI thread the
            // line is queued through UiInvoke, so it appears later and is lost when the form is
            // closing; the timestamp is taken at the call, not when the line is shown.
            if (txtLog == null) return;
            string line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + Environment.NewLine;
            if (txtLog.InvokeRequired)
            {
                UiInvoke(delegate { AppendLog(line); });
            }
            else
            {
                AppendLog(line);
            }
        }

        private void AppendLog(string line)
        {
            // Above 20000 characters, the whole log is cleared before the new line is added, so
            // older history is lost at once rather than trimmed.
            if (txtLog.TextLength > 20000) txtLog.Clear();
            txtLog.AppendText(line);
        }

        private void UiInvoke(MethodInvoker action)
        {
            // Returns without running the action when the form is closing, disposed or has no
            // handle; otherwise the action is queued with BeginInvoke and runs later on the UI
            // thread.
            if (closing || IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(action); }
            catch { }
        }

        private void Warn(string msg)
        {
            // The dialog is modal and owned by the form, so this must be called on the UI thread;
            // DhcpWorker reaches it only through UiInvoke.
            MessageBox.Show(this, msg, "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // closing is set before anything else, so queued callbacks and timer ticks that arrive
            // during close return early.
            closing = true;
            // Without this, the static event would keep calling OnAddressChanged on this form.
            try { NetworkChange.NetworkAddressChanged -= OnAddressChanged; }
            catch { }
            if (tmrInfo != null) tmrInfo.Stop();
            base.OnFormClosing(e);
        }

        // ================= IP yardimcilari =================

        private static bool IsValidIPv4(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            string[] parts = s.Split('.');
            if (parts.Length != 4) return false;
            foreach (string part in parts)
            {
                if (part.Length == 0 || part.Length > 3) return false;
                foreach (char ch in part)
                    if (ch < '0' || ch > '9') return false;
                int n;
                if (!int.TryParse(part, out n)) return false;
                if (n < 0 || n > 255) return false;
                if (part.Length > 1 && part[0] == '0') return false;
            }
            return true;
        }

        private static uint IpToUint(string ip)
        {
            string[] parts = ip.Split('.');
            uint v = 0u;
            for (int i = 0; i < 4; i++)
                v = (v << 8) | (uint)int.Parse(parts[i]);
            return v;
        }

        private static string PrefixToMask(int prefix)
        {
            if (prefix < 0 || prefix > 32) throw new ArgumentOutOfRangeException("prefix");
            uint m = prefix == 0 ? 0u : 0xFFFFFFFFu << (32 - prefix);
            return string.Format("{0}.{1}.{2}.{3}", (m >> 24) & 255u, (m >> 16) & 255u, (m >> 8) & 255u, m & 255u);
        }

        private static string Q(string name)
        {
            // Wraps the adapter name in double quotes, so a name with spaces stays one argument
            // for netsh and ipconfig.
            return "\"" + name + "\"";
        }

        // ================= Durum cevirileri =================

        private static string StatusTr(OperationalStatus st)
        {
            // Maps five statuses to the Turkish texts shown in the labels and the log; any other
            // status shows its enum name.
            switch (st)
            {
                case OperationalStatus.Up: return "Etkin";
                case OperationalStatus.Down: return "Etkin değil";
                case OperationalStatus.Dormant: return "Uyku";
                case OperationalStatus.NotPresent: return "Yok";
                case OperationalStatus.LowerLayerDown: return "Alt katman kapalı";
                default: return st.ToString();
            }
        }
    }
}
