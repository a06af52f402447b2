/*
 * Asks an NTP server over UDP for its transmit timestamp and turns it into local clock time. It
 * can also write a time into the Windows system clock through kernel32. The GetNetworkTime
 * overloads turn a fixed address or a host name into an endpoint and pass it to the endpoint
 * version, which returns DateTime.MinValue when no reply arrives. DefineDataHoraSistema wraps the
 * private SetSystemTime and keeps a static flag, so once setting the clock has failed, every later
 * call gives up without trying.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

namespace MiviRo
{

    public static class NTPClient
    {
        /// <summary>
        /// Three-state flag: 0 means not yet tested, 1 means setting the clock failed and is never
        /// retried, 2 means the last attempt succeeded.
        /// </summary>
        private static byte _permiteAlterarDataHora;

        //APIS
        [StructLayoutAttribute(LayoutKind.Sequential)]
        public struct SystemTime
        {
            /// <summary>
            /// Sequential layout keeps these eight ushort fields in the order the Win32 call reads
            /// them, so they must not be reordered.
            /// </summary>
            public ushort Year;
            public ushort Month;
            public ushort DayOfWeek;
            public ushort Day;
            public ushort Hour;
            public ushort Minute;
            public ushort Second;
            public ushort Millisecond;
        };

        [DllImport("kernel32.dll", EntryPoint = "GetSystemTime", SetLastError = true)]
        public static extern void Win32GetSystemTime(ref SystemTime sysTime);

        [DllImport("kernel32.dll", EntryPoint = "SetSystemTime", SetLastError = true)]
        public static extern bool Win32SetSystemTime(ref SystemTime sysTime);

        public static DateTime GetNetworkTime()
        {
            // There is no fallback server, so if this address does not answer within the receive
            // timeout the result is DateTime.MinValue.
            IPEndPoint IPep = new IPEndPoint(new IPAddress(new byte[] { 200, 160, 0, 8 }), 123);
            return GetNetworkTime(IPep);
        }

        public static DateTime GetNetworkTime(string ntpServer)
        {
            // GetHostEntry throws if the name cannot be resolved, and only the first returned
            // address is ever tried.
            IPAddress[] addresses = Dns.GetHostEntry(ntpServer).AddressList;
            if (addresses == null || addresses.Length == 0)
                throw new ArgumentException($"Não foi possível resolver o endereço IP de '{ntpServer}'.", "ntpServer");
            IPEndPoint IPep = new IPEndPoint(addresses[0], 123);
            return GetNetworkTime(IPep);
        }

        public static DateTime GetNetworkTime(IPEndPoint ep)
        {
            //NTP message size - 16 bytes of the digest (RFC 2030)
            var ntpData = new byte[48];

            //Setting the Leap Indicator, Version Number and Mode values
            ntpData[0] = 0x1B; //LI = 0 (no warning), VN = 3 (IPv4 only), Mode = 3 (Client Mode)

            // Connecting a UDP socket sends nothing; it only fixes the peer, so Send and Receive
            // need no address.
            var socket = new Socket(ep.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(ep);

            //Stops code hang if NTP is blocked
            socket.ReceiveTimeout = 2000;

            //Send NTP packet
            bool transmited = false;
            try
            {

                socket.Send(ntpData);
                socket.Receive(ntpData);
                transmited = true;
            }
            catch
            {
                transmited = false;
            }
            socket.Close();

            // DateTime.MinValue is the failure value callers must test for, since send and receive
            // errors do not escape.
            if (!transmited) return DateTime.MinValue;

            byte offset = 40; //Transmit Timestamp: int (32-bit) part followed by 32 bits of the fractional part

            ulong intpart = 0, fractpart = 0;
            // Bytes 40 to 43 are read big-endian as whole seconds since 1900, so 00 00 01 00 gives
            // 256.
            for (var i = 0; i <= 3; i++)
                intpart = 256 * intpart + ntpData[offset + i];
            for (var i = 4; i <= 7; i++)
                fractpart = 256 * fractpart + ntpData[offset + i];
            // The 32-bit fraction is scaled by fraction*1000/2^32, so 0x80000000 adds 500 ms and
            // 0x40000000 adds 250 ms; both products fit easily in a ulong.
            ulong milliseconds = intpart * 1000 + fractpart * 1000 / 0x100000000L; //1_0000_0000

            //Get the seconds part
            TimeSpan timeSpan = TimeSpan.FromTicks((long)milliseconds * TimeSpan.TicksPerMillisecond);

            //Create DateTime by adding the NTP time (in seconds) to the base date of 1st Jan 1900 AD
            DateTime networkDateTime = new DateTime(1900, 1, 1);
            networkDateTime += timeSpan;

            //Get offset from NTP time to local system time:
            TimeSpan offsetAmount = TimeZone.CurrentTimeZone.GetUtcOffset(networkDateTime);
            //Apply offset to time from NTP time to local time:
            DateTime networkDateTimelocal = networkDateTime + offsetAmount;

            // The result has Kind Unspecified but holds local clock time, so the ToUniversalTime
            // call in SetSystemTime treats it as local and converts it back to UTC.
            return networkDateTimelocal;
        }

        /// <summary>
        /// Copies each field into the SYSTEMTIME layout and leaves DayOfWeek at 0. Returns false
        /// when Windows refuses the change or the call itself throws.
        /// </summary>
        private static bool SetSystemTime(DateTime dt)
        {
            dt = dt.ToUniversalTime(); // SetSystemTime recebe UTC
            SystemTime st = new SystemTime();
            st.Year = (ushort)dt.Year;
            st.Month = (ushort)dt.Month;
            st.Day = (ushort)dt.Day;
            st.Hour = (ushort)dt.Hour;
            st.Minute = (ushort)dt.Minute;
            st.Second = (ushort)dt.Second;
            st.Millisecond = (ushort)dt.Millisecond;

            bool retorno;
            try
            {
                retorno = Win32SetSystemTime(ref st);
            }
            catch
            {
                retorno = false;
            }
            return retorno;
        }

        public static bool DefineDataHoraSistema(DateTime dt)
        {
            if (_permiteAlterarDataHora == 1)
                return false;

            if (_permiteAlterarDataHora == 0)
            {
                try
                {
                    // The first call probes permission by setting the clock to its current value,
                    // which changes almost nothing, and records 2 or 1.
                    _permiteAlterarDataHora = (byte)(SetSystemTime(DateTime.Now) ? 2 : 1);
                }
                catch
                {
                    _permiteAlterarDataHora = 1;
                }
            }

            if (_permiteAlterarDataHora == 2)
            {
                try
                {
                    // A failing real set also flips the flag to 1, so every later call returns
                    // false at once.
                    _permiteAlterarDataHora = (byte)(SetSystemTime(dt) ? 2 : 1);
                }
                catch
                {
                    _permiteAlterarDataHora = 1;
                }
            }
            return _permiteAlterarDataHora == 2;
        }
    }
}
