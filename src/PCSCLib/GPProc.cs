/*
 * Declares two internal enums, a smart card transport kind numbered from one and a card status.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using CommNameSpace;
using SecureProc;

namespace PCSCLib
{
	internal enum TSmartCardType
	{
		SmartCard_Pcsc = 1,
		/// <summary>
		/// Implicitly 2, following SmartCard_Pcsc.
		/// </summary>
		SmartCard_socket
	}

	internal enum GP_CARD_STATUS
	{
		GP_CARD_STATUS_INVALID
	}
}
