/*
 * Holds constants for a configuration exchange: two port numbers, a pair of 32-bit challenge
 * values, fixed sizes for each configuration field, the message verbs and the service kinds. None
 * of these types holds state or logic; other code reads these values.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;

namespace	SYVEZA
{
	internal class AllModelConfig
	{
		///////////////////////////////////////////////////////////////////////
		internal const short	ConfigPort1=10162;
		/// <summary>
		/// Both ports are typed short, so a port above 32767 would not fit; these two do.
		/// </summary>
		internal const short	ConfigPort2=162;
		/// <summary>
		/// As consts, these values are compiled into each place that uses them, so changing one
		/// means rebuilding that code.
		/// </summary>
		internal const UInt32	clientchallenge=0x97feabca;
		internal const UInt32 	serverchallenge=0x9897455d;
		///////////////////////////////////////////////////////////////////////
		internal enum CONFIG
		{
			/// <summary>
			/// The version and service entries take one unit each, unlike the multi-unit text
			/// fields.
			/// </summary>
			ALLMODEL_MODELNAME_SIZE 	= 	10,
			ALLMODEL_VERSION_SIZE 	=	1,
			ALLMODEL_NAME_SIZE 		=	14,
			ALLMODEL_BUILT_SIZE		=	20,
			ALLMODEL_SERIAL_SIZE		=	6,
			ALLMODEL_CHALLENGE_SIZE	=	4,
			ALLMODEL_STARTTIME_SIZE	=	4,
			ALLMODEL_SERVER_SIZE		=	48,
			ALLMODEL_PUK_SIZE		=	8,
			ALLMODEL_AGENTID_SIZE	=	36, //IML_AGENT_ID_LENGTH=36
			ALLMODEL_INSTANCE_SIZE	=	48, //SMTP_EMAIL_ESMTP_NAME_SIZE=48
			ALLMODEL_SERVICE_SIZE	=	1,
			ALLMODEL_PASSWORD_SIZE	=	10,
			ALLMODEL_WIFISSID_SIZE	=	20,
			ALLMODEL_WIFIPWD_SIZE		=	10,
		}

		///////////////////////////////////////////////////////////////////////
		public AllModelConfig()
		{

		}
	}

	///////////////////////////////////////////////////////////////////////
	internal enum QuickConfigVerb : int
	{
		/// <summary>
		/// Results sit at 0x00 and 0x01, client requests start at 0x10, auto-detect uses 0xf0 and
		/// 0xf1, and serial and reset take the top two byte values.
		/// </summary>
		QC_Failed				=	0x00,
		QC_Succeeded				=	0x01,
		QC_ClientHello			=	0x10,
		QC_ClientISeeYou			=	0x11,
		QC_ClientIdent			=	0x12,
		QC_BoardInfo				=   	0x13,
		QC_ClientInit			=	0x14,
		QC_ClientPassword		=	0x15,
		QC_ClientConfigRead		=	0x20,
		QC_ClientUserRead		=	0x21,
		QC_ClientDynRead			=	0x22,
		QC_ClientConfigSet		=	0x23,
		QC_ClientUserSet			=	0x24,
		QC_ClientDynSet			=	0x25,
		AutoDetect_Search		=	0xf0,
		AutoDetect_Answer		=	0xf1,
		QC_ClientSerial			=	0xfe,
		QC_ClientReset			=	0xff
	}

	internal enum Service : int
	{
		/// <summary>
		/// Unknown at -1 stays apart from the real services numbered 0 to 2.
		/// </summary>
		Unknown	=	-1,
		Rescue	=	0,
		Server	=	1,
		Service	=	2
	}

	/// <summary>
	/// Has no named members, so only its default value 0 exists without a cast.
	/// </summary>
	internal enum ConnectionType : int
	{
	}

	/// <summary>
	/// Also has no members, so any int must be cast in to give it a value.
	/// </summary>
	public enum AgentConfigProtocol : int
	{
	}
}
