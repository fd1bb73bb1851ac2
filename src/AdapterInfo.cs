using System.Net.NetworkInformation;

namespace EthernetConfigTool
{
    // cboAdapters listesindeki bir bagdastirici
    internal class AdapterInfo
    {
        public NetworkInterface Nif;
        public string StatusText;
        public bool IsVirtual;

        // netsh ve gunluk icin arayuz adi
        public string Name
        {
            get { return Nif.Name; }
        }

        public bool IsEthernet
        {
            get
            {
                switch (Nif.NetworkInterfaceType)
                {
                    case NetworkInterfaceType.Ethernet:
                    case NetworkInterfaceType.Ethernet3Megabit:
                    case NetworkInterfaceType.FastEthernetT:
                    case NetworkInterfaceType.FastEthernetFx:
                    case NetworkInterfaceType.GigabitEthernet:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public override string ToString()
        {
            return Name + "  -  " + Nif.Description + "  [" + StatusText + "]" + (IsVirtual ? "  (sanal)" : "");
        }
    }
}
