/*
 * Holds an IPv4 address as dotted text that converts to and from four raw bytes. Also defines two
 * event argument types that carry a ValralioConnection, one of them with its old and new
 * ConnectionState.
 */
using System;
using System.Collections.Generic;
using System.Net;
using IdentityMine.Xbox.ServiceAccess;

namespace BraviNor
{
    public class IPAddress
    {
        public const string Local = "127.0.0.1";

        public string IP;

        /// <summary>
        /// Maps a prefix length to its dotted mask. Only /8, /16 and /24 are present.
        /// </summary>
        static Dictionary<byte, string> SubnetMasks = new Dictionary<byte, string>()
            {
                {8, "255.0.0.0"},
                {16, "255.255.0.0"},
                {24, "255.255.255.0"}
            };
        
        public IPAddress(string IP)
        {
            this.IP = IP;
        }

        public IPAddress(byte[] ip)
        {
            if (ip.Length != 4)
            {
                throw new NotSupportedException("Only IPv4 is supported");
            }
            IP = String.Format("{0}.{1}.{2}.{3}", ip[0], ip[1], ip[2], ip[3]);
        }

        public static IPAddress Broadcast
        {
            get
            {
                return new IPAddress("255.255.255.255");
            }
        }

        public byte[] GetAddressBytes()
        {
            // Parses the first four dot-separated parts. Fewer than four parts throws, and each
            // part must fit a byte (0 to 255) or Byte.Parse throws.
            var bytes = IP.Split('.');
            byte[] b = new byte[4];

            for (int i=0; i<b.Length; i++)
            {
               b[i] = Byte.Parse(bytes[i]);
            }

            return b;
        }


    }

    public class ActiveConnectionSelectedArgs : EventArgs
    {
        public ValralioConnection Connection
        {
            get;
            set;
        }
    }

    public class ConnectionStateChangedArgs : EventArgs
    {
        public ValralioConnection Connection
        {
            get;
            set;
        }

        public ConnectionState OldState
        {
            get;
            set;
        }

        public ConnectionState NewState
        {
            get;
            set;
        }
    }
}
