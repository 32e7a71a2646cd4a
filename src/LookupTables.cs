/*
 * Holds three static string-to-int dictionaries; none is created here, so each is null until
 * assigned.
 */
using System.Collections.Generic;

internal class LookupTables
{
	internal static Dictionary<string, int> FirstMap;

	internal static Dictionary<string, int> SecondMap;

	internal static Dictionary<string, int> ThirdMap;
}
