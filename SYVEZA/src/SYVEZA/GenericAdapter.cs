/*
 * Declares data shapes only. MemorySegment describes a region by base offset, length and fill
 * byte. ESP8266_MemoryMap lays out fixed regions as shared static instances with a 4096-byte page
 * size. HandlerInfo and AgentConfig are plain field holders, and HandlerInfo is marked for
 * data-contract serialization.
 */
using System;

using QUABEREL;

namespace SYVEZA
{

    /// <summary>
    /// Memory segments as classes, to keep the process pattern
    /// </summary>
    class MemorySegment
    {
        public UInt32 Base;
        public UInt32 Length;
        public byte Fill = 0xFF;

        public MemorySegment(UInt32 b, UInt32 length, byte fill = 0xFF)
        {
            Base = b;
            Length = length;
            Fill = fill;
        }
    }
    
    class ESP8266_MemoryMap
    {
        /// <summary>
        /// Spans the first 1048576 bytes, which covers Bootloader, Firmware, Rescue and Version.
        /// All these fields are static and writable, so any change is seen by every user of the
        /// map.
        /// </summary>
        public static MemorySegment Current = new MemorySegment(0, 1024 * 1024);
       
        public static MemorySegment Bootloader = new MemorySegment(0, 4096, 0xAA);        
        /// <summary>
        /// The regions are laid end to end: Firmware starts right after the 4096-byte Bootloader,
        /// Rescue starts at 4096 + 585728 = 589824, and Version at 589824 + 450560 = 1040384.
        /// </summary>
        public static MemorySegment Firmware = new MemorySegment(4096, 585728);
        public static MemorySegment Rescue = new MemorySegment(589824, 450560);
        public static MemorySegment Version = new MemorySegment(1040384, 4096);

        public static MemorySegment Update = new MemorySegment(1048576, 1048576);

        public static MemorySegment NetDump1 = new MemorySegment(1114112, 131072);
        public static MemorySegment NetDump2 = new MemorySegment(1245184, 131072);
        public static MemorySegment NetDump3 = new MemorySegment(1376256, 131072);
        public static MemorySegment NetDump4 = new MemorySegment(1507328, 131072);

        /// <summary>
        /// Each update segment sits 1048576 bytes above its counterpart, with the same length and
        /// fill; for example, Firmware at 4096 becomes FirmwareUpdate at 1052672. The four update
        /// segments plus Danger0 exactly fill Update, from 1048576 to 2097151.
        /// </summary>
        public static MemorySegment BootloaderUpdate = new MemorySegment(1048576, 4096, 0xAA);
        public static MemorySegment FirmwareUpdate = new MemorySegment(1052672, 585728);
        public static MemorySegment RescueUpdate = new MemorySegment(1638400, 450560);
        public static MemorySegment VersionUpdate = new MemorySegment(2088960, 4096);
        
        public static MemorySegment Danger0 = new MemorySegment(2093056, 4096);
        
        public static MemorySegment SPIFFSTemp = new MemorySegment(2097152, 262144);
        public static MemorySegment SPIFFSFSUpdate = new MemorySegment(2359296, 765952);

        public static MemorySegment BLI = new MemorySegment(3125248, 4096);

        public static MemorySegment ConfigA = new MemorySegment(3129344, 4096);
        public static MemorySegment ConfigB = new MemorySegment(3133440, 4096);

        public static MemorySegment Unused3 = new MemorySegment(3137536, 4096);
        public static MemorySegment Unused4 = new MemorySegment(3141632, 4096);

        public static MemorySegment SPIFFSFS = new MemorySegment(3407872, 765952);

        public static MemorySegment StaticConfig = new MemorySegment(4173824, 4096);
        public static MemorySegment Unused5 = new MemorySegment(4177920, 4096);

        public static MemorySegment Danger1 = new MemorySegment(4182016, 4096);
        public static MemorySegment Danger2 = new MemorySegment(4186112, 4096);
        public static MemorySegment Danger3 = new MemorySegment(4190208, 4096);

        /// <summary>
        /// Every base and length in the map is a multiple of this value, and the highest segment,
        /// Danger3, ends at 4194304.
        /// </summary>
        public static UInt32 Page = 4096;
    }

    

    /*
     * 
     * Communication data classes
     * 
     */

    /// <summary>
    /// HandlerInfo contains information about the handler's state.
    /// </summary>
    [System.Runtime.Serialization.DataContract]    
    class HandlerInfo
    {
        /// <summary>
        /// Under DataContract only members marked DataMember are serialized, so any new field must
        /// carry the attribute to be included.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string Modelname = "";
        [System.Runtime.Serialization.DataMember]
        public string Serial = "";
        [System.Runtime.Serialization.DataMember]
        public Service Service = Service.Unknown;
        [System.Runtime.Serialization.DataMember]
        public bool Create = false;
        [System.Runtime.Serialization.DataMember]
        public ConnectionType Type;
        [System.Runtime.Serialization.DataMember]
        public int Version = 0;
        [System.Runtime.Serialization.DataMember]
        public System.Net.IPEndPoint RemoteEndPoint;
        [System.Runtime.Serialization.DataMember]
        public int ProcessId = 0;
        [System.Runtime.Serialization.DataMember]
        public int ThreadId = 0;
        [System.Runtime.Serialization.DataMember]
        public uint TrafficIn = 0;
        [System.Runtime.Serialization.DataMember]
        public uint TrafficOut = 0;
    }


    /// <summary>
    /// Plain settings holder with no behaviour. Its strings start empty rather than null and
    /// Inactive starts true, so a new instance describes an inactive agent with nothing set.
    /// </summary>
    public class AgentConfig
    {
        public AgentConfigProtocol Protocol;
        public string Server = string.Empty;
        public string Id = string.Empty;
        public string Name = string.Empty;
        public string PukCode = String.Empty;
        public bool Inactive = true;
    }
}
