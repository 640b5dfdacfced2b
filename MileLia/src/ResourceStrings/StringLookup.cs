namespace ResourceStrings
{
	/// <summary>
	/// The library's hidden-string table. Its strings are not part of this repository: each lookup
	/// answers the id's decimal text, which hides nothing and keeps every call harmless.
	/// </summary>
	internal static class StringLookup
	{
		internal static string GetString(int id)
		{
			return id.ToString();
		}
	}
}
