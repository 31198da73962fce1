using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ixmevel.Services
{
    public static class DeviceIdGenerator
    {
        public static string GetDeviceName()
        {
            return Environment.MachineName;
        }

        public static string GenerateDeviceId()
        {
            // Only values that stay the same across starts go into the hash, so the ID of a
            // device never changes once it is registered.
            string machineKey = $"{GetDeviceName()}|{Environment.ProcessorCount}|{RuntimeInformation.OSArchitecture}";
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(machineKey));
            return Convert.ToHexString(hash, 0, 16);
        }
    }
}
