/*
 * Declares a callback delegate taking a type code and three objects, plus boolean and result-code
 * enums.
 */
namespace CommNameSpace
{
	public delegate int Func_ModuleDMethodInvoke(int mmiType, object param1, object param2, object param3);

	public enum T_BOOL
	{
		FALSE,
		TRUE
	}

	public enum ERet_Code
	{
		Ret_Error = -32768,
		Ret_Err_Cmd_Status = -32767,
		/// <summary>
		/// Implicitly -32766, one above the member before it.
		/// </summary>
		Ret_Err_Cmd_Data,
		Ret_OK = 0
	}
}
