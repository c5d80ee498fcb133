/*
 * Discovers configurable devices on the local IPv4 networks over UDP and sends them commands. Once
 * a second, a two-byte search packet goes to the broadcast address of every IPv4 interface, on two
 * ports. Devices answer with a fixed 254-byte board-info packet. The receive callback parses it
 * into a record per address, replies with either an acknowledgement or an LED identify request,
 * and raises the added, changed or serial-changed event. The same timer drops records that have
 * not been refreshed for three seconds and raises the removed event. Each command method looks up
 * the record, builds a request in a shared buffer, sends it from a temporary socket and waits up
 * to two seconds for a reply that echoes its task id.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;

namespace SYVEZA
{
    public class QC
    {
        /// <summary>
        /// Equals the largest UDP payload that fits in one IPv4 datagram: 65535 minus 8 bytes of
        /// UDP header and 20 of IP header. Any datagram therefore fits whole in either buffer.
        /// </summary>
        private const Int32 BUFFER_SIZE = 65507;

	    /// <summary>
	    /// Fires OnTimedEvent once a second for the discovery broadcasts and the expiry of silent
	    /// devices; QC_Unload disables it and sets it to null.
	    /// </summary>
	    private System.Timers.Timer timeout1s = null;
        
        /// <summary>
        /// Long-lived discovery socket. It sends the searches, receives every board-info answer and
        /// sends the acknowledgement or identify reply. QC_Unload sets it to null, and the receive
        /// callback checks for that before doing anything else.
        /// </summary>
        private Socket sock = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, ProtocolType.Udp);
        /// <summary>
        /// Outgoing request buffer shared by all command methods. Each method writes from index 0
        /// and sends only the prefix it filled, so bytes left past that length by an earlier
        /// request are never sent.
        /// </summary>
        private Byte[] buffer = new Byte[BUFFER_SIZE];
        /// <summary>
        /// Receive buffer for the discovery socket. The callback also builds its 2- or 7-byte reply
        /// in it, after parsing, and then reuses it for the next receive.
        /// </summary>
        private Byte[] recvbuffer = new Byte[BUFFER_SIZE];
        /// <summary>
        /// Sender endpoint that EndReceiveFrom fills in; the callback reads it as the device's
        /// address straight after each receive.
        /// </summary>
        private EndPoint ep = new IPEndPoint(IPAddress.Any, 0);

        /// <summary>
        /// Each event starts with an empty handler, so raising it with no subscribers never meets a
        /// null delegate. Handlers run on the timer thread or the socket callback thread, not on
        /// the caller's thread.
        /// </summary>
        public event evtDeviceAdded DeviceAdded = (IPAddress ip) => { };
        public event evtDeviceRemoved DeviceRemoved = (IPAddress ip) => { };
        public event evtDeviceChanged DeviceChanged = (IPAddress ip) => { };
        public event evtDeviceSerialChanged DeviceSerialChanged = (IPAddress ip, String oldserial, String newserial) => { };

        /// <summary>
        /// State kept for one discovered device, stored in database under the device's IP address.
        /// </summary>
        private class QCData
        {
            public IPEndPoint ipendpoint;
            public String modelname;
            public byte version;
            /// <summary>
            /// challenge, challengekey and serverchallenge are fixed by the first board-info
            /// packet. serverchallenge is then written at offset 2 of every request sent to this
            /// device.
            /// </summary>
            public uint challenge;
            public uint challengekey;
            public uint serverchallenge;
            /// <summary>
            /// When true, each further board-info packet from the device is answered with an
            /// identify request carrying LED value 1, instead of the plain acknowledgement. Ident
            /// sets or clears it; IdentOnce clears it.
            /// </summary>
            public bool detect;

            public String fullmodel;
            /// <summary>
            /// The six serial bytes as 12 uppercase hex digits with no separator, as produced by
            /// ByteArrayToHexString.
            /// </summary>
            public String serial;
            public String built;

            public bool passwordprotected;
            public String name;
            public String server;
            public String backup;
            public String agentid;
            public String puk;
            public String instance;
            /// <summary>
            /// Uptime text such as "45s" or "3d", built from the millisecond counter in the
            /// board-info packet.
            /// </summary>
            public String running;

            /// <summary>
            /// DateTime.Now ticks of the last board-info packet; OnTimedEvent drops the record once
            /// this is three or more seconds old. timeout holds the age, in whole seconds, found at
            /// the last check.
            /// </summary>
            public long lastticks;
            public long timeout;
        }
        /// <summary>
        /// All devices currently seen, keyed by IP address. It is a concurrent dictionary because
        /// the timer thread, the receive callback and callers all read and change it at the same
        /// time.
        /// </summary>
        private ConcurrentDictionary<IPAddress, QCData> database = new ConcurrentDictionary<IPAddress, QCData>();

        /// <summary>
        /// Maps '0'-'9' (codes 48-57) to 0-9 by subtracting 48, and 'A'-'F' (codes 65-70) to 10-15
        /// by subtracting 55. It expects uppercase, which HexStringToByteArray provides.
        /// </summary>
        private static int QuickGetHexVal(char hex)
        {
            return hex - (hex < 58 ? 48 : 55);
        }
        /// <summary>
        /// Turns a hex string into bytes, two digits per byte. Null or empty input gives null when
        /// forwardnull is set, otherwise an empty array. Spaces are removed and letters uppercased
        /// first, so "0a 1F" becomes "0A1F" and then {0x0A, 0x1F}.
        /// </summary>
        public static Byte[] HexStringToByteArray(string hex, bool forwardnull = true)
        {
            if (string.IsNullOrEmpty(hex))
            {
                if (forwardnull) return null;
                return new Byte[0];
            }
            else
            {
                hex = hex.Replace(" ", "");
                hex = hex.ToUpper();

                // An odd count loses its last digit: "ABC" is read as "AB", giving the single byte
                // 0xAB.
                if (hex.Length % 2 == 1)
                {
                    //exception: the binary string has odd number of characters
                    hex = hex.Remove(hex.Length - 1);
                }
                byte[] arr = new byte[hex.Length >> 1];

                for (int i = 0; i < hex.Length >> 1; ++i)
                {
                    // Byte i takes its high nibble from digit 2i and its low nibble from digit
                    // 2i+1.
                    arr[i] = (byte)((QuickGetHexVal(hex[i << 1]) << 4) + QuickGetHexVal(hex[(i << 1) + 1]));
                }
                return arr;
            }
        }
        /// <summary>
        /// Writes each byte as two uppercase hex digits, with the separator between bytes but not
        /// after the last one. {0x0A, 0xFF} gives "0A FF", or "0AFF" with an empty separator. Null
        /// or empty input gives null when forwardnull is set, otherwise String.Empty.
        /// </summary>
        public static String ByteArrayToHexString(Byte[] bytes, String space = " ", bool forwardnull = true)
        {
            if (bytes == null || bytes.Length <= 0)
            {
                if (forwardnull) return null;
                return String.Empty;
            }
            else
            {
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; ++i)
                {
                    int val = bytes[i] & 0xff;
                    // Values below 16 get a leading zero so that every byte takes exactly two
                    // characters: 0x0A becomes "0A", not "A".
                    if (val < 16) builder.Append('0');
                    builder.Append(Convert.ToString(val, 16).ToUpper());
                    if (i < bytes.Length - 1) builder.Append(space);
                }
                return builder.ToString();
            }
        }

        //========================================================================

        public QC()
        {
            // On Windows NT the socket gets an IO control call before binding; other platforms
            // skip this step.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                sock.IOControl(-1744830452, new Byte[] { 0 }, new Byte[] { 0 });

            // Broadcast must be enabled here, or the SendTo calls to subnet broadcast addresses in
            // OnTimedEvent would be refused.
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            // Binds on all interfaces to a port chosen by the system; answers to the searches sent
            // from this socket arrive on that port.
            sock.Bind(new IPEndPoint(IPAddress.Any, 0));

            // Receiving starts before the timer is enabled, so answers to the very first search
            // are not missed. Each callback re-arms the next receive itself.
            sock.BeginReceiveFrom(recvbuffer, 0, BUFFER_SIZE, SocketFlags.None, ref ep, new AsyncCallback(AsyncReceiveFromCallback), null);

            // With AutoReset set, Elapsed is raised every 1000 ms on a thread-pool thread until
            // QC_Unload disables the timer.
            timeout1s = new System.Timers.Timer(1000);
            timeout1s.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            timeout1s.AutoReset = true;
            timeout1s.Enabled = true;
        }

        /// <summary>
        /// Closes the discovery socket and stops the timer. Each step swallows its own exceptions,
        /// so a failure in one does not skip the other. Once the socket is closed, a pending
        /// receive ends with ObjectDisposedException, or finds sock null, and is not re-armed.
        /// </summary>
        public void QC_Unload()
        {
            try
            {
                if (sock != null)
                {
                    sock.Close();
                    sock = null;
                }
            }
            catch { }
            try
            {
                if (timeout1s != null)
                {
                    timeout1s.Enabled = false;
                    timeout1s.Elapsed -= new ElapsedEventHandler(OnTimedEvent);
                    timeout1s.Dispose();
                    timeout1s = null;
                }
            }
            catch { }
        }
        /// <summary>
        /// Runs every second: it broadcasts a search on each IPv4 interface, then ages the known
        /// devices.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // The search request is just the 0xFF lead byte and one verb byte.
            Byte[] search = new Byte[] { 0xFF, 0x10 }; // Search

            NetworkInterface[] AllNics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface nic in AllNics)
            {
                IPInterfaceProperties prop = nic.GetIPProperties();
                foreach (UnicastIPAddressInformation ip in prop.UnicastAddresses)
                {
                    // A broadcast address can only be built from an IPv4 address with a known
                    // mask; IPv6 entries and entries without a mask are skipped.
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ip.IPv4Mask != null)
                    {
                        IPAddress broadcastip = new IPAddress(BitConverter.GetBytes(
                            ((BitConverter.ToUInt32(ip.Address.GetAddressBytes(), 0) & BitConverter.ToUInt32(ip.IPv4Mask.GetAddressBytes(), 0)) | (~BitConverter.ToUInt32(ip.IPv4Mask.GetAddressBytes(), 0)))
                            )
                            );
                        // Each subnet gets the search on both configuration ports.
                        sock.SendTo(search, 2, SocketFlags.None, new IPEndPoint(broadcastip, AllModelConfig.ConfigPort1));
                        sock.SendTo(search, 2, SocketFlags.None, new IPEndPoint(broadcastip, AllModelConfig.ConfigPort2));
                    }
                }
            }

            long ticks;
            try
            {
                foreach (QCData data in database.Values)
                {
                    // Age in whole seconds, since a tick is 100 ns (10,000,000 ticks per second).
                    // A device that answers every second stays at 0 or 1.
                    ticks = (DateTime.Now.Ticks - data.lastticks) / 10000000;
                    if (ticks < 3)
                    {
                        data.timeout = ticks;
                    }
                    else
                    {
                        // The removed event is raised before the record is deleted, so handlers
                        // can still query the Info methods for that address.
                        DeviceRemoved(data.ipendpoint.Address);
                        database.TryRemove(data.ipendpoint.Address, out _);
                        // The loop stops after one removal, so when several devices go silent
                        // together they are dropped one per timer tick.
                        break;
                    }
                }
            }
            catch { }
        }
        
        public delegate void DelegateFormAsyncReceiveFromCallback(IAsyncResult ar);
        /// <summary>
        /// Handles each datagram that arrives on the discovery socket. Only a 254-byte board-info
        /// packet starting with 0xFF is acted on; everything else is ignored. The receive is
        /// re-armed at the end in every case except a closed socket.
        /// </summary>
        private void AsyncReceiveFromCallback(IAsyncResult ar)
        {
            Byte[] buffer = recvbuffer; // the receive has its own buffer, apart from the one the commands build in
            // Reads sock once, so a QC_Unload on another thread cannot turn it null partway
            // through the callback. A null here means the object was unloaded, and the callback
            // ends without re-arming.
            Socket current = sock;
            if (current == null) return;

            int Recv;
            try
            {
                // EndReceiveFrom also overwrites ep with the sender, which is read below as the
                // device address.
                Recv = current.EndReceiveFrom(ar, ref ep);
            }
            catch (ObjectDisposedException)
            {
                return;
            }


            // Datagrams shorter than 2 bytes, or not starting with 0xFF, are skipped but still
            // re-arm the receive.
            if (Recv >= 2 && buffer[0] == 0xFF)
            {
	            // The second byte is the verb; any verb other than QC_BoardInfo falls to default
	            // and is dropped.
	            QuickConfigVerb nVerb = (QuickConfigVerb)buffer[1];
                IPEndPoint ipep = (IPEndPoint)ep;
                switch (nVerb)
                {
                    case QuickConfigVerb.QC_BoardInfo:
                        // The packet must be exactly 254 bytes: 2 header bytes plus the fields
                        // read below, in this order and at these sizes. Any other length is
                        // ignored.
                        if (Recv == (10 + 1 + 20 + 6 + 4 + 4 + 4 + 1 + 14 + 48 + 48 + 8 + 48 + 36 + 2))
                        {
                            // Field offsets: model 2, version 12, built 13, serial 33, challenge
                            // 39, key 43, running 47, password flag 51, name 52, server 66, backup
                            // 114, PUK 162, instance 170, agent id 218, ending at 254.
                            int position = 2;

                            String modelname = Encoding.ASCII.GetString(buffer, position, 10);
                            // Text fields are fixed-width and padded with NULs. The text is cut at
                            // the first NUL, so "ABC" followed by NULs becomes "ABC"; a field with
                            // no NUL keeps its full width.
                            if (modelname.IndexOf('\0', 0) >= 0) modelname = modelname.Substring(0, modelname.IndexOf('\0', 0));
                            position += 10;

                            byte version = buffer[position];
                            position += 1;

                            String built = Encoding.ASCII.GetString(buffer, position, 20);
                            if (built.IndexOf('\0', 0) >= 0) built = built.Substring(0, built.IndexOf('\0', 0));
                            position += 20;

                            // The six serial bytes are kept raw here and turned into hex text only
                            // after the record has been updated.
                            byte[] serial = new byte[6];
                            Array.Copy(buffer, position, serial, 0, 6);
                            position += 6;

                            // Integers are read in the machine's byte order by BitConverter.
                            uint challenge = BitConverter.ToUInt32(buffer, position);
                            position += 4;

                            uint challengekey = BitConverter.ToUInt32(buffer, position);
                            position += 4;

                            uint running = BitConverter.ToUInt32(buffer, position);
                            position += 4;

                            byte passwordprotected = buffer[position];
                            position += 1;

                            String name = Encoding.ASCII.GetString(buffer, position, 14);
                            if (name.IndexOf('\0', 0) >= 0) name = name.Substring(0, name.IndexOf('\0', 0));
                            position += 14;

                            String server = Encoding.ASCII.GetString(buffer, position, 48);
                            if (server.IndexOf('\0', 0) >= 0) server = server.Substring(0, server.IndexOf('\0', 0));
                            position += 48;

                            String backup = Encoding.ASCII.GetString(buffer, position, 48);
                            if (backup.IndexOf('\0', 0) >= 0) backup = backup.Substring(0, backup.IndexOf('\0', 0));
                            position += 48;

                            String puk = Encoding.ASCII.GetString(buffer, position, 8);
                            if (puk.IndexOf('\0', 0) >= 0) puk = puk.Substring(0, puk.IndexOf('\0', 0));
                            position += 8;

                            String instance = Encoding.ASCII.GetString(buffer, position, 48);
                            if (instance.IndexOf('\0', 0) >= 0) instance = instance.Substring(0, instance.IndexOf('\0', 0));
                            position += 48;

                            String agentid = Encoding.ASCII.GetString(buffer, position, 36);
                            if (agentid.IndexOf('\0', 0) >= 0) agentid = agentid.Substring(0, agentid.IndexOf('\0', 0));
                            position += 36;

                            bool isnew = false;
                            QCData data;
                            // The first packet from an address creates the record and fixes the
                            // identity fields and serverchallenge. Later packets keep those values
                            // and refresh only the fields below.
                            if (!database.TryGetValue(ipep.Address, out data))
                            {
                                data = new QCData();
                                data.ipendpoint = ipep;
                                data.modelname = modelname;
                                data.version = version;
                                data.challenge = challenge;
                                data.challengekey = challengekey;
                                // The derived challenge is computed once here and reused in every
                                // request sent to this device.
                                data.serverchallenge = CalcChallenge(data.modelname, data.version, data.challenge, data.challengekey);
                                // Model text and version joined by an underscore: model X with
                                // version 3 gives "X_3".
                                data.fullmodel = modelname + "_" + version.ToString();
                                data.built = built;

                                database.TryAdd(data.ipendpoint.Address, data);

                                isnew = true;
                            }

                            data.passwordprotected = passwordprotected != 0;
                            data.name = name;
                            data.agentid = agentid;
                            data.puk = puk;
                            data.instance = instance;
                            data.server = server;
                            data.backup = backup;
                            // running is the device's uptime in milliseconds, shown in the largest
                            // unit that fits and truncated: 45,000 gives "45s" and 150,000 gives
                            // "2m". The hour branch covers values below 216,000,000 ms (60 hours),
                            // so 7,200,000 gives "2h". Above that, days are used: 360,000,000
                            // gives "4d".
                            if (running < 60000)
                            {
                                var s = running / 1000;
                                data.running = s.ToString() + "s";
                            }
                            else if (running < 60000 * 60)
                            {
                                var s = running / 60000;
                                data.running = s.ToString() + "m";
                            }
                            else if (running < 60000 * 60 * 60)
                            {
                                var s = running / (60000 * 60);
                                data.running = s.ToString() + "h";
                            }
                            else
                            {
                                var s = running / (60000 * 60 * 24);
                                data.running = s.ToString() + "d";
                            }


                            // Refreshes the time that OnTimedEvent measures the device's age
                            // against.
                            data.lastticks = DateTime.Now.Ticks;
                            String newserial = ByteArrayToHexString(serial, "", false);
                            // The serial event fires only for a known device whose serial text has
                            // changed. It fires before the new value is stored, so handlers
                            // receive both values. A new device simply takes its serial.
                            if (!isnew && data.serial != newserial) DeviceSerialChanged(data.ipendpoint.Address, data.serial, newserial);
                            data.serial = newserial;


                            // While detect is on, each announcement is answered with a 7-byte
                            // identify request: the header, serverchallenge at bytes 2 to 5 and
                            // LED value 1 at byte 6, so the device keeps its LED lit.
                            if (data.detect)
                            {
                                // The reply overwrites the front of the receive buffer. This is
                                // fine because the packet has already been parsed and the buffer
                                // is re-armed only after the send.
                                buffer[0] = 0xFF;
                                buffer[1] = (byte)(QuickConfigVerb.QC_ClientIdent);

                                BitConverter.GetBytes(data.serverchallenge).CopyTo(buffer, 2);

                                buffer[6] = 0x1;	// SEG7 LED

                                try
                                {
                                    // Sent to the endpoint stored from the first packet; if the
                                    // socket has been closed, the send is just skipped.
                                    current.SendTo(buffer, 7, SocketFlags.None, data.ipendpoint);
                                }
                                catch (ObjectDisposedException)
                                {
                                }
                            }
                            else
                            {
                                // Otherwise the device gets a two-byte acknowledgement, sent back
                                // to the sender of this packet.
                                buffer[0] = 0xFF;
                                buffer[1] = (byte)QuickConfigVerb.QC_ClientISeeYou;

                                try
                                {
                                    current.SendTo(buffer, 2, SocketFlags.None, ipep);
                                }
                                catch (ObjectDisposedException)
                                {
                                }
                            }

                            // The events fire last, after the record and the reply are done, so
                            // handlers see the updated fields.
                            if (isnew)
                            {
                                DeviceAdded(data.ipendpoint.Address);
                            }
                            else
                            {
                                DeviceChanged(data.ipendpoint.Address);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            try
            {
                // Re-arms the receive with the same recvbuffer, through the local alias, at full
                // size. If the socket was closed in the meantime, the chain simply ends.
                current.BeginReceiveFrom(buffer, 0, BUFFER_SIZE, SocketFlags.None, ref ep, new AsyncCallback(AsyncReceiveFromCallback), null);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Sends one identify request with LED value 1 to a known device and clears detect, so
        /// later announcements get the plain acknowledgement again. Returns true only when all 7
        /// bytes were sent; an unknown address gives false. No reply is awaited.
        /// </summary>
        public bool IdentOnce(IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                data.detect = false;

                buffer[0] = 0xFF;
                buffer[1] = (byte)(QuickConfigVerb.QC_ClientIdent);

                BitConverter.GetBytes(data.serverchallenge).CopyTo(buffer, 2);

                buffer[6] = 0x1;	// SEG7 LED

                return sock.SendTo(buffer, 7, SocketFlags.None, data.ipendpoint) == 7;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Switches the continuous identify state on or off. If detect already equals led, nothing
        /// is sent and true is returned. Otherwise detect is stored, the receive callback then
        /// follows it on every announcement, and one 7-byte request carrying LED 1 or 0 is sent
        /// now.
        /// </summary>
        public bool Ident(IPAddress ip, bool led = false)
        {
            // true is on
            // false if off
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                if (data.detect == led) return true; // avoid repeat

                data.detect = led;

                buffer[0] = 0xFF;
                buffer[1] = (byte)(QuickConfigVerb.QC_ClientIdent);

                BitConverter.GetBytes(data.serverchallenge).CopyTo(buffer, 2);

                buffer[6] = led == false ? (byte)0 : (byte)1;	// SEG7 LED

                return sock.SendTo(buffer, 7, SocketFlags.None, data.ipendpoint) == 7;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Asks a device to replace its serial. Each serial must be exactly 12 uppercase hex
        /// digits: it is turned into bytes and back with no separator, and must match the input. So
        /// "0011aabbccdd" fails, because it comes back uppercase, as do spaces or an odd length;
        /// the byte count must also be 6. The request is the header, serverchallenge, task id,
        /// 10-byte password, old serial and new serial, 32 bytes in all.
        /// </summary>
        public bool Serial(IPAddress ip, String adminpasswd, String oldserial, String newserial)
        {
            Byte[] FromSerial = HexStringToByteArray(oldserial, false);
            if (ByteArrayToHexString(FromSerial, "", false) != oldserial) return false;
            if (FromSerial.Length != 6) return false;

            Byte[] ToSerial = HexStringToByteArray(newserial, false);
            if (ByteArrayToHexString(ToSerial, "", false) != newserial) return false;
            if (ToSerial.Length != 6) return false;

            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                buffer[0] = 0xFF;
                buffer[1] = (byte)(QuickConfigVerb.QC_ClientSerial);	// Set data

                int position = 2;

                BitConverter.GetBytes(data.serverchallenge).CopyTo(buffer, position);
                position += 4;

                // Environment.TickCount, in milliseconds, serves as the task id. The reply must
                // echo it at bytes 2 to 5, which ties the answer to this request.
                int taskid = System.Environment.TickCount;
                BitConverter.GetBytes(taskid).CopyTo(buffer, position);
                position += 4;

                String password = "";
                if (!String.IsNullOrEmpty(adminpasswd))
                {
                    password = adminpasswd;
                }
                // The password field is exactly 10 bytes. Appending ten NULs and taking the first
                // ten characters pads "abc" with seven NULs and cuts a longer password to its
                // first ten; a null or empty password sends ten NULs.
                password += new String('\0', 10);
                Encoding.ASCII.GetBytes(password, 0, 10, buffer, position);
                position += 10;

                FromSerial.CopyTo(buffer, position);
                position += 6;

                ToSerial.CopyTo(buffer, position);
                position += 6;


                // A temporary socket sends the request, so the answer comes back to its own port
                // and cannot be taken by the discovery callback. It is disposed on every return
                // path.
                using (Socket s = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, ProtocolType.Udp))
                {
                    if (s.SendTo(buffer, position, SocketFlags.None, data.ipendpoint) != position) return false;

                    // Set after sending but before receiving. ReceiveFrom then waits at most 2000
                    // ms and throws on timeout, and the catch turns that into false.
                    s.ReceiveTimeout = 2000;

                    Byte[] recvBuffer;
                    EndPoint recvEp;
                    Int32 recv;
                    
                    try
                    {
                        recvBuffer = new Byte[50];
                        recvEp = new IPEndPoint(IPAddress.Any, 0);
                        recv = s.ReceiveFrom(recvBuffer, ref recvEp);

                        // Success needs at least 6 bytes, status byte 1 at offset 1 and the task
                        // id echoed at bytes 2 to 5; the lead byte is not checked.
                        if (recv < 2) return false;
                        if (recvBuffer[1] != 1) return false;
                        if (recv < 6) return false;
                        if (BitConverter.ToInt32(recvBuffer, 2) != taskid) return false;
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a reset request to a known device: the header, serverchallenge, task id and
        /// 10-byte password, 20 bytes in all. It then waits for the same success reply as Serial.
        /// </summary>
        public bool Reset(IPAddress ip, String passwd)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                buffer[0] = 0xFF;
                buffer[1] = (byte)(QuickConfigVerb.QC_ClientReset);

                int position = 2;

                BitConverter.GetBytes(data.serverchallenge).CopyTo(buffer, position);
                position += 4;

                int taskid = System.Environment.TickCount;
                BitConverter.GetBytes(taskid).CopyTo(buffer, position);
                position += 4;

                String password = "";
                if (!String.IsNullOrEmpty(passwd))
                {
                    password = passwd;
                }
                password += new String('\0', 10);
                Encoding.ASCII.GetBytes(password, 0, 10, buffer, position);
                position += 10;

                using (Socket s = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, ProtocolType.Udp))
                {
                    if (s.SendTo(buffer, position, SocketFlags.None, data.ipendpoint) != position) return false;

                    s.ReceiveTimeout = 2000;

                    Byte[] recvBuffer;
                    EndPoint recvEp;
                    Int32 recv;

                    try
                    {
                        recvBuffer = new Byte[50];
                        recvEp = new IPEndPoint(IPAddress.Any, 0);
                        recv = s.ReceiveFrom(recvBuffer, ref recvEp);

                        if (recv < 2) return false;
                        if (recvBuffer[1] != 1) return false;
                        if (recv < 6) return false;
                        if (BitConverter.ToInt32(recvBuffer, 2) != taskid) return false;
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends configuration text to a device and returns the device's reply text through Config.
        /// The text follows the 20-byte header as raw ASCII bytes of its own length, with no
        /// terminator or length field, so a 3-character text makes a 23-byte request.
        /// </summary>
        public bool ConfigSet(IPAddress ip, String passwd, ref String Config)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                buffer[0] = 0xFF;
                buffer[1] = (byte)(QuickConfigVerb.QC_ClientConfigSet);	// Set data

                int position = 2;

                BitConverter.GetBytes(data.serverchallenge).CopyTo(buffer, position);
                position += 4;

                int taskid = System.Environment.TickCount;
                BitConverter.GetBytes(taskid).CopyTo(buffer, position);
                position += 4;

                String password = "";
                if (!String.IsNullOrEmpty(passwd))
                {
                    password = passwd;
                }
                password += new String('\0', 10);
                Encoding.ASCII.GetBytes(password, 0, 10, buffer, position);
                position += 10;

                // Config.Length is used as the byte count, which holds because ASCII encodes one
                // byte per character.
                Encoding.ASCII.GetBytes(Config, 0, Config.Length, buffer, position);
                position += Config.Length;

                using (Socket s = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, ProtocolType.Udp))
                {
                    if (s.SendTo(buffer, position, SocketFlags.None, data.ipendpoint) != position) return false;

                    s.ReceiveTimeout = 2000;

                    Byte[] recvBuffer;
                    EndPoint recvEp;
                    Int32 recv;

                    try
                    {
                        // Config is emptied before waiting, so on a timeout or a rejected reply
                        // the caller gets "" rather than the text it sent.
                        Config = "";
                        recvBuffer = new Byte[4096];
                        recvEp = new IPEndPoint(IPAddress.Any, 0);
                        recv = s.ReceiveFrom(recvBuffer, ref recvEp);

                        if (recv < 2) return false;
                        // Status 0 and status 1 both count as an answer. The text is returned
                        // either way, but the method returns true only for status 1.
                        if (recvBuffer[1] != 1 && recvBuffer[1] != 0) return false;
                        if (recv < 6) return false;
                        if (BitConverter.ToInt32(recvBuffer, 2) != taskid) return false;
                        // The text is everything after the 6-byte reply header: a 26-byte reply
                        // yields 20 characters.
                        Config = Encoding.ASCII.GetString(recvBuffer, 6, recv - 6);
				        return recvBuffer[1] != 0;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Same exchange as ConfigSet but with the QC_ClientDynSet verb; the reply text and status
        /// are handled the same way.
        /// </summary>
        public bool DynSet(IPAddress ip, String passwd, ref String Config)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                buffer[0] = 0xFF;
                buffer[1] = (byte)(QuickConfigVerb.QC_ClientDynSet);	// write to dyn area

                int position = 2;

                BitConverter.GetBytes(data.serverchallenge).CopyTo(buffer, position);
                position += 4;

                int taskid = System.Environment.TickCount;
                BitConverter.GetBytes(taskid).CopyTo(buffer, position);
                position += 4;

                String password = "";
                if (!String.IsNullOrEmpty(passwd))
                {
                    password = passwd;
                }
                password += new String('\0', 10);
                Encoding.ASCII.GetBytes(password, 0, 10, buffer, position);
                position += 10;

                Encoding.ASCII.GetBytes(Config, 0, Config.Length, buffer, position);
                position += Config.Length;

                using (Socket s = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, ProtocolType.Udp))
                {
                    if (s.SendTo(buffer, position, SocketFlags.None, data.ipendpoint) != position) return false;

                    s.ReceiveTimeout = 2000;

                    Byte[] recvBuffer;
                    EndPoint recvEp;
                    Int32 recv;

                    try
                    {
                        Config = "";
                        recvBuffer = new Byte[4096];
                        recvEp = new IPEndPoint(IPAddress.Any, 0);
                        recv = s.ReceiveFrom(recvBuffer, ref recvEp);

                        if (recv < 2) return false;
                        if (recvBuffer[1] != 1 && recvBuffer[1] != 0) return false;
                        if (recv < 6) return false;
                        if (BitConverter.ToInt32(recvBuffer, 2) != taskid) return false;
                        Config = Encoding.ASCII.GetString(recvBuffer, 6, recv - 6);
                        return recvBuffer[1] != 0;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Requests the device's configuration text. Only the 10-byte header of lead byte, verb,
        /// serverchallenge and task id is sent, with no password. Config stays "" unless a status-1
        /// reply with the matching task id arrives. It then holds the ASCII text after byte 6, at
        /// most 4090 bytes given the 4096-byte buffer.
        /// </summary>
        public bool ConfigRead(IPAddress ip, out String Config)
        {
            Config = "";
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                buffer[0] = 0xFF;
                buffer[1] = (byte)(QuickConfigVerb.QC_ClientConfigRead);	// read config

                int position = 2;

                BitConverter.GetBytes(data.serverchallenge).CopyTo(buffer, position);
                position += 4;

                int taskid = System.Environment.TickCount;
                BitConverter.GetBytes(taskid).CopyTo(buffer, position);
                position += 4;

                using (Socket s = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, ProtocolType.Udp))
                {
                    if (s.SendTo(buffer, position, SocketFlags.None, data.ipendpoint) != position) return false;

                    s.ReceiveTimeout = 2000;

                    Byte[] recvBuffer;
                    EndPoint recvEp;
                    Int32 recv;

                    try
                    {
                        recvBuffer = new Byte[4096];
                        recvEp = new IPEndPoint(IPAddress.Any, 0);
                        recv = s.ReceiveFrom(recvBuffer, ref recvEp);

                        if (recv < 2) return false;
                        if (recvBuffer[1] != 1) return false;
                        if (recv < 6) return false;
                        if (BitConverter.ToInt32(recvBuffer, 2) != taskid) return false;
                        Config = Encoding.ASCII.GetString(recvBuffer, 6, recv - 6);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Same exchange as ConfigRead but with the QC_ClientDynRead verb.
        /// </summary>
        public bool DynRead(IPAddress ip, out String Config)
        {
            Config = "";
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                buffer[0] = 0xFF;
                buffer[1] = (byte)(QuickConfigVerb.QC_ClientDynRead);	// read dynamic area

                int position = 2;

                BitConverter.GetBytes(data.serverchallenge).CopyTo(buffer, position);
                position += 4;

                int taskid = System.Environment.TickCount;
                BitConverter.GetBytes(taskid).CopyTo(buffer, position);
                position += 4;

                using (Socket s = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, ProtocolType.Udp))
                {
                    if (s.SendTo(buffer, position, SocketFlags.None, data.ipendpoint) != position) return false;

                    s.ReceiveTimeout = 2000;

                    Byte[] recvBuffer;
                    EndPoint recvEp;
                    Int32 recv;

                    try
                    {
                        recvBuffer = new Byte[4096];
                        recvEp = new IPEndPoint(IPAddress.Any, 0);
                        recv = s.ReceiveFrom(recvBuffer, ref recvEp);

                        if (recv < 2) return false;
                        if (recvBuffer[1] != 1) return false;
                        if (recv < 6) return false;
                        if (BitConverter.ToInt32(recvBuffer, 2) != taskid) return false;

                        Config = Encoding.ASCII.GetString(recvBuffer, 6, recv - 6);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Changes a device's password. The request carries the current and the new password after
        /// the usual header, each padded or cut to 10 bytes, 30 bytes in all. Success needs the
        /// same status-1 reply with the echoed task id.
        /// </summary>
        public bool Password(IPAddress ip, String passwd, String newpasswd)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                buffer[0] = 0xFF;
                buffer[1] = (byte)(QuickConfigVerb.QC_ClientPassword);	// Set data

                int position = 2;

                BitConverter.GetBytes(data.serverchallenge).CopyTo(buffer, position);
                position += 4;

                int taskid = System.Environment.TickCount;
                BitConverter.GetBytes(taskid).CopyTo(buffer, position);
                position += 4;

                String password = "";
                if (!String.IsNullOrEmpty(passwd))
                {
                    password = passwd;
                }
                password += new String('\0', 10);
                Encoding.ASCII.GetBytes(password, 0, 10, buffer, position);
                position += 10;

                String newpassword = "";
                if (!String.IsNullOrEmpty(newpasswd))
                {
                    newpassword = newpasswd;
                }
                newpassword += new String('\0', 10);
                Encoding.ASCII.GetBytes(newpassword, 0, 10, buffer, position);
                position += 10;
                
                using (Socket s = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, ProtocolType.Udp))
                {
                    if (s.SendTo(buffer, position, SocketFlags.None, data.ipendpoint) != position) return false;

                    s.ReceiveTimeout = 2000;

                    Byte[] recvBuffer;
                    EndPoint recvEp;
                    Int32 recv;

                    try
                    {
                        recvBuffer = new Byte[50];
                        recvEp = new IPEndPoint(IPAddress.Any, 0);
                        recv = s.ReceiveFrom(recvBuffer, ref recvEp);

                        if (recv < 2) return false;
                        if (recvBuffer[1] != 1) return false;
                        if (recv < 6) return false;
                        if (BitConverter.ToInt32(recvBuffer, 2) != taskid) return false;
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the settings block to a device. After the 20-byte header come server (48), backup
        /// (48), PUK (8), instance (48) and agent id (36), each padded with NULs or cut to its
        /// width. These widths match the same fields in the board-info packet, and the request is
        /// 208 bytes.
        /// </summary>
        public bool Init(IPAddress ip, String passwd, String server, String backup, String puk, String instance, String agentid)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                buffer[0] = 0xFF;
                buffer[1] = (byte)(QuickConfigVerb.QC_ClientInit);	// Set data

                int position = 2;

                BitConverter.GetBytes(data.serverchallenge).CopyTo(buffer, position);
                position += 4;

                int taskid = System.Environment.TickCount;
                BitConverter.GetBytes(taskid).CopyTo(buffer, position);
                position += 4;

                String password = "";
                if (!String.IsNullOrEmpty(passwd))
                {
                    password = passwd;
                }
                password += new String('\0', 10);
                Encoding.ASCII.GetBytes(password, 0, 10, buffer, position);
                position += 10;

                String keyserver = "";
                if (!String.IsNullOrEmpty(server))
                {
                    keyserver = server;
                }
                keyserver += new String('\0', 48);
                Encoding.ASCII.GetBytes(keyserver, 0, 48, buffer, position);
                position += 48;

                String newbackup = "";
                if (!String.IsNullOrEmpty(backup))
                {
                    newbackup = backup;
                }
                newbackup += new String('\0', 48);
                Encoding.ASCII.GetBytes(newbackup, 0, 48, buffer, position);
                position += 48;

                String newpuk = "";
                if (!String.IsNullOrEmpty(puk))
                {
                    newpuk = puk;
                }

                newpuk += new String('\0', 8);
                Encoding.ASCII.GetBytes(newpuk, 0, 8, buffer, position);
                position += 8;

                String newinstance = "";
                if (!String.IsNullOrEmpty(instance))
                {
                    newinstance = instance;
                }
                newinstance += new String('\0', 48);

                Encoding.ASCII.GetBytes(newinstance, 0, 48, buffer, position);
                position += 48;

                String newagentid = "";
                if (!String.IsNullOrEmpty(agentid))
                {
                    newagentid = agentid;
                }
                newagentid += new String('\0', 36);
                Encoding.ASCII.GetBytes(newagentid, 0, 36, buffer, position);
                position += 36;

                using (Socket s = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, ProtocolType.Udp))
                {
                    if (s.SendTo(buffer, position, SocketFlags.None, data.ipendpoint) != position) return false;

                    s.ReceiveTimeout = 2000;

                    Byte[] recvBuffer;
                    EndPoint recvEp;
                    Int32 recv;

                    try
                    {
                        recvBuffer = new Byte[50];
                        recvEp = new IPEndPoint(IPAddress.Any, 0);
                        recv = s.ReceiveFrom(recvBuffer, ref recvEp);

                        if (recv < 2) return false;
                        if (recvBuffer[1] != 1) return false;
                        if (recv < 6) return false;
                        if (BitConverter.ToInt32(recvBuffer, 2) != taskid) return false;
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a snapshot of the known addresses; devices added or removed afterwards do not
        /// change the array.
        /// </summary>
        public IPAddress[] List()
        {
            ICollection<IPAddress> keys = database.Keys;
            IPAddress[] list = new IPAddress[keys.Count];
            keys.CopyTo(list, 0);
            return list;
        }

        /// <summary>
        /// The Info accessors read the record stored for an address and return a fixed value when
        /// the address is unknown: "" for text, false for the password flag and 0xFF for the
        /// version. Values are as of the last board-info packet, except model, version, full model
        /// and built date, which come from the first one only.
        /// </summary>
        public String InfoModelName(IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                return data.modelname;
            }
            else
            {
                return "";
            }
        }
        public byte InfoVersion(IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                return data.version;
            }
            else
            {
                return 0xFF;
            }
        }
        public String InfoFullModel(IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                return data.fullmodel;
            }
            else
            {
                return "";
            }
        }
        public String InfoSerial(IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                return data.serial;
            }
            else
            {
                return "";
            }
        }
        public bool InfoPasswordProtected(IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                return data.passwordprotected;
            }
            else
            {
                return false;
            }
        }
        public String InfoBuilt(IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                return data.built;
            }
            else
            {
                return "";
            }
        }
        public String InfoName(IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                return data.name;
            }
            else
            {
                return "";
            }
        }
        public String InfoServer (IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                return data.server;
            }
            else
            {
                return "";
            }
        }
        public String InfoBackup (IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                return data.backup;
            }
            else
            {
                return "";
            }
        }
        public String InfoAgentId(IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                return data.agentid;
            }
            else
            {
                return "";
            }
        }
        public String InfoPUK(IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                return data.puk;
            }
            else
            {
                return "";
            }
        }
        public String InfoInstance(IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                return data.instance;
            }
            else
            {
                return "";
            }
        }
        public String InfoRunning(IPAddress ip)
        {
            QCData data;
            if (database.TryGetValue(ip, out data))
            {
                return data.running;
            }
            else
            {
                return "";
            }
        }

        //========================================================================


        uint CalcChallenge(String ModelName, byte Version, uint challenge, uint challengekey)
        {
            // The derived challenge is ((challenge AND clientchallenge) times clientchallenge,
            // plus challenge) times serverchallenge. It uses 32-bit unsigned arithmetic, so under
            // the default unchecked context the products wrap modulo 2^32.
            uint ret = challenge & AllModelConfig.clientchallenge;
            ret *= AllModelConfig.clientchallenge;
            ret += challenge;
            ret *= AllModelConfig.serverchallenge;

            return ret;
        }

        /// <summary>
        /// Handler signatures for the device events. Each receives the device's IP address, and the
        /// serial event also receives the old and new 12-digit serial text.
        /// </summary>
        public delegate void evtDeviceAdded(IPAddress ip);
        public delegate void evtDeviceChanged(IPAddress ip);
        public delegate void evtDeviceRemoved(IPAddress ip);
        public delegate void evtDeviceSerialChanged(IPAddress ip, String oldserial, String newserial);
    }
}
