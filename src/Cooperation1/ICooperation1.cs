/*
 * Declares a contract that consumes a typed byte range and returns a display message.
 */
namespace Cooperation1
{
	public interface ICooperation1
	{
		bool ProcessData(byte[] src, int sOff, int sLen, int sType);
		string GetShowMsg();
	}
}
