// A plain stand-in for the firmware of the ESP8266-based boards, not the firmware: each Board
// simulates one board on its own loopback address and speaks the QuickConfig protocol as SYVEZA's
// QC sends and expects it. Device.exe ADDRESS... runs one board per address until it is stopped.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Device
{
    public class Board : IDisposable
    {
        public const int Port = 10162;

        public IPAddress Address;
        public String ModelName = "ESP8266";
        public byte Version = 3;
        public String Built = "Dec 14 2026 12:00:00";
        public Byte[] Serial;
        public uint Challenge;
        public uint ChallengeKey;
        public DateTime Started = DateTime.Now;
        public String Password = "";
        public String Name;
        public String Server = "";
        public String Backup = "";
        public String Puk = "";
        public String Instance = "";
        public String AgentId = "";
        public String Config = "ssid=syveza;mode=sta";
        public String Dyn = "";
        public bool Led;

        public int Searches;
        public int Acks;
        public EndPoint Searcher;

        private static Random random = new Random();
        private Socket listen;
        private Socket own;

        public Board(IPAddress address)
        {
            Address = address;
            Serial = new Byte[] { 0x5C, 0xCF, 0x7F, 0x00, 0x10, address.GetAddressBytes()[3] };
            Name = "board-" + address.GetAddressBytes()[3];
            lock (random)
            {
                Challenge = (uint)random.Next() ^ ((uint)random.Next() << 1);
                ChallengeKey = (uint)random.Next();
            }

            listen = Open(new IPEndPoint(IPAddress.Any, Port));
            own = Open(new IPEndPoint(address, Port));
        }

        private Socket Open(IPEndPoint local)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            s.Bind(local);
            Thread t = new Thread(() => Receive(s));
            t.IsBackground = true;
            t.Start();
            return s;
        }

        public void Dispose()
        {
            listen.Close();
            own.Close();
        }

        private void Receive(Socket s)
        {
            Byte[] packet = new Byte[4096];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = s.ReceiveFrom(packet, ref from);
                }
                catch (Exception)
                {
                    return;
                }
                lock (this)
                {
                    try
                    {
                        Handle(packet, length, from);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(Address + " error: " + e.Message);
                    }
                }
            }
        }

        public static uint ServerChallenge(uint challenge)
        {
            const uint key = 2550049738;
            uint ret = challenge & key;
            ret *= key;
            ret += challenge;
            ret *= 2560050525;
            return ret;
        }

        private static String Text(Byte[] packet, int position, int width)
        {
            String text = Encoding.ASCII.GetString(packet, position, width);
            return text.IndexOf('\0') >= 0 ? text.Substring(0, text.IndexOf('\0')) : text;
        }

        private static void Put(Byte[] packet, ref int position, String text, int width)
        {
            Encoding.ASCII.GetBytes((text + new String('\0', width)).Substring(0, width), 0, width, packet, position);
            position += width;
        }

        public void SendInfo(EndPoint to)
        {
            Byte[] info = new Byte[254];
            info[0] = 0xFF;
            info[1] = 0x13;
            int position = 2;
            Put(info, ref position, ModelName, 10);
            info[position++] = Version;
            Put(info, ref position, Built, 20);
            Serial.CopyTo(info, position);
            position += 6;
            BitConverter.GetBytes(Challenge).CopyTo(info, position);
            BitConverter.GetBytes(ChallengeKey).CopyTo(info, position + 4);
            BitConverter.GetBytes((uint)(DateTime.Now - Started).TotalMilliseconds).CopyTo(info, position + 8);
            position += 12;
            info[position++] = (byte)(Password.Length > 0 ? 1 : 0);
            Put(info, ref position, Name, 14);
            Put(info, ref position, Server, 48);
            Put(info, ref position, Backup, 48);
            Put(info, ref position, Puk, 8);
            Put(info, ref position, Instance, 48);
            Put(info, ref position, AgentId, 36);
            own.SendTo(info, position, SocketFlags.None, to);
        }

        private void Handle(Byte[] packet, int length, EndPoint from)
        {
            if (length < 2 || packet[0] != 0xFF) return;
            byte verb = packet[1];
            if (verb == 0x10)
            {
                Searches++;
                Searcher = from;
                SendInfo(from);
                return;
            }
            if (verb == 0x11)
            {
                Acks++;
                return;
            }
            if (length < 6) return;
            bool challenged = BitConverter.ToUInt32(packet, 2) == ServerChallenge(Challenge);
            if (verb == 0x12)
            {
                if (challenged && length >= 7) Led = packet[6] != 0;
                Console.WriteLine(Address + " ident " + (challenged ? "LED " + (Led ? "on" : "off") : "refused"));
                return;
            }
            if (length < 10) return;

            // commands with a password carry it first, after the task id
            int[] fields = { 0x20, 0, 0x22, 0, 0x23, 10, 0x25, 10, 0x15, 20, 0x14, 198, 0xFE, 22, 0xFF, 10 };
            int needed = -1;
            for (int i = 0; i < fields.Length; i += 2) if (fields[i] == verb) needed = 10 + fields[i + 1];
            if (needed < 0) return;

            bool done = challenged && length >= needed && (needed == 10 || Text(packet, 10, 10) == Password);
            String answer = "";
            switch (verb)
            {
                case 0x20: answer = Config; break;
                case 0x22: answer = Dyn; break;
                case 0x23:
                    if (done) Config = Encoding.ASCII.GetString(packet, 20, length - 20);
                    answer = Config;
                    break;
                case 0x25:
                    if (done) Dyn = Encoding.ASCII.GetString(packet, 20, length - 20);
                    answer = Dyn;
                    break;
                case 0x15:
                    if (done) Password = Text(packet, 20, 10);
                    break;
                case 0x14:
                    if (done)
                    {
                        Server = Text(packet, 20, 48);
                        Backup = Text(packet, 68, 48);
                        Puk = Text(packet, 116, 8);
                        Instance = Text(packet, 124, 48);
                        AgentId = Text(packet, 172, 36);
                    }
                    break;
                case 0xFE:
                    done = done && BitConverter.ToString(packet, 20, 6) == BitConverter.ToString(Serial);
                    if (done) Array.Copy(packet, 26, Serial, 0, 6);
                    break;
                case 0xFF:
                    if (done) Started = DateTime.Now;
                    break;
            }
            if (!done) answer = "";

            Byte[] reply = new Byte[6 + answer.Length];
            reply[0] = 0xFF;
            reply[1] = (byte)(done ? 1 : 0);
            Array.Copy(packet, 6, reply, 2, 4);
            Encoding.ASCII.GetBytes(answer, 0, answer.Length, reply, 6);
            own.SendTo(reply, reply.Length, SocketFlags.None, from);
            Console.WriteLine(Address + " command 0x" + verb.ToString("X2") + (done ? " done" : " refused"));
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Device.exe ADDRESS... (loopback addresses such as 127.0.0.2)");
                return;
            }
            foreach (String address in args)
            {
                Board board = new Board(IPAddress.Parse(address));
                Console.WriteLine(address + " board " + board.ModelName + "_" + board.Version + " serial " + BitConverter.ToString(board.Serial).Replace("-", ""));
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
