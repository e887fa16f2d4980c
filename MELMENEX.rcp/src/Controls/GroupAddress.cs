using System;

namespace MELMENEX.rcp.Controls
{
	public class GroupAddress
	{
		/// <summary>
		/// Set when ETS reports the extended main group range 0/31.
		/// </summary>
		public static bool ETS4MainExtend = false;
	}
}
