using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Dalveren.WGear
{
    /// <summary>
    /// 접속 주소 확인과 원격 세션에 보낼 해시.
    /// </summary>
    internal abstract class AuthenticateBase : IDisposable
    {
        internal virtual bool IsLocalIPAddress(string ip)
        {
            return Util.IsLocalIPAddress(ip);
        }

        internal abstract bool IsValidIPAddress(string ip);

        internal abstract bool TryGetHash(out string hash);

        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// 원격 세션은 사설망(IPv4 10/8, 172.16/12, 192.168/16) 주소만 받는다. 해시는 이 컴퓨터와 사용자의 SHA-256 이다.
    /// </summary>
    internal class Authenticate : AuthenticateBase
    {
        internal override bool IsValidIPAddress(string ip)
        {
            IPAddress address;
            if (string.IsNullOrEmpty(ip) || !IPAddress.TryParse(ip, out address) || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            byte[] addressBytes = address.GetAddressBytes();
            return addressBytes[0] == 10 || (addressBytes[0] == 172 && addressBytes[1] >= 16 && addressBytes[1] < 32) || (addressBytes[0] == 192 && addressBytes[1] == 168);
        }

        internal override bool TryGetHash(out string hash)
        {
            hash = null;
            try
            {
                using (var sha = SHA256.Create())
                {
                    var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName));
                    hash = BitConverter.ToString(bytes).Replace("-", "");
                }
                return true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return false;
            }
        }
    }
}
