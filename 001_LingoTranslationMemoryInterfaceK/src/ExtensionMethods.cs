/*
 * Splits a lingo: connection Url back into server, database, user and password. For a null Url
 * each method returns an empty string.
 */
namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	using System;
	using System.Data.SqlClient;
	
	using TELTATRO.CoreKit;
	public static class ExtensionMethods
	{
		public static string GetServerName(this IUrl connUrl)
		{
			if (connUrl == null)
				return string.Empty;
			return connUrl.ToFolder().ToRelative (new Url ("lingo://")).ToString().Replace("/", "\\").TrimEnd (new char[]{'\\'});
		}
		public static string GetDatabaseName(this IUrl connUrl)
		{
			if (connUrl == null)
				return string.Empty;
			return connUrl.Name;
		}
		public static string GetUsername(this IUrl connUrl)
		{
			if (connUrl == null)
				return string.Empty;
			return connUrl.GetArgument("user", string.Empty);
		}
		public static string GetPassword(this IUrl connUrl)
		{
			if (connUrl == null)
				return string.Empty;
			return connUrl.GetArgument("password", string.Empty);
		}
	}
}
