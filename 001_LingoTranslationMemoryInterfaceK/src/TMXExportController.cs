using System;
using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
	/// <summary>
	/// This class handles exporting a translation memory support to tmx. All
	/// processing is threaded.
	/// </summary>
	public class TMXExportController: TELTATRO.CoreKit.Controller
	{
		/// <summary>
		/// Zero until Export has created TMXFile.
		/// </summary>
		public int Count 
		{
			get 
			{ 
				if (TMXFile == null)
					return 0;
				
				return TMXFile.TranslationUnitCount;
			}
		}
		protected TELTATRO.AppKit.ITranslationMemoryController TranslationMemory { get; set; }
		protected TELTATRO.CoreKit.IUrl Output { get; set; }
		protected TELTATRO.CoreKit.IUrl TMConnection { get; set; }
		public TMXFile TMXFile { get; internal set; }
		protected IEnumerable<LanguagePair> LanguagePairs { get; set; }
		
		internal ILingoTranslationMemoryDatabaseWrapper LingoDatabaseWrapper { get; set; }
		
		protected string SourceLanguage { get; set; }

		public IList<TranslationUnit> SegmentPairs { get; set; }
		public bool IsDBUpdate { get; set; }
		
		
		public TMXExportController(TELTATRO.AppKit.ITranslationMemoryController tmc, TELTATRO.CoreKit.IUrl tmConnection, TELTATRO.CoreKit.IUrl output) :
			this(tmc, tmConnection, output, null, null)
		{
		}
		
		public TMXExportController(TELTATRO.AppKit.ITranslationMemoryController tmc, TELTATRO.CoreKit.IUrl tmConnection, TELTATRO.CoreKit.IUrl output, IEnumerable<LanguagePair> languagePairs) :
			this(tmc, tmConnection, output, languagePairs, null)
		{			
		}
		
		/// <summary>
		/// With null languagePairs, pairs are read from the database, and this connects already at
		/// construction. That happens only for a LingoTranslationMemoryController; for any other
		/// controller LanguagePairs stays null.
		/// </summary>
		public TMXExportController(TELTATRO.AppKit.ITranslationMemoryController tmc, TELTATRO.CoreKit.IUrl tmConnection, TELTATRO.CoreKit.IUrl output, IEnumerable<LanguagePair> languagePairs, string sourceLanguage) 
		{
			SourceLanguage = sourceLanguage;

			TranslationMemory = tmc;
			Output = output;
			TMConnection = tmConnection;

			// Try to find language pairs if necessary
			if (languagePairs == null)
			{
				if (tmc is LingoTranslationMemoryController)
				{
					LingoTranslationMemoryController ltmc = (LingoTranslationMemoryController) tmc;
					ltmc[TMConnection].Connect(ExecContext);
					
					// Cast !!
					LingoDatabaseWrapper = ltmc[TMConnection].DatabaseWrapper as ILingoTranslationMemoryDatabaseWrapper;
					LanguagePairs = LingoDatabaseWrapper.UsedLanguagePairs();
				}
			}
			else
			{
				LanguagePairs = languagePairs;
			}
			
			// The filter applies only when sourceLanguage is a code known to
			// XmlLanguageManager.Shared, and the match ignores case. Any other value keeps every
			// pair. The Where is lazy and is evaluated again on each enumeration.
			if (!String.IsNullOrEmpty(sourceLanguage) && LanguagePairs != null)
			{
				if (TELTATRO.XmlKit.XmlLanguageManager.Shared.Select(c => c.Code).Contains(sourceLanguage))
					LanguagePairs = LanguagePairs.Where(p => p.SourceLanguage.Code.Equals(sourceLanguage, StringComparison.InvariantCultureIgnoreCase));
			}
		}

		public override object DoThreadedJob(object argument)
		{
			Export();
			// Returns true whenever Export returns, including the early returns that write no
			// file.
			return true;
		}

		/// <summary>
		/// Export the translation memory data to the TMX output
		/// </summary>
		public void Export()
		{
			if (TranslationMemory == null)
				return;

			// Create a new, empty TMX file.
			TMXFile = new TMXFile();
			TMXFile.LoadTemplate();
			
			// The wrapper may already have been set by the constructor. Otherwise it is taken from
			// the controller for TMConnection.
			if (LingoDatabaseWrapper == null)
			{
				// Get the wrapper - cast if necessary
				LingoTranslationMemoryController controller = TranslationMemory as LingoTranslationMemoryController;
				
				if (controller == null)
					throw new NotImplementedException("Only the Lingo translation memory supports TMX import / export so far");
				
				// Without a wrapper nothing is saved, although TMXFile already holds the loaded
				// template.
				if (controller[TMConnection].DatabaseWrapper == null)
					return;
				
				LingoDatabaseWrapper = controller[TMConnection].DatabaseWrapper as ILingoTranslationMemoryDatabaseWrapper;
			}

			ExecContext.SetStatus("Loading translation memory data from {0}", TranslationMemory[TMConnection].DatabaseName);

			// Set the source language.
			TMXFile.SourceLanguage = SourceLanguage;

			ComputeTranslationUnits();
			
			ExecContext.SetStatus("");
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
			// Now save the file.
			TMXFile.SaveTo(Output, true);
		}
		
		/// <summary>
		/// Two passes over LanguagePairs. The first only counts, so the progress total is known
		/// before any unit is loaded. A bidirectional pair is counted in both directions.
		/// </summary>
		void ComputeTranslationUnits()
		{
			int total = 0;
			string sourceLanguage;
			string targetLanguage;
			
			// Figure out how many segment pairs total
			foreach (LanguagePair pair in LanguagePairs)
			{
				sourceLanguage = pair.SourceLanguage.Code;
				targetLanguage = pair.TargetLanguage.Code;
				
				// First count the size of set at the beginning to set the progress.	
				total += LingoDatabaseWrapper.FindExactSegmentPairsCount(sourceLanguage, targetLanguage);
			
				if (pair.IsBidirectional == true)
					// Flip source/target languages to get all translations
					total += LingoDatabaseWrapper.FindExactSegmentPairsCount(targetLanguage, sourceLanguage);
			}

			ExecContext.SetProgress(0, total);

			// Get each pair
			foreach (LanguagePair pair in LanguagePairs)
			{
				sourceLanguage = pair.SourceLanguage.Code;
				targetLanguage = pair.TargetLanguage.Code;
					
				// Query the alignments
				var segs = LoadPairs(sourceLanguage, targetLanguage);

				ExecContext.SetProgress2(0, segs.Count());
				
				int count = 0;
				foreach (TranslationUnit unit in segs)
				{
					ThrowOnAborted();
										
					TMXFile.AddUnit(unit);

					// In a bidirectional situation set the source language to null so 
					// it will use the tuv element languages regardless of order. In
					// one direction we must mark the source language for TMX
					if (pair.IsBidirectional == true)
						unit.SourceLanguage = null;
					else
						unit.SourceLanguage = sourceLanguage;
						
					count++;
					ExecContext.IncProgress2(1);
					ExecContext.IncProgress(1);
					
					ExecContext.SetStatus("Translation units exported: {0} of {1}", count, total);
					
					// TMXFile.PartialUncache runs every 10,000 units and again after each pair, so
					// a long export is processed in batches. For example, 25,000 units trigger it
					// at 10,000, at 20,000 and at the end.
					if (count % 10000 == 0) 
					{
						TMXFile.PartialUncache();
					}
				}
				TMXFile.PartialUncache();
				ExecContext.IncProgress(1);
			}
			
			
		}

		IEnumerable<TranslationUnit> LoadPairs(string sourceLanguage, string targetLanguage)
		{
			// A preset SegmentPairs list is returned for every language pair, whatever the
			// languages.
			if (SegmentPairs != null)
				return SegmentPairs;

			// The IsDBUpdate path needs the concrete LingoTranslationMemoryDatabaseWrapper. The
			// cast throws InvalidCastException for any other implementation.
			if (!IsDBUpdate)
				return LingoDatabaseWrapper.FindExactSegmentPairs(sourceLanguage, targetLanguage, IsDBUpdate);
			else 
				return ((LingoTranslationMemoryDatabaseWrapper)LingoDatabaseWrapper).FindExactSegmentPairsOld(sourceLanguage, targetLanguage, IsDBUpdate);
		}
	}
}
