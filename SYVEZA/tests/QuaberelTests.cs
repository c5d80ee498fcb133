using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using QUABEREL;
using SYVEZA;
using Xunit;

namespace SYVEZA.Tests
{
    public class QuaberelTests
    {
        [Fact]
        public void ArgumentsTakeEveryFormAndKeepTheFirstValue()
        {
            // covers each form: a value after = or : in the same argument, quotes stripped; /f and
            // -path taking the next argument, even one with a colon; -flag and the final /last,
            // with none, reading "true"; the second -a being ignored; and stray, which follows an
            // inline value, not becoming a key
            Arguments args = new Arguments(new string[] { "-a=b", "--c:\"d e\"", "/f", "'g'", "-flag", "-a=second", "stray", "-path", "C:\\dir", "/last" });

            Assert.Equal("b", args["a"]);
            Assert.Equal("d e", args["c"]);
            Assert.Equal("g", args["f"]);
            Assert.Equal("true", args["flag"]);
            Assert.Equal("C:\\dir", args["path"]);
            Assert.Equal("true", args["last"]);
            Assert.Null(args["stray"]);
        }

        [Fact]
        public void IPRangesSkipBadEntriesAndFilterKeepsEachAddressOnce()
        {
            Functions.UIntIPRange[] ranges = Functions.IPRange(new string[] {
                "10.0.0.1-10.0.0.5", "10.0.1.1:10.0.1.3", "10.2.3.255", "10.4.255.255", "10.255.255.255",
                "192.168.1.7", "bogus", "10.0.0.9-10.0.0.1", "10.0.0.1-x" });

            string[] shown = ranges.Select(r => Functions.UInt32ToIP(r.start) + "-" + Functions.UInt32ToIP(r.stop)).ToArray();
            Assert.Equal(new string[] {
                "10.0.0.1-10.0.0.5", "10.0.1.1-10.0.1.3", "10.2.3.0-10.2.3.254", "10.4.0.0-10.4.255.254",
                "10.0.0.0-10.255.255.254", "192.168.1.7-192.168.1.7" }, shown);
            Assert.Null(Functions.IPRange(null));

            IPAddress[] ips = new IPAddress[] { IPAddress.Parse("10.0.0.3"), IPAddress.Parse("11.0.0.1"), IPAddress.Parse("10.0.0.3"), IPAddress.Parse("192.168.1.7") };
            Assert.Equal(new string[] { "10.0.0.3", "192.168.1.7" }, Functions.FilterIPInRanges(ips, ranges).Select(ip => ip.ToString()).ToArray());
            Assert.Null(Functions.FilterIPInRanges(null, ranges));

            Assert.Equal(0x0A000102u, Functions.IPtoUInt32(IPAddress.Parse("10.0.1.2")));
            Assert.Equal(0x0A000102u, Functions.parseIP("10.0.1.2"));
            Assert.Equal(0u, Functions.parseIP("10.0.1"));
            Assert.True(Functions.ValidateIp("192.168.0.255"));
            Assert.False(Functions.ValidateIp("0.1.2.3"));
            Assert.False(Functions.ValidateIp("10.0.0.256"));
        }

        [Fact]
        public void NamesResolveAndLocalAddressesAreKnown()
        {
            Assert.Equal(IPAddress.Loopback, Functions.GetIP("localhost"));
            Assert.Equal(new IPAddress[] { IPAddress.Parse("203.0.113.9") }, Functions.GetIPs("203.0.113.9"));
            // an unresolvable name gives Any from GetIP but null from GetIPs
            Assert.Equal(IPAddress.Any, Functions.GetIP("no-such-host.invalid"));
            Assert.Null(Functions.GetIPs("no-such-host.invalid"));

            Assert.True(Functions.IsLocalIP(IPAddress.Loopback));
            // qc0's own address counts as local but its neighbour on the same subnet does not
            Assert.True(Functions.IsLocalIP(IPAddress.Parse("192.0.2.1")));
            Assert.False(Functions.IsLocalIP(IPAddress.Parse("192.0.2.2")));
        }

        [Fact]
        public void NetworkCardsShowTheTestVeth()
        {
            Assert.Contains("qc0", Functions.GetNetworkCards());
            Assert.DoesNotContain("lo", Functions.GetNetworkCards());
            Assert.Equal("qc0", Functions.GetMainNetworkCard());
            Assert.Equal(IPAddress.Parse("192.0.2.1"), Functions.GetIPFromNetworkCard("qc0"));
            Assert.Equal(IPAddress.Parse("255.255.255.0"), Functions.GetNetmaskFromNetworkCard("qc0"));
            Assert.Equal(IPAddress.Parse("192.0.2.255"), Functions.GetBroadcastFromNetworkCard("qc0"));

            Assert.Equal(IPAddress.Any, Functions.GetIPFromNetworkCard("nocard"));
            Assert.Equal(IPAddress.Any, Functions.GetNetmaskFromNetworkCard("nocard"));
            Assert.Equal(IPAddress.Broadcast, Functions.GetBroadcastFromNetworkCard("nocard"));
        }

        private enum Colour
        {
            [OldStringValue("rouge")] Red,
            [OldStringValue("vert")] Green,
            Blue
        }

        [Fact]
        public void BytesAndStringsConvert()
        {
            Assert.Equal("h\u00e9", Functions.ByteArrayToString(Functions.StringToByteArray("h\u00e9")));
            Assert.Equal(string.Empty, Functions.ByteArrayToString(null));
            Assert.Empty(Functions.StringToByteArray(""));

            // spaces separate the pairs and the unpaired trailing digit of "105" is dropped,
            // giving three bytes
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x10 }, Functions.HexStringToByteArray("0a ff 105"));
            // empty input gives null by default and an empty result when the last argument is
            // false
            Assert.Null(Functions.HexStringToByteArray(""));
            Assert.Empty(Functions.HexStringToByteArray("", false));
            Assert.Equal("0A-FF-10", Functions.ByteArrayToHexString(new byte[] { 0x0A, 0xFF, 0x10 }, "-"));
            Assert.Null(Functions.ByteArrayToHexString(new byte[0]));
            Assert.Equal(string.Empty, Functions.ByteArrayToHexString(null, " ", false));

            // only printable ASCII passes, space through ~ as here, while 0x7F and null fail
            Assert.True(Functions.ByteArrayIsStringeable(Encoding.ASCII.GetBytes("ok ~")));
            Assert.False(Functions.ByteArrayIsStringeable(new byte[] { 0x41, 0x7F }));
            Assert.False(Functions.ByteArrayIsStringeable(null));
            Assert.Equal("ab c", Functions.RemoveControlCharacters("a\tb\r\n c\0"));

            // the hex turns into text only when every token is a valid two-digit pair; "6" and
            // "zz" leave the input as it was
            Assert.Equal("Hi!", Functions.TryToConvertHexToString("48 69 21"));
            Assert.Equal("48 6 21", Functions.TryToConvertHexToString("48 6 21"));
            Assert.Equal("zz 69", Functions.TryToConvertHexToString("zz 69"));

            Assert.True(Functions.Exist(new string[] { "a", "b" }, "b"));
            Assert.False(Functions.Exist(new string[] { "a", "b" }, "c"));
            Assert.Equal(2, Functions.SearchBytes(new byte[] { 1, 2, 3, 4, 3, 4 }, new byte[] { 3, 4 }));
            Assert.Equal(-1, Functions.SearchBytes(new byte[] { 1, 2, 3 }, new byte[] { 3, 4 }));
            Assert.Equal(Colour.Green, Functions.ParseEnum<Colour>("green"));
        }

        [Fact]
        public void EncryptionRoundTripsAndAWrongPasswordGivesEmpty()
        {
            string cipher = Functions.Encrypt("secret text", "pass word");
            Assert.NotEqual("secret text", cipher);
            Assert.Equal("secret text", Functions.Decrypt(cipher, "pass word"));
            // a wrong password or an empty cipher gives an empty string instead of throwing
            Assert.Equal("", Functions.Decrypt(cipher, "other"));
            Assert.Equal("", Functions.Decrypt("", "pass word"));

            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, Functions.EncryptFile("line one\nligne d\u00e9ux", "8charkey"));
                Assert.DoesNotContain("line", File.ReadAllText(file));
                using (StreamReader reader = Functions.DecryptFile(file, "8charkey"))
                {
                    Assert.Equal("line one\nligne d\u00e9ux", reader.ReadToEnd());
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CRCCalcGivesTheCheckValue()
        {
            // starting from all ones and inverting at the end, the nine ASCII digits must give
            // 0xCBF43926, the standard CRC-32 check value
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.ASCII.GetBytes("123456789"))
            {
                crc = Functions.CRCCalc(crc, b);
            }
            Assert.Equal(0xCBF43926u, crc ^ 0xFFFFFFFF);
        }

        [Fact]
        public void OldStringValuesTranslateToEnumNames()
        {
            Assert.Equal("Green", OldStringEnum.TranslateOldStringValue<Colour>("vert"));
            Assert.Equal("", OldStringEnum.TranslateOldStringValue<Colour>("bleu"));
            Assert.Equal("rouge", OldStringEnum.GetOldStringValue(Colour.Red));
            Assert.Null(OldStringEnum.GetOldStringValue(Colour.Blue));
        }

        [Fact]
        public void ExtraInfoIsIndexedByFirstByte()
        {
            // each array lands in a 256-slot table at the index of its first byte; null and empty
            // entries are skipped and the later {7, 3} replaces {7, 1}
            byte[][] infos = Tool.ExtractExtraInfo(new byte[][] { new byte[] { 7, 1 }, null, new byte[0], new byte[] { 200, 2 }, new byte[] { 7, 3 } });

            Assert.Equal(256, infos.Length);
            Assert.Equal(new byte[] { 7, 3 }, infos[7]);
            Assert.Equal(new byte[] { 200, 2 }, infos[200]);
            Assert.Null(infos[0]);
        }
    }
}
