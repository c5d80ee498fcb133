/*
 * Static helpers used across the program, with one lookup table as the only shared state. They
 * cover checksums, IPv4 conversion with range parsing and filtering, byte, hex and text
 * conversion, local network interface queries, password-based and DES encryption, and a byte
 * search. The IP helpers share one numeric form, made by IPtoUInt32 with the first octet as the
 * most significant byte on a little-endian host: IPRange builds inclusive ranges in that form, and
 * FilterIPInRanges compares addresses against them. The text helpers come in pairs, and
 * TryToConvertHexToString chains the hex decoder with the UTF-8 decoder. Interface lookups
 * enumerate the host's adapters again on each call and match a card by its Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.IO;


namespace QUABEREL
{
    class Functions
    {
        /// <summary>
        /// Sixteen-entry table read only by CRCCalc and indexed by a 4-bit value, so CRCCalc does
        /// one lookup for each nibble of input.
        /// </summary>
        static uint[] crc_table = { 0x00000000, 0x1DB71064, 0x3B6E20C8, 0x26D930AC,
                              0x76DC4190, 0x6B6B51F4, 0x4DB26158, 0x5005713C,
                              0xEDB88320, 0xF00F9344, 0xD6D6A3E8, 0xCB61B38C,
                              0x9B64C2B0, 0x86D3D2D4, 0xA00AE278, 0xBDBDF21C };

        /// <summary>
        /// An inclusive address range in the numeric form returned by IPtoUInt32; IPRange only
        /// stores instances with start &lt;= stop.
        /// </summary>
        public class UIntIPRange
        {
            public uint start;
            public uint stop;
        }

        /// <summary>
        /// Folds one byte into a running checksum, one nibble at a time. The low nibble of data is
        /// XORed with the low bits of crc to pick a table entry, then crc is shifted right by 4 and
        /// XORed with that entry. The caller supplies the starting value and any final step, and
        /// chains bytes by passing each result back in as crc.
        /// </summary>
        public static uint CRCCalc(uint crc, byte data)
        {
            byte b = (byte)(crc ^ data);
            crc = crc_table[b & 0x0f] ^ (crc >> 4);
            // The second round uses the high nibble of data against the crc that was already
            // shifted.
            b = (byte)(crc ^ (data >> 4));
            crc = crc_table[b & 0x0f] ^ (crc >> 4);

            return crc;
        }

        /// <summary>
        /// Parses strings into UIntIPRange entries. It accepts "first-last" or "first:last", a
        /// single address, or an address whose last octet is 255, which is read as a wildcard.
        /// Entries that fail to parse, or whose first bound is above the last, are dropped, so the
        /// result can be shorter than the input or empty; a null input gives null.
        /// </summary>
        public static UIntIPRange[] IPRange(string[] ranges)
        {
            if (ranges == null)
            {
                return null;
            }

            int ctr = 0;
            // Sized for one range per input string; ctr counts the filled slots, and the array is
            // trimmed to ctr at the end.
            UIntIPRange[] result = new UIntIPRange[ranges.Length]; //when parsing fails, it just won't make it into the resulting array
            foreach (string iprange in ranges)
            {
                // Dashes become colons so that both separators go through one Split. A string with
                // more than one separator yields more than two parts and falls to the
                // single-address branch, where the whole string must parse as one address.
                string iprange2 = iprange.Replace("-", ":");
                string[] bounds = iprange2.Split(':');
                if (bounds.Length == 2)
                {
                    IPAddress ip0, ip1;
                    if (IPAddress.TryParse(bounds[0], out ip0) && IPAddress.TryParse(bounds[1], out ip1))
                    {
                        uint b0 = IPtoUInt32(ip0), b1 = IPtoUInt32(ip1);
                        if (b0 <= b1)
                        {
                            UIntIPRange r = new UIntIPRange();
                            r.start = b0; r.stop = b1;
                            result[ctr++] = r;
                        }
                    }
                }
                else
                {
                    IPAddress ip;
                    if (IPAddress.TryParse(iprange2, out ip))
                    {
                        byte[] ipb = ip.GetAddressBytes();
                        if (ipb[3] == 255) // Range
                        { // mask is not necessarity contiguous, so code for only 0:255 range for last two bytes
                            IPAddress ip1, ip2;
                            if (ipb[2] != 255)// 3 ranges
                            {
                                ipb[3] = 0;
                                ip1 = new IPAddress(ipb);
                                ipb[3] = 254;
                                ip2 = new IPAddress(ipb);
                            }
                            else if (ipb[1] != 255) // 2 ranges
                            {
                                ipb[3] = 0; ipb[2] = 0;
                                ip1 = new IPAddress(ipb);
                                ipb[3] = 254; ipb[2] = 255;
                                ip2 = new IPAddress(ipb);
                            }
                            else
                            {
                                ipb[3] = 0; ipb[2] = 0; ipb[1] = 0;
                                ip1 = new IPAddress(ipb);
                                ipb[3] = 254; ipb[2] = 255; ipb[1] = 255;
                                ip2 = new IPAddress(ipb);
                            }
                            uint b1 = IPtoUInt32(ip1), b2 = IPtoUInt32(ip2);
                            if (b1 <= b2)
                            {
                                UIntIPRange r = new UIntIPRange();
                                r.start = b1; r.stop = b2;
                                result[ctr++] = r;
                            }                                                                     
                        }
                        else // Single IP
                        {
                            // A plain address becomes a one-address range whose start equals its
                            // stop.
                            uint b = IPtoUInt32(ip);
                            UIntIPRange r = new UIntIPRange();
                            r.start = b; r.stop = b;
                            result[ctr++] = r;
                        }
                    }
                }
            }
            Array.Resize(ref result, ctr);
            return result;
        }

        /// <summary>
        /// Keeps each address in ips that falls inside at least one range, in input order, and
        /// drops duplicates by numeric value. ranges is iterated directly, so it must be non-null;
        /// an empty ranges array gives an empty result, and a null ips gives null.
        /// </summary>
        public static IPAddress[] FilterIPInRanges(IPAddress[] ips, UIntIPRange[] ranges)
        {
            if (ips == null)
            {
                return null;
            }

            IPAddress[] result = new IPAddress[ips.Length];
            int ctr = 0;
            foreach (IPAddress ip in ips)
            {
                bool already = false;
                // The duplicate check scans the kept results linearly, so the cost grows with the
                // square of the input size. An address equal to an earlier rejected one is not
                // found here and is simply tested again, with the same outcome.
                for (int i = 0; i < ctr; i++)
                {
                    if (IPtoUInt32(ip) == IPtoUInt32(result[i]))
                    {
                        already = true;
                        break;
                    }
                }
                if (already) //ip is an already tested dup, it was added as result and tested against filter, so it can be cut out of the deal directly
                {
                    continue;
                }
                uint b = IPtoUInt32(ip);            

                foreach (UIntIPRange r in ranges)
                {
                    // Bounds are inclusive at both ends, and the first matching range is enough.
                    if ((b >= r.start) && (b <= r.stop))
                    {
                        result[ctr++] = ip;
                        break;
                    }
                }
            }
            Array.Resize(ref result, ctr);
            return result;
        }
       

        public static uint IPtoUInt32(IPAddress ip)
        {
            byte[] ipbytes = ip.GetAddressBytes();
            //reverse
            byte tmp = ipbytes[0];
            ipbytes[0] = ipbytes[3];
            ipbytes[3] = tmp;
            tmp = ipbytes[1];
            ipbytes[1] = ipbytes[2];
            ipbytes[2] = tmp;
            //
            return BitConverter.ToUInt32(ipbytes, 0);
        }

        /// <summary>
        /// Inverse of IPtoUInt32: on a little-endian host, 0xC0A8010A becomes 192.168.1.10.
        /// </summary>
        public static IPAddress UInt32ToIP(uint i)
        {
            byte[] ipbytes = BitConverter.GetBytes(i);
            //reverse
            byte tmp = ipbytes[0];
            ipbytes[0] = ipbytes[3];
            ipbytes[3] = tmp;
            tmp = ipbytes[1];
            ipbytes[1] = ipbytes[2];
            ipbytes[2] = tmp;
            //
            return new IPAddress(ipbytes);
        }

        /// <summary>
        /// Looks up a member name through Enum.Parse, ignoring case. An unknown name throws
        /// ArgumentException, and a numeric string is also accepted.
        /// </summary>
        public static T ParseEnum<T>(string value)
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }

        /// <summary>
        /// Decodes the bytes as UTF-8; null and empty input both give an empty string, never null.
        /// </summary>
        public static string ByteArrayToString(byte[] bytes)
        {
            if ((bytes == null) || (bytes.Length == 0))
            {
                return string.Empty;
            }
            return new string(System.Text.Encoding.UTF8.GetChars(bytes));
        }

        /// <summary>
        /// UTF-8 counterpart of ByteArrayToString; null and empty input both give a zero-length
        /// array.
        /// </summary>
        public static byte[] StringToByteArray(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return new byte[0];
            }
            return System.Text.Encoding.UTF8.GetBytes(str);
        }

        /// <summary>
        /// Maps '0'-'9' by subtracting 48 and any other character by subtracting 55, so 'A'..'F'
        /// become 10..15. Lowercase letters would not map correctly, which is why
        /// HexStringToByteArray upper-cases its input first.
        /// </summary>
        private static int QuickGetHexVal(char hex)
        {
            //only used with valid hex input characters, no need to be paranoid            
            return hex - (hex < 58 ? 48 : 55);            
        }

        /// <summary>
        /// Turns hex text into bytes, two characters per byte. Spaces are removed, letters are
        /// upper-cased and an odd trailing character is dropped. Example: "0a 1F" becomes "0A1F"
        /// and then {0x0A, 0x1F}, while "ABC" gives {0xAB}. forwardnull decides whether null or
        /// empty input returns null or a zero-length array. Characters are not checked, so callers
        /// must pass hex digits only.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex, bool forwardnull = true)
        {
            if (string.IsNullOrEmpty(hex))
            {
                if (forwardnull)
                {
                    return null;
                }
                else
                {
                    return new byte[0];
                }
            }
            // Some times some blank space can filled in user's paste
            hex = hex.Replace(" ", "");
            hex = hex.ToUpper();

            byte[] result;
            if (hex.Length % 2 == 1)
            {
                hex = hex.Remove(hex.Length - 1);
            }
            result = new byte[hex.Length >> 1];
            for (int i = 0; i < (hex.Length >> 1); ++i)
            {
                // Each output byte takes its high nibble from character 2i and its low nibble from
                // character 2i+1.
                result[i] = (byte)((QuickGetHexVal(hex[i << 1]) << 4) + (QuickGetHexVal(hex[(i << 1) + 1])));
            }
            return result;

        }

        /// <summary>
        /// Reports whether every byte prints as text: any byte below 0x20, or equal to 0x7F, makes
        /// the result false. Bytes from 0x80 up pass. An empty array returns true and null returns
        /// false.
        /// </summary>
        public static bool ByteArrayIsStringeable(byte[] bytes)
        {
            if (bytes == null)
            {
                return false;
            }
            bool badbyte = false;
            foreach (byte b in bytes)
            {
                if (b < 0x20 || b == 0x7F)
                {
                    badbyte = true;
                    break;
                }
            }
            return !badbyte;
        }

        /// <summary>
        /// Formats bytes as uppercase two-digit hex with space between them and nothing after the
        /// last byte. Example: {0x0A, 0xFF} gives "0A FF", or "0AFF" when space is "". Null or
        /// empty input returns null or an empty string, depending on forwardnull.
        /// </summary>
        public static string ByteArrayToHexString(byte[] bytes, string space = " ", bool forwardnull = true)
        {
            if ((bytes == null) || (bytes.Length == 0))
            {
                if (forwardnull)
                {
                    return null;
                }
                else
                {
                    return string.Empty;
                }
            }

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < bytes.Length; i++)
            {
                int b = bytes[i] & 0xFF;

                // Convert.ToString gives a single digit for values below 0x10, so the leading zero
                // keeps every byte two characters wide.
                if (b < 0x10)
                {
                    sb.Append('0');
                }
                sb.Append(Convert.ToString(b, 16).ToUpper());
                if (i < bytes.Length - 1)
                {
                    sb.Append(space);
                }
            }

            return sb.ToString();
        }       

        /// <summary>
        /// Copies the string without any character up to 0x1F, while 0x7F and above are kept,
        /// unlike in ByteArrayIsStringeable. Each kept character is appended by string
        /// concatenation, which allocates a new string every time.
        /// </summary>
        public static string RemoveControlCharacters(string P_sFieldValue)
        {
            String l_sFieldValue = "";

            char[] charArray = P_sFieldValue.ToCharArray();

            for (int i = 0; i < P_sFieldValue.Length; i++)
            {
                if (charArray[i] > 0x1F)
                    l_sFieldValue += charArray[i];
            }
            return l_sFieldValue;
        }


        /// <summary>
        /// Returns the decoded UTF-8 text when the input is a space-separated list of two-character
        /// hex tokens, and the input unchanged otherwise. Example: "48 69" gives "Hi", while "48 6"
        /// or "hello" come back as given. Input with no tokens, and any exception during checking
        /// or decoding, also return the original string.
        /// </summary>
        public static string TryToConvertHexToString(string hexString)
        {
            bool everyByteIsTwoChars = true;
            string plainText = hexString;
            try
            {
                string[] byteArray = plainText.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (byteArray.Length > 0)
                {
                    for (int c = 0; c < byteArray.Length; c++)
                    {
                        if (byteArray[c].Length != 2)
                        {
                            everyByteIsTwoChars = false;
                            break;
                        }
                        // Together with the length check, this accepts only tokens of exactly two
                        // hex digits; the regex is built again for each token.
                        Regex regex = new Regex(@"\A\b[0-9a-fA-F]+\b\Z");
                        if (!regex.IsMatch(byteArray[c]))
                        {
                            everyByteIsTwoChars = false;
                            break;
                        }
                    }
                    if (everyByteIsTwoChars)
                    {
                        // HexStringToByteArray strips the spaces again, so the tokens are decoded
                        // as one continuous run of hex.
                        plainText = ByteArrayToString(HexStringToByteArray(plainText));
                    }
                }
            }
            catch
            {
                plainText = hexString;
            }
            return plainText;
        }

        /// <summary>
        /// Membership test using ordinal, case-sensitive string equality; a null item matches a
        /// null entry.
        /// </summary>
        public static bool Exist(string[] coll, string item)
        {
            foreach (string s in coll)
            {
                if (item == s)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first address from GetIPs, or IPAddress.Any when nothing resolves. Callers
        /// must therefore compare the result against Any, because it is never null.
        /// </summary>
        public static IPAddress GetIP(string name)
        {
            IPAddress ip = IPAddress.Any;
            IPAddress[] ips = GetIPs(name);
            if (ips != null && ips.Length > 0)
            {
                ip = ips[0];
            }
            return ip;
        }

        /// <summary>
        /// True when the address equals an IPv4 unicast address on any interface of this host,
        /// loopback included; IPv6 addresses never match.
        /// </summary>
        public static bool IsLocalIP(IPAddress ipq)
        {
            foreach (NetworkInterface niface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ipaifo in niface.GetIPProperties().UnicastAddresses)
                {
                    if (ipaifo.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (ipaifo.Address.Equals(ipq))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        ///  Resolves a name to its first IPv4 address
        /// </summary>
        /// <param name="name">IP in string-form, or domain that resolves to one</param>
        /// <returns>IP address list the specified domain is mapped to - IPv4 only right now</returns>
        public static IPAddress[] GetIPs(string name)
        {
            IPAddress address = IPAddress.Any;
            // A literal address skips DNS and is returned exactly as parsed, IPv6 included.
            if (IPAddress.TryParse(name, out address))
            {
                return new IPAddress[] { address };
            }
            else
            {
                try
                {
                    List<IPAddress> list = new List<IPAddress>();
                    // DNS results are filtered to IPv4 and the loop stops at the first one, so the
                    // array holds zero or one address. An empty array means the name resolved but
                    // had no IPv4 address.
                    IPAddress[] addresses = Dns.GetHostEntry(name).AddressList;
                    foreach (IPAddress addressfound in addresses)
                    {
                        if (addressfound.AddressFamily == AddressFamily.InterNetwork)
                        {
                            list.Add(addressfound);
                            break;
                        }
                    }
                    return list.ToArray();
                }
                catch
                {
                    // Any lookup failure gives null, which GetIP treats the same as an empty
                    // result.
                    return null;
                }
            }            
        }

        /// <summary>
        /// Lists the names of non-loopback interfaces, adding a name once for each of its IPv4
        /// unicast addresses. An interface with two IPv4 addresses therefore appears twice, and one
        /// with no IPv4 address is absent.
        /// </summary>
        public static string[] GetNetworkCards()
        {
            List<string> cards = new List<string>();
            foreach (NetworkInterface niface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (niface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    foreach (UnicastIPAddressInformation ipaifo in niface.GetIPProperties().UnicastAddresses)
                    {
                        if (ipaifo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            cards.Add(niface.Name);
                        }
                    }
                }
            }
            return cards.ToArray();
        }

        /// <summary>
        /// Picks one interface name by priority, taking the first match in enumeration order at
        /// each level. The order is Ethernet with an IPv4 gateway, then wireless with an IPv4
        /// gateway, then Ethernet with any IPv4 address, then wireless with any IPv4 address.
        /// Returns an empty string when no interface qualifies.
        /// </summary>
        public static string GetMainNetworkCard()
        {
            // Looking for a physical network card with gateway defined
            foreach (NetworkInterface niface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (niface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    foreach (GatewayIPAddressInformation gaifo in niface.GetIPProperties().GatewayAddresses)
                    {
                        if (gaifo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return niface.Name;
                        }
                    }
                }
            }

            // Looking for a wireless network card with gateway defined
            foreach (NetworkInterface niface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (niface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    foreach (GatewayIPAddressInformation gaifo in niface.GetIPProperties().GatewayAddresses)
                    {
                        if (gaifo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return niface.Name;
                        }
                    }
                }
            }

            // Looking for a physical network card with no gateway
            foreach (NetworkInterface niface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (niface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    foreach (UnicastIPAddressInformation ipaifo in niface.GetIPProperties().UnicastAddresses)
                    {
                        if (ipaifo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return niface.Name;
                        }
                    }
                }
            }


            // Looking for some kind of wireless network card with no gateway
            foreach (NetworkInterface niface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (niface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    foreach (UnicastIPAddressInformation ipaifo in niface.GetIPProperties().UnicastAddresses)
                    {
                        if (ipaifo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return niface.Name;
                        }
                    }
                }
            }

            // No network card found
            return "";

        }

        /// <summary>
        /// Returns the first IPv4 unicast address of the non-loopback interface whose Name equals
        /// card exactly, or IPAddress.Any when there is no such interface.
        /// </summary>
        public static IPAddress GetIPFromNetworkCard(string card)
        {
            foreach (NetworkInterface niface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (niface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    foreach (UnicastIPAddressInformation ipaifo in niface.GetIPProperties().UnicastAddresses)
                    {
                        if (ipaifo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (card == niface.Name)
                            {
                                return ipaifo.Address;
                            }
                        }
                    }
                }
            }
            return IPAddress.Any;
        }

        /// <summary>
        /// Finds the card in the same way as GetIPFromNetworkCard and returns the mask of its first
        /// IPv4 address. IPAddress.None means the card was found but reported no mask;
        /// IPAddress.Any means no such card exists.
        /// </summary>
        public static IPAddress GetNetmaskFromNetworkCard(string card)
        {
            foreach (NetworkInterface niface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (niface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    foreach (UnicastIPAddressInformation ipaifo in niface.GetIPProperties().UnicastAddresses)
                    {
                        if (ipaifo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (card == niface.Name)
                            {
                                if (ipaifo.IPv4Mask != null)
                                {
                                    return ipaifo.IPv4Mask;
                                }
                                else
                                {
                                    return IPAddress.None;
                                }
                            }
                        }
                    }
                }
            }
            return IPAddress.Any;
        }



        public static IPAddress GetBroadcastFromNetworkCard(string card)
        {
            IPAddress broadcast = IPAddress.Broadcast;
            foreach (NetworkInterface niface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (niface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    foreach (UnicastIPAddressInformation ipaifo in niface.GetIPProperties().UnicastAddresses)
                    {
                        if (ipaifo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (card == niface.Name)
                            {
                                uint ip = BitConverter.ToUInt32(ipaifo.Address.GetAddressBytes(), 0);
                                IPAddress maskaddress = ipaifo.IPv4Mask;
                                if (maskaddress == null) maskaddress = IPAddress.None;
                                uint mask = BitConverter.ToUInt32(maskaddress.GetAddressBytes(), 0);
                                broadcast = new IPAddress((ip & mask) | ~mask);
                                return broadcast;
                            }
                        }
                    }
                }
            }
            return broadcast;
        }



        public static bool ValidateIp(string strIPAddressField)
        {
            Regex objRegEx = new Regex("^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$");

            if (!objRegEx.IsMatch(strIPAddressField))
            {
                return false;
            }
            return true;
        }

        public static uint parseIP(string IPNumber)
        {
            uint ipvalue = 0;
            string[] parsed = IPNumber.Split(new char[] { '.' });

            if (parsed.Length == 4)
            {
                ipvalue = (uint)Convert.ToInt32(parsed[0]) << 24;
                ipvalue += (uint)Convert.ToInt32(parsed[1]) << 16;
                ipvalue += (uint)Convert.ToInt32(parsed[2]) << 8;
                ipvalue += (uint)Convert.ToInt32(parsed[3]);
            }

            return ipvalue;
        }

        /// <summary>
        /// Encrypts with Rijndael, using the library defaults of CBC mode and PKCS7 padding, so the
        /// output is rounded up to the next whole 16-byte block. Closing the CryptoStream writes
        /// the final padded block, so it must happen before ToArray. Any exception, such as a key
        /// that is not 16, 24 or 32 bytes long, is swallowed and the method returns null.
        /// </summary>
        public static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
        {
            try
            {

                MemoryStream ms = new MemoryStream();

                Rijndael alg = Rijndael.Create();
                alg.Key = Key;
                alg.IV = IV;

                CryptoStream cs =
                    new CryptoStream(ms, alg.CreateEncryptor(),
                    CryptoStreamMode.Write);

                cs.Write(clearData, 0, clearData.Length);

                cs.Close();

                byte[] encryptedData = ms.ToArray();


                return encryptedData;
            }
            catch (Exception e)
            {
                string error;
                error = e.Message;
            }
            return null;
        }

        /// <summary>
        /// Encodes the text as UTF-16 (Encoding.Unicode), derives the key and IV from the password
        /// and returns the ciphertext as Base64. The first 32 derived bytes become the key and the
        /// next 16 the IV. Decrypt(string, string) must draw them in the same order to reverse the
        /// result.
        /// </summary>
        public static string Encrypt(string clearText, string Password)
        {
            byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);
            PasswordDeriveBytes pwbytes = new PasswordDeriveBytes(Password, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            return Convert.ToBase64String(Encrypt(clearBytes,
              pwbytes.GetBytes(32),
              pwbytes.GetBytes(16)));
        }

        /// <summary>
        /// Uses the same key and IV derivation as the string overload, but takes and returns raw
        /// bytes, and returns null when encryption fails.
        /// </summary>
        public static byte[] Encrypt(byte[] clearData, string Password)
        {
            PasswordDeriveBytes pwbytes = new PasswordDeriveBytes(Password, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            return Encrypt(clearData,
              pwbytes.GetBytes(32),
              pwbytes.GetBytes(16));
        }

        /// <summary>
        /// Mirror of the byte Encrypt. The decryptor strips the padding when the stream closes; a
        /// padding error raised there is caught and turned into null.
        /// </summary>
        public static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
        {
            try
            {
                MemoryStream ms = new MemoryStream();

                Rijndael alg = Rijndael.Create();
                alg.Key = Key;
                alg.IV = IV;

                CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);

                cs.Write(cipherData, 0, cipherData.Length);

                cs.Close();

                byte[] decryptedData = ms.ToArray();


                return decryptedData;
            }
            catch (Exception e)
            {
                string error;
                error = e.Message;
            }

            return null;
        }

        /// <summary>
        /// Reverses Encrypt(string, string): it decodes the Base64, derives the key and then the
        /// IV, decrypts, and reads the result as UTF-16. Empty input returns an empty string. Any
        /// failure, including bad Base64 or a null from the byte decryptor, also returns an empty
        /// string, so a failure looks the same as empty plaintext.
        /// </summary>
        public static string Decrypt(string cipherText, string Password)
        {
            try
            {
                if (cipherText == "")
                    return "";
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                PasswordDeriveBytes pwbytes = new PasswordDeriveBytes(Password, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                byte[] decryptedData = Decrypt(cipherBytes,
                         pwbytes.GetBytes(32), pwbytes.GetBytes(16));
                return System.Text.Encoding.Unicode.GetString(decryptedData);
            }
            catch (Exception e)
            {
                string error;
                error = e.Message;
            }

            return "";
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes of the text with DES and returns them in memory; nothing is
        /// written to disk. The ASCII bytes of sKey serve as both key and IV. DES needs exactly 8
        /// bytes, so sKey must be 8 characters long or setting Key throws.
        /// </summary>
        public static byte[] EncryptFile(string toencrypt, string sKey)
        {
            UTF8Encoding utf8encoder = new UTF8Encoding();
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            MemoryStream memStream = new MemoryStream();

            des.Key = System.Text.Encoding.ASCII.GetBytes(sKey);
            des.IV = System.Text.Encoding.ASCII.GetBytes(sKey);
            ICryptoTransform desencrypt = des.CreateEncryptor();

            CryptoStream cryptStream = new CryptoStream(memStream, desencrypt, CryptoStreamMode.Write);

            byte[] bytearrayinput = utf8encoder.GetBytes(toencrypt);
            cryptStream.Write(bytearrayinput, 0, bytearrayinput.Length);
            cryptStream.Close();

            return memStream.ToArray();
        }

        /// <summary>
        /// Opens the file and returns a reader that decrypts as it reads, under the same sKey rules
        /// as EncryptFile. Bytes from EncryptFile that were saved to a file read back as the
        /// original text. The caller owns the reader and must dispose it to close the file.
        /// </summary>
        public static StreamReader DecryptFile(string sInputFilename, string sKey)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            des.Key = System.Text.Encoding.ASCII.GetBytes(sKey);
            des.IV = System.Text.Encoding.ASCII.GetBytes(sKey);

            FileStream fileStreamLogin = new FileStream(sInputFilename, FileMode.Open, FileAccess.Read);

            ICryptoTransform desdecrypt = des.CreateDecryptor();

            return new StreamReader(new CryptoStream(fileStreamLogin, desdecrypt, CryptoStreamMode.Read));
        }


        /// <summary>
        /// Returns the index of the first occurrence of needle in haystack, or -1, by comparing at
        /// every start position. Example: needle {3, 4} in {1, 2, 3, 4} gives 2. An empty needle
        /// gives 0, and a needle longer than haystack gives -1 because limit is negative.
        /// </summary>
        public static int SearchBytes(byte[] haystack, byte[] needle)
        {
            int len = needle.Length;
            int limit = haystack.Length - len;
            for (int i = 0; i <= limit; i++)
            {
                int k = 0;
                for (; k < len; k++)
                {
                    if (needle[k] != haystack[i + k]) break;
                }
                if (k == len) return i;
            }
            return -1;
        }
    }
}
