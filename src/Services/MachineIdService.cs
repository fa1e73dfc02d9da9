/*
 * Derives a device identifier from the first active non-loopback interface's MAC address joined
 * with the machine name. The result is hashed with SHA-256 and returned as Base64.
 * WifiInfoSnapshot is a separate plain holder for wireless readings whose numeric fields stay null
 * when unknown.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace PrivoLor.Services
{
    public class MachineIdService
    {
        public string GenerateMachineId()
        {
            string macAddress = GetMacAddress();
            string machineName = Environment.MachineName;  // Nombre del dispositivo
            string id = $"{macAddress}-{machineName}"; // Concatenamos para hacerlo más único

            using (var sha256 = SHA256.Create())
            {
                // The 32-byte SHA-256 digest encodes to a 44-character Base64 string.
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(id));
                return Convert.ToBase64String(hashBytes);
            }
        }

        private string GetMacAddress()
        {
            // The first interface in enumeration order that passes the filter wins, so the ID
            // depends on that order.
            foreach (var netInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Ignorar las interfaces deshabilitadas o loopback
                if (netInterface.OperationalStatus == OperationalStatus.Up &&
                    netInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    PhysicalAddress address = netInterface.GetPhysicalAddress();
                    // The bytes 00 1A 2B become "00:1A:2B". An interface with an empty physical
                    // address yields "", giving an id of "-" plus the machine name.
                    return string.Join(":", address.GetAddressBytes().Select(b => b.ToString("X2")));
                }
            }
            // With no qualifying interface, the ID rests only on the machine name.
            return "MAC_Not_Found";
        }

    }

    public class WifiInfoSnapshot
    {
        /// <summary>
        /// Set once at construction, in local time.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;

        public int? Rssi { get; set; }
        public int? SignalPercent { get; set; }
        public int? LinkSpeedMbps { get; set; }
        public int? FrequencyMHz { get; set; }

        public string Ssid { get; set; }
        public string Bssid { get; set; }
        public string IpAddress { get; set; }
    }

}
