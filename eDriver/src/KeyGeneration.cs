using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace KeyGenerator
{
    /// <summary>
    /// Gives the key that identifies this machine: a hash of its name, processor count and the
    /// hardware addresses of its network adapters.
    /// </summary>
    public class KeyGeneration
    {
        public string GetSystemKey()
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Trim('0').Length > 0)
                .OrderBy(a => a, StringComparer.Ordinal);
            string identity = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + string.Join(",", addresses);

            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identity));
                string hex = BitConverter.ToString(hash, 0, 10).Replace("-", "");
                return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
            }
        }
    }
}
