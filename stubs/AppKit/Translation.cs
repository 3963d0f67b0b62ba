// A stand-in for the maker's kit TELTATRO.AppKit: the host's contracts for segments, suggestions and uploads.
using System;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit {
	/// <summary>A segment: text in which each inline tag stands as one marker character.</summary>
	public partial interface ITokenizedString : IComparable<ITokenizedString> {
		bool IsEmpty { get; }
		int Length { get; }
		/// <summary>The text without tags.</summary>
		string DisplayString { get; }
		/// <summary>The text with a marker where each tag stands.</summary>
		string ComparisonString { get; }
		/// <summary>The text with its tags inline, as stored in a TM.</summary>
		string TaggedString { get; }
		string XliffString { get; }
		string TmxString { get; }
		ITokenizedString Trim();
		ITokenizedString ReplaceText(string oldText, string newText);
	}

	public partial interface ITranslationSuggestion {
		ITokenizedString SourceSegment { get; }
		ITokenizedString TargetSegment { get; }
		string PreContext { get; }
		string PostContext { get; }
		int Rank { get; set; }
		IUrl TMSourceUrl { get; }
		IUrl TmSource { get; }
		string SourceDocument { get; }
		string SourceProject { get; }
		string SourceDomain { get; }
		string SourceClient { get; }
		string SourceCreator { get; }
		string SourceLastModifier { get; }
		DateTime? SourceCreated { get; }
		DateTime? SourceModified { get; }
		DateTime? TransCreated { get; }
	}

	public enum UploadStatus {
		Success,
		PendingUpload,
		EmptySegment,
		Changed,
		Duplicate,
		Synchronized,
		Uploaded,
		Failure
	}

	public interface IUploadInfo {
		UploadStatus Status { get; set; }
		ITokenizedString TranslationMemorySegment { get; set; }
	}

	/// <summary>The product's name and version as the host brands it.</summary>
	public static class Branding {
		public static object Name { get { return "Lingo"; } }
		public static object Version { get { return typeof(Branding).Assembly.GetName().Version; } }
	}

	/// <summary>The host's global settings and keys.</summary>
	public static partial class GlobalVariables {
		public static string ProgramTitle { get { return "Lingo"; } }
	}
}
