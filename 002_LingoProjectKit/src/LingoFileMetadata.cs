/*
 * Holds per-file metadata for a lingo project and the translation statuses it refers to, which are
 * looked up by code in the shared ProjectPropertyCache.TranslationStatuses list. LingoFileMetadata
 * identity rests on its Id once one is set, and on its normalized Url while Id is still -1.
 * FileTranslationStatus identity rests on Id alone, and Create inserts a new status into the
 * database only when no cached status has that code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Windows.Forms;
using TELTATRO.CoreKit;
using TELTATRO.FilePackageKit;
using TELTATRO.LingoProjectUserInterfaceKit;
using TELTATRO.MifKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;
using TELTATRO.AppKit;
using TELTATRO.LingoProjectKit;
using TELTATRO.FramePluginKit;
namespace TELTATRO.LingoProjectKit {
	public class LingoFileMetadata : IEquatable<LingoFileMetadata> {
		public int Id { get; set; }
		public IUrl Url { get; set; }
		public DateTime Created { get; set; }
		public int SegmentCount { get; set; }
		public DateTime LastUpdated { get; set; }
		public DateTime LastBundled { get; set; }
		public DateTime StatusChanged { get; set; }
		public FileTranslationStatus TranslationStatus { get; set; }
		public XmlDiffStatus DiffStatus { get; set; }
		public StringList FileTags { get; set; }
		public string FlatName { get; set; }
		public string FileType { get; set; }
		public string Title { get; set; }
		public string Checksum { get; set; }
		public string TargetLanguage { get; set; }
		/// <summary>
		/// Id -1 is the unassigned marker that GetHashCode and Equals test for; a new entry starts
		/// as an untranslated new item.
		/// </summary>
		public LingoFileMetadata( IUrl u ) {
			Url = u;
			SegmentCount = -1;
			Id = -1;
			TranslationStatus = FileTranslationStatus.Untranslated;
			DiffStatus = XmlDiffStatus.NewItem;
			FileTags = new StringList( ';' );
		}
		internal void AddFileTags( IEnumerable<string> tags ) => FileTags.AddUnique( tags );
		public override string ToString() => Url.Name;
		public override int GetHashCode() {
			// With no Id and no Url the hash falls back to -1.
			if ( this.Id != -1 || Url == null ) { return this.Id; }
			return Url.GetHashCode();
		}
		public override bool Equals( object obj ) {			
			if ( obj == null ) { return false; }
			return obj is LingoFileMetadata && Equals( obj as LingoFileMetadata );
		}
		public bool Equals( LingoFileMetadata other ) {
			if ( other == null ) { return false; }
			// Ids 5 and 5 are equal whatever their Urls; when both Ids are -1, the Urls are
			// compared in normalized form.
			return this.Id == other.Id && ( this.Id != -1 || this.Url.EqualsNormalizedPlain( other.Url ) );
		}
	}
    public class FileTranslationStatus : IEquatable<FileTranslationStatus> {
        /// <summary>
        /// Each getter queries the cache again and yields null if no cached status has that code;
        /// Untranslated passes null, which StatusWithCode maps to "untranslated".
        /// </summary>
        public static FileTranslationStatus SentForTranslation { get { return StatusWithCode( "bundled" ); } }
        public static FileTranslationStatus Untranslated { get { return StatusWithCode( null ); } }
		public static FileTranslationStatus SentForReview { get { return StatusWithCode( "SentForReview" ); } }
		public static FileTranslationStatus Completed { get { return StatusWithCode( "completed" ); } }
		public static FileTranslationStatus InProgress { get { return StatusWithCode( "in-progress" ); } }
		public static FileTranslationStatus Approved { get { return StatusWithCode( "approved" ); } }
		public static FileTranslationStatus Reviewed { get { return StatusWithCode( "reviewed" ); } }

		public int Id { get; protected set; }
        public string Code { get; protected set; }
        public string Display { get; protected set; }

		public FileTranslationStatus( int id, string code, string display ) {
			Id = id;
			Code = code;
			Display = display;
		}
		public static FileTranslationStatus StatusWithCode( string code ) {
			// Null, empty and "$default$" all name the untranslated status; any other code must
			// match exactly, and an unknown code gives null.
			if ( string.IsNullOrEmpty( code ) || code == "$default$" ) { code = "untranslated"; }
            return ProjectPropertyCache.TranslationStatuses.Where(fs => fs.Code == code).FirstOrDefault();
        }
		internal static FileTranslationStatus Create( ProjectPropertyCache db, string code, string display ) {
			var s = StatusWithCode( code );
			if ( s != null ) { return s; }
			// The -1 Id is replaced by the Id that InsertNewTranslationStatus returns.
			s = new FileTranslationStatus( -1, code, display );
			s.Id = db.InsertNewTranslationStatus( s );
			return s;
		}
		public override string ToString() => Display;
		public override int GetHashCode() => Id;
		public override bool Equals( object obj ) {
			if ( obj == null ) { return false; }
			if ( obj is FileTranslationStatus ) { return Equals( obj as FileTranslationStatus ); }
			// Any other object is read as a status code, so comparing with "completed" matches the
			// cached status holding that code.
			return Equals( StatusWithCode( Value.GetStringValue( obj ) ) ); 
		}
		public bool Equals( FileTranslationStatus other ) => other != null && this.Id == other.Id;
    }
}
