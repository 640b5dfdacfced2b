namespace ResourceStrings
{
	/// <summary>
	/// The library's hidden-string table, reached under two names. Its strings are not part of this
	/// repository: each lookup answers the id's decimal text, which hides nothing and keeps every
	/// call harmless.
	/// </summary>
	internal static class StringLookup
	{
		internal static string iqZnA7f491(int id)
		{
			return id.ToString();
		}

		internal static string GetString(int id)
		{
			return iqZnA7f491(id);
		}
	}
}
