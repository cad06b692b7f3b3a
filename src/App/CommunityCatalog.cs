namespace App;

public static partial class CommunityCatalog
{
	/// <summary>
	/// Immutable record; all three values are plain strings, with no parsing of SavedAt.
	/// </summary>
	public sealed record CommunityStatus(string Code, string SavedAt, string Message);
}
