/*
 * Maps status codes 1 to 5 to labels from StringTable; any other code gets a fallback label with
 * the number appended.
 */
using App.Text;

namespace App.Efb
{
	public static class StatusLabels
	{
		public const int CodeOne = 1;

		public const int CodeTwo = 2;

		public const int CodeThree = 3;

		public const int CodeFour = 4;

		public const int CodeFive = 5;

		public static string GetLabel(int code)
		{
			// For example, code 7 yields the fallback string followed by "7".
			return code switch
			{
				1 => StringTable.QN(), 
				2 => StringTable.Qn(), 
				3 => StringTable.QO(), 
				4 => StringTable.Qo(), 
				5 => StringTable.QP(), 
				_ => StringTable.Qp() + code, 
			};
		}
	}
}
