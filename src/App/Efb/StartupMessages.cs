/*
 * Holds the fixed startup prompt text and a helper that checks whether three flags are all false.
 */
namespace App.Efb
{
	public static class StartupMessages
	{
		public const string StartupPrompt = "Start Global Crew with the sim?\n\nIt then starts by itself each time you start Microsoft Flight Simulator, and closes when the sim closes.\n\nYou can change this any time: right-click the Global Crew icon in the taskbar tray, Start with the sim.";
		/// <summary>
		/// Returns true only when every argument is false.
		/// </summary>
		public static bool AreAllFalse(bool first, bool second, bool third)
		{
			return !first && !second && !third;
		}
	}
}
