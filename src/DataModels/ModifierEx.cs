/*
 * ModifierType holds four integer codes. ModifierEx is a flat record for one modifier row, with
 * its group, first-in-group flag, amount limits, underlying product, type code, required and
 * checked flags.
 */
using System;

namespace DeliveryMobile
{
	public static class ModifierType
	{
		public static int Count = 1;
		public static int Radio = 2;
		public static int Check = 3;
		public static int Switcher = 4;
	}

	public class ModifierEx
	{
		public string GroupName { get; set; }
		public bool IsFirstInGroup { get; set; }

		public string Name { get; set; }

		public decimal Count { get; set; }

		public int MaxAmount { get; set; }

		public int MinAmount { get; set; }

		public Product Modifier { get; set; }

		public int Type { get; set; }

		public bool Required { get; set; }

		public bool IsGroup { get; set; }

		public Guid GroupId { get; set; }

		public bool IsChecked { get; set; }
	}
}
