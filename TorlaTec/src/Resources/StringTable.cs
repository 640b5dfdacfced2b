namespace Resources
{
	/// <summary>
	/// The library's hidden-string table. Its strings are not part of this repository: each lookup
	/// answers the id's decimal text, which hides nothing and keeps every call harmless.
	/// </summary>
	internal static class StringTable
	{
		internal static string kCefgyOXDu(int id)
		{
			return id.ToString();
		}
	}
}
