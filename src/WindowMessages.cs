/// <summary>
/// Names a single window message identifier, the system-command value 274.
/// </summary>
public enum WindowMessages
{
	wmSysCommand = 274
}
