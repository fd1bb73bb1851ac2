namespace EthernetConfigTool
{
    // profiler.txt icindeki bir satir: ad, IP, maske, ag gecidi, DNS 1, DNS 2
    internal class ProfileEntry
    {
        public string Name;
        public string Ip;
        public string Mask;
        public string Gw;
        public string Dns1;
        public string Dns2;

        public override string ToString()
        {
            return Name + "  (" + Ip + " / " + Mask + (Gw.Length > 0 ? " / GW:" + Gw : "") + ")";
        }
    }
}
