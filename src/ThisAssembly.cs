/// <summary>
/// Holds build-time constants that describe the source-control state and version numbers, grouped
/// as compile-time strings and one bool under nested static classes.
/// </summary>
internal static class ThisAssembly
{
	public static class Git
	{
		/// <summary>
		/// IsDirty and IsDirtyString hold the same flag, once as a bool and once as text.
		/// </summary>
		public const bool IsDirty = false;
		public const string IsDirtyString = "false";
		public const string Branch = "remotes/boltsource/release/rel2";
		public const string Commit = "8dfd06c5";
		public const string Sha = "8dfd06c5f1ad874642ec5f63dc7b643a7a3fc12a";
		public const string Commits = "1";
		public const string Tag = "v3.3.0-1-g8dfd06c5";
		public const string BaseTag = "v3.3.0";
		public static class BaseVersion
		{
			public const string Major = "3";
			public const string Minor = "3";
			public const string Patch = "0";
		}

		/// <summary>
		/// SemVer's patch is one above BaseVersion's, which matches the Commits count of 1 since
		/// BaseTag.
		/// </summary>
		public static class SemVer
		{
			public const string Major = "3";
			public const string Minor = "3";
			public const string Patch = "1";
			public const string Label = "";
			public const string DashLabel = "";
			public const string Source = "Tag";
		}
	}
}
