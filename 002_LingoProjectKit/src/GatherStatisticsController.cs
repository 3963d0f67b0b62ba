/*
 * Measures translation progress for a project's files and writes it into two reports: an HTML
 * document in Report, with one table per file and language plus a summary table, and an XML
 * document assigned to XMLReport. Process walks every target language and every gathered file. For
 * each file it loads the target XLIFF for that language or, if there is none, a string map, and
 * ProcessXliff or ProcessStringMap adds to the shared segment, word and character counters.
 * Segments that are not yet translated go through ProcessWord, which asks the translation memory
 * for a suggestion and files the segment in a match tier by its rank. Per-file figures come from
 * snapshotting the counters before each file and subtracting afterwards, while repeated text is
 * tracked in dictionaries and added to the duplicate counters once per language. The hooks
 * ProcessResource and ProcessSuggestion do nothing here, so in this class suggestions are counted
 * but never written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XliffKit;
using TELTATRO.XmlKit;
using TELTATRO.CoreKit;
using System.IO;

namespace TELTATRO.LingoProjectKit
{
    /// <summary>
    /// Counters are auto-properties with protected setters, so subclasses can add to them; this
    /// class only ever increments them.
    /// </summary>
    public class GatherStatisticsController : LingoFileProcessController
    {
        /// <summary>
        /// Public array holding the ASCII space, the common ASCII punctuation and symbol
        /// characters, and the ideographic full stop.
        /// </summary>
        public char[] charsToExcludeFromCount = new char[] { ' ', ',', '.', '?', ';', ':', '\"', '!', '#', '$', '%', '^', '&', '@', '*', '(', ')', '-', '_', '+', '=', '`', '~', '{', '}', '[', ']', '|', '/', '\\', '<', '>', '。' };

        #region Data members

        /// <summary>
        /// Stores the project and translation memory and starts with an empty HTML report and empty
        /// dictionaries; every counter starts at zero and is only added to, so totals build up over
        /// every Process call on the same instance.
        /// </summary>
        public GatherStatisticsController(LingoProject proj, ITranslationMemoryController tm)
        {
            Project = proj;
            Report = new XmlDocument();
            TranslationMemory = tm;
            DuplicateChecker = new Dictionary<string, int>();
            XPaths = new Dictionary<string, string>();
            MissingNodes = new Dictionary<IUrl, string>();
        }

        /// <summary>
        /// When a subclass returns true, Process drops a file from both reports if processing it
        /// added no non-duplicate segments; here it is false, so such a file gets a "(nothing to
        /// translate)" heading instead.
        /// </summary>
        protected virtual bool SkipEmpties => false;

        public override IUrl ReportUrl => Project.ReportUrl;

        /// <summary>
        /// Restricts the run to the single language in GatherStatisticsLanguage when it is set; a
        /// null or empty value means every project language is processed, each in its own pass of
        /// Process.
        /// </summary>
        public override StringList TargetLanguages
        {
            get
            {
                if( string.IsNullOrEmpty( Project.GatherStatisticsLanguage ) )
                    return Project.Languages;

                StringList sl = new StringList();
                sl.Add( Project.GatherStatisticsLanguage );
                return sl;
            }
        }

        protected virtual bool BailOnMissingXpaths => true;

        /// <summary>
        /// Sum of all nine word categories. Process reads it before and after each file, so the
        /// difference is that file's word count; duplicate words only rise after all of a
        /// language's files (or through ProcessDuplicate), so per-file differences leave duplicates
        /// out.
        /// </summary>
        public int WordCount
        {
            get
            {
                return DuplicateWords + NoMatchWords + TranslatedWords + BarelyFuzzyWords
                    + OKFuzzyWords + GoodFuzzyWords + AlmostExactWords + ExactMatchWords + ContextMatchWords;
            }
        }

        /// <summary>
        /// Same nine-way sum for segments; the per-file segment difference also decides whether a
        /// file counts as empty.
        /// </summary>
        public int SegmentCount
        {
            get
            {
                return DuplicateSegments + NoMatchSegments + TranslatedSegments + BarelyFuzzySegments
                    + OKFuzzySegments + GoodFuzzySegments + AlmostExactSegments + ExactMatchSegments + ContextMatchSegments;
            }
        }

        /// <summary>
        /// Same nine-way sum for characters, as measured by CountSegmentCharacters.
        /// </summary>
        public int CharacterCount
        {
            get
            {
                return DuplicateCharacters + NoMatchCharacters + TranslatedCharacters + BarelyFuzzyCharacters
                    + OKFuzzyCharacters + GoodFuzzyCharacters + AlmostExactCharacters + ExactMatchCharacters + ContextMatchCharacters;
            }
        }

        /// <summary>
        /// ProcessDuplicate keys this by segment text across the whole instance: 0 after a text's
        /// first sighting, plus one for each later sighting.
        /// </summary>
        protected Dictionary<string, int> DuplicateChecker
        {
            get;
            set;
        }

        /// <summary>
        /// Duplicate counters rise in two places: Process adds each language's repeat counts after
        /// that language's files, and ProcessDuplicate adds one repeat at a time as it finds them.
        /// </summary>
        public int DuplicateWords
        {
            get;
            protected set;
        }

        public int BarelyFuzzyWords
        {
            get;
            protected set;
        }

        public int OKFuzzyWords
        {
            get;
            protected set;
        }

        public int GoodFuzzyWords
        {
            get;
            protected set;
        }

        public int AlmostExactWords
        {
            get;
            protected set;
        }

        public int ExactMatchWords
        {
            get;
            protected set;
        }

        public int ContextMatchWords
        {
            get;
            protected set;
        }

        public int TranslatedWords
        {
            get;
            protected set;
        }

        public int NoMatchWords
        {
            get;
            protected set;
        }

        public int DuplicateSegments
        {
            get;
            protected set;
        }

        public int BarelyFuzzySegments
        {
            get;
            protected set;
        }

        public int OKFuzzySegments
        {
            get;
            protected set;
        }

        public int GoodFuzzySegments
        {
            get;
            protected set;
        }

        public int AlmostExactSegments
        {
            get;
            protected set;
        }

        public int ExactMatchSegments
        {
            get;
            protected set;
        }

        public int ContextMatchSegments
        {
            get;
            protected set;
        }

        public int TranslatedSegments
        {
            get;
            protected set;
        }

        public int NoMatchSegments
        {
            get;
            protected set;
        }

        public int DuplicateCharacters
        {
            get;
            protected set;
        }

        public int BarelyFuzzyCharacters
        {
            get;
            protected set;
        }

        public int OKFuzzyCharacters
        {
            get;
            protected set;
        }

        public int GoodFuzzyCharacters
        {
            get;
            protected set;
        }

        public int AlmostExactCharacters
        {
            get;
            protected set;
        }

        public int ExactMatchCharacters
        {
            get;
            protected set;
        }

        public int ContextMatchCharacters
        {
            get;
            protected set;
        }

        public int TranslatedCharacters
        {
            get;
            protected set;
        }

        public int NoMatchCharacters
        {
            get;
            protected set;
        }

        protected int Threshold
        {
            get;
            set;
        }

        #endregion

        #region Logging

        public override string ReportTitle
        {
            get
            {
                return "Compute Statistics";
            }
        }

        public override string LogDescription
        {
            get
            {
                // Falls back to a generic sentence when no project is set, since the specific one
                // reads Project.SourceUrl.
                if( Project == null )
                    return "Calculated the current progress of the project";
                return string.Format( "Calculated the current progress of {0}", Project.SourceUrl.ToUIString() );
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds the same element as the five-argument overload and adds Min and Max attributes
        /// with a percent sign, so 95 and 99 become "95%" and "99%"; Process uses it for the four
        /// fuzzy bands.
        /// </summary>
        protected XmlElement GetXMLNode( XmlDocument parentXML, string nodeName, int wordCount, int segCount, int charCount, int min, int max )
        {
            XmlElement returnElement = GetXMLNode( parentXML, nodeName, wordCount, segCount, charCount );
            returnElement.SetAttribute( "Min", min.ToString() + "%" );
            returnElement.SetAttribute( "Max", max.ToString() + "%" );

            return returnElement;
        }

        /// <summary>
        /// Creates an element in parentXML without attaching it; its characters, words and segments
        /// attributes hold the counts as decimal text, and the caller appends it where it belongs.
        /// </summary>
        protected XmlElement GetXMLNode( XmlDocument parentXML, string nodeName, int wordCount, int segCount, int charCount )
        {
            XmlElement returnElement = parentXML.CreateElement( nodeName );
            returnElement.SetAttribute( "characters", charCount.ToString() );
            returnElement.SetAttribute( "words", wordCount.ToString() );
            returnElement.SetAttribute( "segments", segCount.ToString() );

            return returnElement;
        }

        /// <summary>
        /// Order matters: the XML skeleton and HTML head and body are set up first, then every file
        /// is processed once per language, and only then are the summary XML and summary table
        /// written from the accumulated counters.
        /// </summary>
        public override void Process()
        {
            // The file list is materialized once because it is walked again for every target
            // language.
            List<IUrl> fileList = GatherFiles().ToList();

            SetProgress( 0, fileList.Count );

            //create the XMLDocument for the multiple file statistics
            XmlDocument multipleFileStatsXML = new XmlDocument();
            // Root of the XML report: a project element named after the project's source URL name,
            // or with an empty name when that name is null.
            XmlElement projectElement = multipleFileStatsXML.CreateElement( "project" );
            string projectName = Project.SourceUrl.Name ?? "";
            projectElement.SetAttribute( "name", projectName );
            multipleFileStatsXML.AppendChild( projectElement );

            // One translationMemory element for each connection of the project's TM controller,
            // recording its database name and, as "True" or "False", whether its connection URL is
            // a local file.
            foreach( ITranslationMemoryConnection tmConn in Project.ProjectTMController.TMConnections )
            {
                XmlElement tmNameElement = multipleFileStatsXML.CreateElement( "translationMemory" );
                tmNameElement.SetAttribute( "name", tmConn.DatabaseName );
                tmNameElement.SetAttribute( "local", tmConn.ConnectionUrl.IsLocalFile.ToString() );
                projectElement.AppendChild( tmNameElement );
            }

            // Attached now, ahead of the file elements, but only filled after every language is
            // done, so it holds totals across all languages.
            XmlElement summaryElement = multipleFileStatsXML.CreateElement( "summary" );
            projectElement.AppendChild( summaryElement );

            // A fresh report has no content, so it gets an html root before head and body are
            // looked up; a report that already holds content from an earlier run keeps it.
            if( string.IsNullOrEmpty( Report.InnerXml ) )
                Report.InnerXml = "<html/>";

            XmlNode headNode = XmlNodeWrapper.AcquireChild( Report.DocumentElement, "head" );

            // The head gets a UTF-8 content-type meta tag and a Helvetica body style.
            XmlNode metaNode = XmlNodeWrapper.AcquireChild( headNode, "meta" );
            XmlNodeWrapper.SetAttributeString( metaNode, "http-equiv", "Content-Type" );
            XmlNodeWrapper.SetAttributeString( metaNode, "content", "text/xml;charset=utf-8;doctype='http://www.w3.org/xhtml.dtd'" );

            XmlNode styleNode = XmlNodeWrapper.AcquireChild( headNode, "style" );
            XmlNodeWrapper.SetAttributeString( styleNode, "type", "text/css" );
            styleNode.InnerText = "body { font-family: \"Helvetica\"; }";

            XmlNode bodyNode = XmlNodeWrapper.AcquireChild( Report.DocumentElement, "body" );

            // The summary div receives the project heading and total table; the individualFiles
            // div receives one div for each file and language.
            XmlNode summaryNode = XmlNodeWrapper.AquireChildWithAttribute( bodyNode, "div", "id", "summary" );

            XmlNode individualFiles = XmlNodeWrapper.AquireChildWithAttribute( bodyNode, "div", "id", "individualFiles" );

            XmlNode title = XmlNodeWrapper.AcquireChild( summaryNode, "h1" );
            title.InnerText = string.Format( "Statistics for {0}", Project.SourceUrl.Name );

            ExecContext.SetStatus2( "Processing files..." );

            Dictionary<string, int> duplicateDict = new Dictionary<string, int>();

            foreach( string lang in TargetLanguages )
            {
                // A new repeat dictionary for each language, shared by every file of that
                // language, so text only counts as a duplicate against text already seen in the
                // same language.
                duplicateDict = new Dictionary<string, int>();
                foreach( IUrl fileUrl in fileList )
                {
                    // Checked before each file so a cancel request stops the run between files.
                    ThrowOnAborted();

                    IncProgress( 1 );

                    IUrl targetUrl = Project.GetTargetUrl( fileUrl );

                    // Snapshot of every counter before the file; after processing, each snapshot
                    // is replaced by the counter minus the snapshot, which is this file's share.
                    // For example NoMatchWords of 120 before and 150 after means the file added 30
                    // no-match words.
                    int tempWords = WordCount;
                    int tempContextMatchWords = ContextMatchWords;
                    int tempExactMatchWords = ExactMatchWords;
                    int tempAlmostExactWords = AlmostExactWords;
                    int tempGoodFuzzyWords = GoodFuzzyWords;
                    int tempOKFuzzyWords = OKFuzzyWords;
                    int tempBarelyFuzzyWords = BarelyFuzzyWords;
                    int tempTranslatedWords = TranslatedWords;
                    int tempNoMatchWords = NoMatchWords;

                    // Duplicate figures for the file are not counter differences; they are built
                    // further down from the repeat counts returned by ProcessXliff or
                    // ProcessStringMap.
                    int tempDeltaTMWords = 0;

                    int tempSegments = SegmentCount;
                    int tempContextMatchSegments = ContextMatchSegments;
                    int tempExactMatchSegments = ExactMatchSegments;
                    int tempAlmostExactSegments = AlmostExactSegments;
                    int tempGoodFuzzySegments = GoodFuzzySegments;
                    int tempOKFuzzySegments = OKFuzzySegments;
                    int tempBarelyFuzzySegments = BarelyFuzzySegments;
                    int tempTranslatedSegments = TranslatedSegments;
                    int tempNoMatchSegments = NoMatchSegments;

                    int tempTMMatches = 0;

                    int tempCharacters = CharacterCount;
                    int tempContextMatchCharacters = ContextMatchCharacters;
                    int tempExactMatchCharacters = ExactMatchCharacters;
                    int tempAlmostExactCharacters = AlmostExactCharacters;
                    int tempGoodFuzzyCharacters = GoodFuzzyCharacters;
                    int tempOKFuzzyCharacters = OKFuzzyCharacters;
                    int tempBarelyFuzzyCharacters = BarelyFuzzyCharacters;
                    int tempTranslatedCharacters = TranslatedCharacters;
                    int tempNoMatchCharacters = NoMatchCharacters;

                    int tempDeltaTMCharacters = 0;

                    // Loads the XLIFF for this language at the file's target URL; a null result
                    // sends the file down the non-XLIFF path.
                    XliffFile xlf = XliffFile.GetXliff( targetUrl, lang );

                    Dictionary<string, int> dict;

                    if( xlf != null )
                    {
                        ExecContext.IndentLog( "standard", +1 ); // ================================
                        // duplicateDict is passed in so repeats are tracked across files, while
                        // dict receives this file's own repeat counts.
                        dict = ProcessXliff( xlf, duplicateDict );
                        ExecContext.IndentLog( "standard", -1 ); // ================================
                    }
                    else
                    {
                        // Images go to ProcessResource, which does nothing in this class, and they
                        // get no report entry.
                        if( fileUrl.HasExtensionIn( LingoProject.ImageExtensionList ) )
                        {
                            ProcessResource( fileUrl );
                            continue;
                        }
                        // XML files whose name without ".xml" ends in .ppt, .doc or .docx, such as
                        // "slides.doc.xml", are skipped with no statistics and no report entry.
                        if( fileUrl.HasExtensionIn( "xml" ) && fileUrl.RemoveExtension().HasExtensionIn( "ppt;doc;docx" ) )
                            continue;

                        ExecContext.IndentLog( "standard", +1 ); // ================================

                        // Any other file is counted through a string map: the project's index map
                        // when the URL is the index-map file, the concept map otherwise.
                        if( fileUrl.Equals( Project.IndexMapUrl ) )
                            dict = ProcessStringMap( Project.IndexMap, duplicateDict, lang );
                        else
                            dict = ProcessStringMap( Project.ConceptMap, duplicateDict, lang );

                        ExecContext.IndentLog( "standard", -1 ); // ================================
                    }

                    // Non-duplicate segments this file added; zero means nothing was counted,
                    // which either skips the file or marks it as having nothing to translate.
                    tempSegments = SegmentCount - tempSegments;

                    if( tempSegments == 0 && SkipEmpties )
                        continue;

                    tempWords = WordCount - tempWords;

                    tempContextMatchWords = ContextMatchWords - tempContextMatchWords;
                    tempExactMatchWords = ExactMatchWords - tempExactMatchWords;
                    tempAlmostExactWords = AlmostExactWords - tempAlmostExactWords;
                    tempGoodFuzzyWords = GoodFuzzyWords - tempGoodFuzzyWords;
                    tempOKFuzzyWords = OKFuzzyWords - tempOKFuzzyWords;
                    tempBarelyFuzzyWords = BarelyFuzzyWords - tempBarelyFuzzyWords;
                    tempTranslatedWords = TranslatedWords - tempTranslatedWords;
                    tempNoMatchWords = NoMatchWords - tempNoMatchWords;

                    tempContextMatchSegments = ContextMatchSegments - tempContextMatchSegments;
                    tempExactMatchSegments = ExactMatchSegments - tempExactMatchSegments;
                    tempAlmostExactSegments = AlmostExactSegments - tempAlmostExactSegments;
                    tempGoodFuzzySegments = GoodFuzzySegments - tempGoodFuzzySegments;
                    tempOKFuzzySegments = OKFuzzySegments - tempOKFuzzySegments;
                    tempBarelyFuzzySegments = BarelyFuzzySegments - tempBarelyFuzzySegments;
                    tempTranslatedSegments = TranslatedSegments - tempTranslatedSegments;
                    tempNoMatchSegments = NoMatchSegments - tempNoMatchSegments;

                    tempCharacters = CharacterCount - tempCharacters;

                    tempContextMatchCharacters = ContextMatchCharacters - tempContextMatchCharacters;
                    tempExactMatchCharacters = ExactMatchCharacters - tempExactMatchCharacters;
                    tempAlmostExactCharacters = AlmostExactCharacters - tempAlmostExactCharacters;
                    tempGoodFuzzyCharacters = GoodFuzzyCharacters - tempGoodFuzzyCharacters;
                    tempOKFuzzyCharacters = OKFuzzyCharacters - tempOKFuzzyCharacters;
                    tempBarelyFuzzyCharacters = BarelyFuzzyCharacters - tempBarelyFuzzyCharacters;
                    tempTranslatedCharacters = TranslatedCharacters - tempTranslatedCharacters;
                    tempNoMatchCharacters = NoMatchCharacters - tempNoMatchCharacters;

                    // Looks for a div left by an earlier run for this file and language: among the
                    // language's divs, the last whose originalUrl equals the target URL relative
                    // to the base URL wins; if none matches, a new div is appended.
                    XmlNodeList nodeList = XmlNodeWrapper.LookupDescendantsWithAttribute( individualFiles, "div", "TorbeTra:language", lang );
                    XmlNode fileDiv = null;
                    foreach( XmlNode node in nodeList )
                    {
                        if( XmlNodeWrapper.GetTorbeTraAttributeString( node, "originalUrl", string.Empty ) == targetUrl.ToRelative( Project.BaseUrl ).ToString() )
                            fileDiv = node;
                    }
                    if( fileDiv == null )
                        fileDiv = XmlNodeWrapper.AddChild( individualFiles, "div" );

                    // Both attributes are written every time so the lookup above finds this div on
                    // the next run.
                    XmlNodeWrapper.SetAttribute( fileDiv, "TorbeTra:originalUrl", Project.BaseUrl, targetUrl );

                    XmlNodeWrapper.SetAttribute( fileDiv, "TorbeTra:language", lang );

                    // The heading names the source file and, when the project has more than one
                    // language, appends that language's display name from XmlLanguageManager.
                    XmlNode fileTitle = XmlNodeWrapper.AcquireChild( fileDiv, "h3" );
                    fileTitle.InnerText = string.Format( "Statistics for {0}",
                        Project.GetSourceUrl( fileUrl ).ToUIString() +
                        ( Project.Languages.Count > 1 ? " - " + XmlLanguageManager.Shared[ lang ].Language : string.Empty ) );

                    if( tempSegments == 0 )
                    {
                        fileTitle.InnerText += ": (nothing to translate)";
                        ExecContext.IndentLog( "standard", -1 );
                        continue;
                    }
                    // The table is built as markup text and assigned to InnerXml in one step; the
                    // header order Segments, Words, Characters matches MakeRow's cell order.
                    XmlNode tableNode = XmlNodeWrapper.AcquireChild( fileDiv, "table" );

                    StringBuilder reportTable = new StringBuilder( "<thead><tr><th>" );

                    reportTable.Append( "Match Types" );
                    reportTable.Append( "</th><th>" );
                    reportTable.Append( "Segments" );
                    reportTable.Append( "</th><th>" );
                    reportTable.Append( "Words" );
                    reportTable.Append( "</th><th>" );
                    reportTable.Append( "Characters" );
                    reportTable.Append( "</th></tr></thead><tbody>" );

                    // dict values are repeat counts: 0 for a text's first sighting and one more
                    // for each repeat. Each repeat adds the segment's words and characters, so a
                    // four-word segment with value 2 gives 2 segments and 8 words.
                    foreach( KeyValuePair<string, int> kvp in dict )
                    {
                        if( kvp.Value != 0 )
                        {
                            tempTMMatches += kvp.Value;
                            tempDeltaTMWords += kvp.Value * CountSegmentWords( kvp.Key );
                            tempDeltaTMCharacters += kvp.Value * CountSegmentCharacters( kvp.Key );
                        }
                    }

                    // The XML file element mirrors the HTML table but always writes real numbers
                    // for every band, with no N/A rule.
                    XmlElement fileElement = multipleFileStatsXML.CreateElement( "file" );
                    XmlNodeWrapper.SetAttribute( fileElement, "location", fileUrl.ToRelative( Project.BaseUrl ).ToFileSystemPath() );
                    XmlNodeWrapper.SetAttribute( fileElement, "targetLanguage", lang );
                    XmlNodeWrapper.SetAttribute( fileElement, "sourceLanguage", Project.SourceLanguage );
                    projectElement.AppendChild( fileElement );

                    fileElement.AppendChild( GetXMLNode( multipleFileStatsXML, "duplicates", tempDeltaTMWords, tempTMMatches, tempDeltaTMCharacters ) );
                    fileElement.AppendChild( GetXMLNode( multipleFileStatsXML, "translated", tempTranslatedWords, tempTranslatedSegments, tempTranslatedCharacters ) );
                    fileElement.AppendChild( GetXMLNode( multipleFileStatsXML, "context_Match", tempContextMatchWords, tempContextMatchSegments, tempContextMatchCharacters ) );
                    fileElement.AppendChild( GetXMLNode( multipleFileStatsXML, "exact_Match", tempExactMatchWords, tempExactMatchSegments, tempExactMatchCharacters ) );
                    fileElement.AppendChild( GetXMLNode( multipleFileStatsXML, "fuzzy_High", tempAlmostExactWords, tempAlmostExactSegments, tempAlmostExactCharacters, 95, 99 ) );
                    fileElement.AppendChild( GetXMLNode( multipleFileStatsXML, "fuzzy_Med1", tempGoodFuzzyWords, tempGoodFuzzySegments, tempGoodFuzzyCharacters, 85, 94 ) );
                    fileElement.AppendChild( GetXMLNode( multipleFileStatsXML, "fuzzy_Med2", tempOKFuzzyWords, tempOKFuzzySegments, tempOKFuzzyCharacters, 75, 84 ) );
                    fileElement.AppendChild( GetXMLNode( multipleFileStatsXML, "fuzzy_Low", tempBarelyFuzzyWords, tempBarelyFuzzySegments, tempBarelyFuzzyCharacters, 50, 74 ) );
                    fileElement.AppendChild( GetXMLNode( multipleFileStatsXML, "no_Match", tempNoMatchWords, tempNoMatchSegments, tempNoMatchCharacters ) );
                    // Totals add the repeat figures to the non-duplicate differences, because the
                    // overall counts did not include this file's duplicates.
                    fileElement.AppendChild( GetXMLNode( multipleFileStatsXML, "totals", tempWords + tempDeltaTMWords, tempSegments + tempTMMatches, tempCharacters + tempDeltaTMCharacters ) );

                    reportTable.Append( MakeRow( StatisticsRow.Duplicate, "Duplicates", tempTMMatches, tempDeltaTMWords, tempDeltaTMCharacters ) );
                    reportTable.Append( MakeRow( StatisticsRow.Translated, "Translated", tempTranslatedSegments, tempTranslatedWords, tempTranslatedCharacters ) );
                    reportTable.Append( MakeRow( StatisticsRow.ContextMatch, "101%", tempContextMatchSegments, tempContextMatchWords, tempContextMatchCharacters ) );
                    reportTable.Append( MakeRow( StatisticsRow.ExactMatch, "100%", tempExactMatchSegments, tempExactMatchWords, tempExactMatchCharacters ) );
                    // A fuzzy band shows N/A whenever the TM's suggestion threshold is above the
                    // band's lower bound. With threshold 80, the 95–99 and 85–94 bands show
                    // counts, while 75–84 (80 > 75) and 50–74 show N/A; with no TM every band
                    // shows counts.
                    if( TranslationMemory != null && TranslationMemory.SuggestionThreshold > 95 )
                        reportTable.Append( MakeNARow( StatisticsRow.AlmostMatch, "95% - 99%" ) );
                    else
                        reportTable.Append( MakeRow( StatisticsRow.AlmostMatch, "95% - 99%", tempAlmostExactSegments, tempAlmostExactWords, tempAlmostExactCharacters ) );

                    if( TranslationMemory != null && TranslationMemory.SuggestionThreshold > 85 )
                        reportTable.Append( MakeNARow( StatisticsRow.GoodFuzzy, "85% - 94%" ) );
                    else
                        reportTable.Append( MakeRow( StatisticsRow.GoodFuzzy, "85% - 94%", tempGoodFuzzySegments, tempGoodFuzzyWords, tempGoodFuzzyCharacters ) );

                    if( TranslationMemory != null && TranslationMemory.SuggestionThreshold > 75 )
                        reportTable.Append( MakeNARow( StatisticsRow.OKFuzzy, "75% - 84%" ) );
                    else
                        reportTable.Append( MakeRow( StatisticsRow.OKFuzzy, "75% - 84%", tempOKFuzzySegments, tempOKFuzzyWords, tempOKFuzzyCharacters ) );

                    if( TranslationMemory != null && TranslationMemory.SuggestionThreshold > 50 )
                        reportTable.Append( MakeNARow( StatisticsRow.BarelyFuzzy, "50% - 74%" ) );
                    else
                        reportTable.Append( MakeRow( StatisticsRow.BarelyFuzzy, "50% - 74%", tempBarelyFuzzySegments, tempBarelyFuzzyWords, tempBarelyFuzzyCharacters ) );

                    reportTable.Append( MakeRow( StatisticsRow.NoMatch, "No Match", tempNoMatchSegments, tempNoMatchWords, tempNoMatchCharacters ) );
                    reportTable.Append( MakeRow( StatisticsRow.Total, "Total", tempSegments + tempTMMatches, tempWords + tempDeltaTMWords, tempCharacters + tempDeltaTMCharacters ) );

                    reportTable.Append( "</tbody>" );

                    // Replaces the table's contents as a whole, so a rerun rewrites the rows
                    // instead of appending to them.
                    tableNode.InnerXml = reportTable.ToString();

                    ExecContext.IndentLog( "standard", -1 );
                }

                // After all files of the language, its repeat counts go into the duplicate
                // counters. A sentence that appears in three files of this language has value 2,
                // adding 2 segments and twice its words and characters.
                foreach( KeyValuePair<string, int> kvp in duplicateDict )
                {
                    if( kvp.Value != 0 )
                    {
                        DuplicateSegments += kvp.Value;
                        DuplicateWords += kvp.Value * CountSegmentWords( kvp.Key );
                        DuplicateCharacters += kvp.Value * CountSegmentCharacters( kvp.Key );
                    }
                }
            }

            StringBuilder totalReportTable = new StringBuilder( "<thead><tr><th>" );
            totalReportTable.Append( "Match Types" );
            totalReportTable.Append( "</th><th>" );
            totalReportTable.Append( "Segments" );
            totalReportTable.Append( "</th><th>" );
            totalReportTable.Append( "Words" );
            totalReportTable.Append( "</th><th>" );
            totalReportTable.Append( "Characters" );
            totalReportTable.Append( "</th></tr></thead><tbody>" );

            // The summary XML reads the running counters, so it covers every language processed
            // plus anything counted by earlier Process calls on this instance.
            summaryElement.AppendChild( GetXMLNode( multipleFileStatsXML, "duplicates", DuplicateWords, DuplicateSegments, DuplicateCharacters ) );
            summaryElement.AppendChild( GetXMLNode( multipleFileStatsXML, "translated", TranslatedWords, TranslatedSegments, TranslatedCharacters ) );
            summaryElement.AppendChild( GetXMLNode( multipleFileStatsXML, "context_Match", ContextMatchWords, ContextMatchSegments, ContextMatchCharacters ) );
            summaryElement.AppendChild( GetXMLNode( multipleFileStatsXML, "exact_Match", ExactMatchWords, ExactMatchSegments, ExactMatchCharacters ) );
            summaryElement.AppendChild( GetXMLNode( multipleFileStatsXML, "fuzzy_High", AlmostExactWords, AlmostExactSegments, AlmostExactCharacters, 95, 99 ) );
            summaryElement.AppendChild( GetXMLNode( multipleFileStatsXML, "fuzzy_Med1", GoodFuzzyWords, GoodFuzzySegments, GoodFuzzyCharacters, 85, 94 ) );
            summaryElement.AppendChild( GetXMLNode( multipleFileStatsXML, "fuzzy_Med2", OKFuzzyWords, OKFuzzySegments, OKFuzzyCharacters, 75, 84 ) );
            summaryElement.AppendChild( GetXMLNode( multipleFileStatsXML, "fuzzy_Low", BarelyFuzzyWords, BarelyFuzzySegments, BarelyFuzzyCharacters, 50, 74 ) );
            summaryElement.AppendChild( GetXMLNode( multipleFileStatsXML, "no_Match", NoMatchWords, NoMatchSegments, NoMatchCharacters ) );
            summaryElement.AppendChild( GetXMLNode( multipleFileStatsXML, "totals", WordCount, SegmentCount, CharacterCount ) );

            // XMLReport is set before the HTML summary table is built; both read the same
            // counters.
            XMLReport = multipleFileStatsXML;

            totalReportTable.Append( MakeRow( StatisticsRow.Duplicate, "Duplicates", DuplicateSegments, DuplicateWords, DuplicateCharacters ) );
            totalReportTable.Append( MakeRow( StatisticsRow.Translated, "Translated", TranslatedSegments, TranslatedWords, TranslatedCharacters ) );
            totalReportTable.Append( MakeRow( StatisticsRow.ContextMatch, "101%", ContextMatchSegments, ContextMatchWords, ContextMatchCharacters ) );
            totalReportTable.Append( MakeRow( StatisticsRow.ExactMatch, "100%", ExactMatchSegments, ExactMatchWords, ExactMatchCharacters ) );
            // Same N/A rule as the per-file tables, applied to the totals.
            if( TranslationMemory != null && TranslationMemory.SuggestionThreshold > 95 )
                totalReportTable.Append( MakeNARow( StatisticsRow.AlmostMatch, "95% - 99%" ) );
            else
                totalReportTable.Append( MakeRow( StatisticsRow.AlmostMatch, "95% - 99%", AlmostExactSegments, AlmostExactWords, AlmostExactCharacters ) );

            if( TranslationMemory != null && TranslationMemory.SuggestionThreshold > 85 )
                totalReportTable.Append( MakeNARow( StatisticsRow.GoodFuzzy, "85% - 94%" ) );
            else
                totalReportTable.Append( MakeRow( StatisticsRow.GoodFuzzy, "85% - 94%", GoodFuzzySegments, GoodFuzzyWords, GoodFuzzyCharacters ) );

            if( TranslationMemory != null && TranslationMemory.SuggestionThreshold > 75 )
                totalReportTable.Append( MakeNARow( StatisticsRow.OKFuzzy, "75% - 84%" ) );
            else
                totalReportTable.Append( MakeRow( StatisticsRow.OKFuzzy, "75% - 84%", OKFuzzySegments, OKFuzzyWords, OKFuzzyCharacters ) );

            if( TranslationMemory != null && TranslationMemory.SuggestionThreshold > 50 )
                totalReportTable.Append( MakeNARow( StatisticsRow.BarelyFuzzy, "50% - 74%" ) );
            else
                totalReportTable.Append( MakeRow( StatisticsRow.BarelyFuzzy, "50% - 74%", BarelyFuzzySegments, BarelyFuzzyWords, BarelyFuzzyCharacters ) );

            totalReportTable.Append( MakeRow( StatisticsRow.NoMatch, "No Match", NoMatchSegments, NoMatchWords, NoMatchCharacters ) );
            // Here the totals come straight from the overall counts, which by now include every
            // language's duplicates.
            totalReportTable.Append( MakeRow( StatisticsRow.Total, "Total", SegmentCount, WordCount, CharacterCount ) );

            totalReportTable.Append( "</tbody>" );

            XmlNode summaryTable = XmlNodeWrapper.AcquireChild( summaryNode, "table" );
            summaryTable.InnerXml = totalReportTable.ToString();

            // HandleMissingNodes is called only when at least one URL was recorded.
            if( MissingNodes.Count > 0 )
                HandleMissingNodes();
        }

        /// <summary>
        /// Overload used through the base class: a fresh repeat dictionary and an empty target
        /// language, so no repeats are shared with other files and the file property is recorded
        /// with an empty language.
        /// </summary>
        protected override Dictionary<string, int> ProcessStringMap( LingoStringMap lingoStringMap )
        {
            return ProcessStringMap( lingoStringMap, new Dictionary<string, int>(), string.Empty );
        }

        /// <summary>
        /// Each entry is either counted as already handled, from its status or target text, or sent
        /// to ProcessWord for a TM tier. Returns this map's repeat counts, and projectDup gains the
        /// same counts. The map is saved and its status recorded only when at least one entry was
        /// counted as handled.
        /// </summary>
        protected virtual Dictionary<string, int> ProcessStringMap( LingoStringMap lingoStringMap,
            Dictionary<string, int> projectDup, string targetLanguage )
        {
            // This map's repeat counts keyed by source text; returned to Process for the per-file
            // duplicate row.
            Dictionary<string, int> dupcounter = new Dictionary<string, int>();

            // Counts handled entries plus any the suggestion callback marks; it drives saving and
            // the file status below.
            int changed = 0;
            ITokenizedString prevSeg = TokenizedString.Empty;
            ITokenizedString nextSeg = TokenizedString.Empty;
            int index = 0;

            foreach( LingoStringMapEntry entry in lingoStringMap.Entries )
            {
                string str = entry.SourceValue;

                string currentTranslation = entry.NewTargetValue;

                // With a TM that accepts segments, any entry whose new target is non-empty and
                // differs from the source is promoted to AcceptedTranslation before
                // classification, so it counts as Translated below.
                if( str != currentTranslation && currentTranslation != "" && TranslationMemory != null && TranslationMemory.AcceptSegments )
                {
                    entry.Status = SegmentStatus.AcceptedTranslation;
                }

                // Handled means one of these four statuses, or a non-empty target that differs
                // from the source; an entry whose target equals its source and that has none of
                // these statuses counts as untranslated.
                if( entry.Status == SegmentStatus.ApprovedTranslation ||
                    entry.Status == SegmentStatus.AcceptedTranslation ||

                    entry.Status == SegmentStatus.AcceptedContext ||
                    entry.Status == SegmentStatus.Duplicate ||

                    ( entry.NewTargetValue != "" && entry.NewTargetValue != entry.SourceValue ) )
                {

                    int tempWords = CountSegmentWords( str );
                    int tempCharacters = CountSegmentCharacters( str );

                    if( entry.Status == SegmentStatus.ApprovedTranslation )
                    {
                        ExactMatchSegments += 1;
                        ExactMatchWords += tempWords;
                        ExactMatchCharacters += tempCharacters;
                    }
                    else if( entry.Status == SegmentStatus.Duplicate )
                    {
                        // A Duplicate-status entry adds only to the repeat counts, not to any
                        // tier, and its first sighting in this map starts at 1. The increment on
                        // projectDup relies on every key added to dupcounter also being added to
                        // projectDup.
                        if( dupcounter.ContainsKey( str ) )
                        {
                            dupcounter[ str ] += 1;
                            projectDup[ str ] += 1;
                        }
                        else
                        {
                            dupcounter[ str ] = 1;
                            projectDup[ str ] = projectDup.ContainsKey( str ) ? projectDup[ str ] + 1 : 1;
                        }
                    }
                    else if( entry.Status == SegmentStatus.AcceptedContext )
                    {
                        ContextMatchSegments += 1;
                        ContextMatchWords += tempWords;
                        ContextMatchCharacters += tempCharacters;
                    }
                    else
                    {
                        // Accepted translations and entries with their own target text land in
                        // Translated.
                        TranslatedSegments += 1;
                        TranslatedWords += tempWords;
                        TranslatedCharacters += tempCharacters;
                    }
                    changed++;
                }
                else
                {
                    // The next entry's source is passed to the TM as following context; the last
                    // entry gets Empty.
                    nextSeg = index + 1 < lingoStringMap.Entries.Count ? new TokenizedString( lingoStringMap.Entries[ index + 1 ].SourceValue ) : TokenizedString.Empty;
                    // The six-argument ProcessWord passes isTranslated as false.
                    var sug = ProcessWord( new TokenizedString( str ), prevSeg, nextSeg, dupcounter, projectDup, targetLanguage );
                    // The callback writes the suggestion or, on NotTranslated with a CopySource
                    // TM, the source text, then stores the status and bumps changed. The base
                    // ProcessSuggestion ignores it, so only an override runs it.
                    ProcessSuggestion( new TokenizedString( str ), sug, status =>
                    {
                        if( status != SegmentStatus.NotTranslated )
                            lingoStringMap.SetTranslation( str, sug.TargetSegment.DisplayString );
                        else if( TranslationMemory.CopySource )
                            lingoStringMap.SetTranslation( str, lingoStringMap.Entries[ index ].SourceValue );

                        entry.Status = status;
                        changed++;
                    } );
                }

                // prevSeg follows every entry, handled or not, so the TM always sees the real
                // preceding source text.
                prevSeg = new TokenizedString( str );
                index++;
            }

            // Nothing is saved when no entry was counted. When the map has no file status yet, it
            // becomes "completed" if changed equals the entry count and "in-progress" otherwise (7
            // of 10 gives "in-progress"), and the same value is stored as the project's file
            // property for this language.
            if( changed > 0 )
            {
                lingoStringMap.Save();

                if( lingoStringMap.FileTranslationStatus == null )
                {
                    if( changed == lingoStringMap.Entries.Count )
                    {
                        lingoStringMap.FileTranslationStatus = "completed";
                        Project.SetFileProperty( lingoStringMap.SourceUrl, "translationStatus", "completed", targetLanguage );
                    }
                    else
                    {
                        lingoStringMap.FileTranslationStatus = "in-progress";
                        Project.SetFileProperty( lingoStringMap.SourceUrl, "translationStatus", "in-progress", targetLanguage );
                    }
                }
            }
            return dupcounter;
        }

        /// <summary>
        /// Builds one table row: the label in a th cell, then segments, words and characters; the
        /// row id is the StatisticsRow value's name, for example "Duplicate".
        /// </summary>
        private string MakeRow( StatisticsRow row, string p, int segs, int words, int chars )
        {
            return string.Format( "<tr id=\"{3}\"><th>{0}</th><td>{1}</td><td>{2}</td><td>{4}</td></tr>", p, segs, words, row, chars );
        }

        /// <summary>
        /// Same row shape with N/A in all three cells, used when the TM threshold hides a band.
        /// </summary>
        private string MakeNARow( StatisticsRow row, string p )
        {
            return string.Format( "<tr id=\"{1}\"><th>{0}</th><td>N/A</td><td>N/A</td><td>N/A</td></tr>", p, row );
        }

        protected virtual void ProcessResource( IUrl url ) { ; }//the base class does nothing with resources, nor does it does nothing with source segments with suggestions for them.
        /// <summary>
        /// suggestion is null when ProcessWord found nothing ranked 50 or above; this class never
        /// runs the callback.
        /// </summary>
        protected virtual void ProcessSuggestion( ITokenizedString source, ITranslationSuggestion suggestion, Action<SegmentStatus> method ) { ; }

        /// <summary>
        /// Overload used through the base class: a fresh dictionary, so repeats are only tracked
        /// within this file.
        /// </summary>
        protected override Dictionary<string, int> ProcessXliff( XliffFile xlf )
        {
            return ProcessXliff( xlf, new Dictionary<string, int>() );
        }

        /// <summary>
        /// Walks every source segment of the non-excluded translation units, counting translated
        /// ones by status and sending the rest to ProcessWord. It may convert statuses and update
        /// the project's translation status for the file, saves the XLIFF only when something
        /// changed, and returns this file's repeat counts.
        /// </summary>
        protected virtual Dictionary<string, int> ProcessXliff( XliffFile xlf, Dictionary<string, int> projectDup )
        {
            Dictionary<string, int> dupcounter = new Dictionary<string, int>();

            // Set when statuses are converted or the suggestion callback runs; the file is saved
            // only then.
            bool changed = false;

            //iterate over all translation units 
            int localtranssegs = 0;

            ITokenizedString prevSeg = TokenizedString.Empty;
            ITokenizedString nextSeg = TokenizedString.Empty;

            int index = 0;

            // Excluded units are dropped first, so the index and list.Count lookahead only ever
            // sees units that are counted.
            IList<TranslationUnit> list = new List<TranslationUnit>();
            foreach( TranslationUnit tu in xlf.TranslationUnits )
            {
                if( !tu.IsExcluded )
                    list.Add( tu );
            }

            foreach( TranslationUnit tu in list )
            {
                ThrowOnAborted();

                // Index of the current source segment; the target is read at the same index, so
                // each target needs a segment lined up with every source segment.
                int i = -1;

                //iterate over all source segments in translation unit
                foreach( Segment segment in tu.SegSource ?? tu.Source )
                {
                    ThrowOnAborted();
                    i++;

                    ITokenizedString str = segment.TokenizedString;
                    ITokenizedString trans = tu.Target[ i ].TokenizedString;

                    int tempWords = CountSegmentWords( str.DisplayString );
                    int tempcharacters = CountSegmentCharacters( str.DisplayString );

                    bool isTranslated;
                    // An empty target, or one equal to the source by comparison string, counts as
                    // translated only with one of these four statuses; any other target text
                    // counts as translated whatever its status.
                    if( trans.DisplayString == "" ||
                        trans.ComparisonString == ( tu.SegSource != null ? tu.SegSource[ i ].TokenizedString.ComparisonString :
                        tu.Source[ i ].TokenizedString.ComparisonString ) )
                    {
                        isTranslated = tu.Target[ i ].Status == SegmentStatus.AcceptedTranslation
                            || tu.Target[ i ].Status == SegmentStatus.AcceptedContext
                            || tu.Target[ i ].Status == SegmentStatus.ApprovedTranslation
                            || tu.Target[ i ].Status == SegmentStatus.Duplicate;
                    }
                    else
                    {
                        isTranslated = true;
                    }

                    // the segment already holds a translation
                    if( isTranslated )
                    {
                        // Same classification as for string maps: Approved goes to exact,
                        // Duplicate only to the repeat counts, AcceptedContext to context, and
                        // anything else to Translated.
                        if( tu.Target[ i ].Status == SegmentStatus.ApprovedTranslation )
                        {
                            ExactMatchSegments += 1;
                            ExactMatchWords += tempWords;
                            ExactMatchCharacters += tempcharacters;
                        }
                        else if( tu.Target[ i ].Status == SegmentStatus.Duplicate )
                        {
                            // Keys use ComparisonString, as ProcessWord does, so repeats found by
                            // status and by lookup share one entry.
                            if( dupcounter.ContainsKey( str.ComparisonString ) )
                            {
                                dupcounter[ str.ComparisonString ] += 1;
                                projectDup[ str.ComparisonString ] += 1;
                            }
                            else
                            {
                                dupcounter[ str.ComparisonString ] = 1;
                                projectDup[ str.ComparisonString ] = projectDup.ContainsKey( str.ComparisonString ) ? projectDup[ str.ComparisonString ] + 1 : 1;
                            }
                        }
                        else if( tu.Target[ i ].Status == SegmentStatus.AcceptedContext )
                        {
                            ContextMatchSegments += 1;
                            ContextMatchWords += tempWords;
                            ContextMatchCharacters += tempcharacters;
                        }
                        else
                        {
                            TranslatedSegments += 1;
                            TranslatedWords += tempWords;
                            TranslatedCharacters += tempcharacters;
                        }

                        // With a TM that accepts segments, approved, context and duplicate
                        // segments become AcceptedTranslation after being counted, with
                        // MatchPercent 101 for a context match and 100 otherwise; a later run then
                        // counts them as Translated.
                        if( tu.Target[ i ].Status == SegmentStatus.ApprovedTranslation ||
                            tu.Target[ i ].Status == SegmentStatus.AcceptedContext ||
                            tu.Target[ i ].Status == SegmentStatus.Duplicate )
                        {
                            if( TranslationMemory != null && TranslationMemory.AcceptSegments )
                            {
                                tu.Target[ i ].MatchPercent = tu.Target[ i ].Status == SegmentStatus.AcceptedContext ? 101 : 100;
                                tu.Target[ i ].Status = SegmentStatus.AcceptedTranslation;
                                changed = true;
                            }
                        }

                        localtranssegs++;
                        prevSeg = str;
                    }
                    else
                    {
                        // Context for the TM: the next segment of this unit, else the first
                        // segment of the next non-excluded unit, else Empty.
                        if( i + 1 < ( tu.SegSource ?? tu.Source ).Count )
                        {
                            nextSeg = ( tu.SegSource ?? tu.Source )[ i + 1 ].TokenizedString;
                        }
                        else if( ( index + 1 ) < list.Count )
                        {
                            var nextTu = list[ index + 1 ].SegSource ?? list[ index + 1 ].Source;
                            nextSeg = nextTu[ 0 ].TokenizedString;
                        }
                        else
                        {
                            nextSeg = TokenizedString.Empty;
                        }

                        // isTranslated is false on this branch, so the context and exact tiers in
                        // ProcessWord count the segment unless it is a repeat.
                        var sug = ProcessWord( str, prevSeg, nextSeg, dupcounter, projectDup, isTranslated, xlf.TargetLanguage );
                        ProcessSuggestion( str, sug, status =>
                        {
                            if( status != SegmentStatus.NotTranslated )
                            {
                                // The suggestion is applied through the source's tokens, and the
                                // status and rank are stored and counted toward localtranssegs; on
                                // NotTranslated the source segment gets the status and, with
                                // CopySource, the source is copied into the target.
                                tu.Target[ i ].TokenizedString = ( tu.SegSource ?? tu.Source )[ i ].TokenizedString.ApplyTokensTo( sug.TargetSegment );
                                tu.Target[ i ].Status = status;
                                tu.Target[ i ].MatchPercent = sug.Rank;
                                localtranssegs++;
                            }
                            else
                            {
                                segment.Status = status;
                                if( TranslationMemory.CopySource )
                                    tu.Target[ i ].TokenizedString = ( tu.SegSource ?? tu.Source )[ i ].TokenizedString;
                            }
                            changed = true;
                        } );

                        prevSeg = str;
                    }
                }
                index++;
            }

            // The status is kept against xlf.Original unless that file is missing, in which case
            // the XLIFF's SourceUrl is used. Only Untranslated or InProgress files change: they
            // become Completed when localtranssegs equals xlf.Count and the TM accepts segments,
            // otherwise InProgress. For example 12 against a count of 12 gives Completed, and 11
            // gives InProgress.
            if( localtranssegs > 0 )
            {
                IUrl url = xlf.Original;
                if( !xlf.Original.DoesFileExist() )
                    url = xlf.SourceUrl;
                var status = Project.GetTranslationStatus( url, xlf.TargetLanguage );
                if( status.Equals( FileTranslationStatus.Untranslated ) ||
                    status.Equals( FileTranslationStatus.InProgress ) )
                {
                    if( localtranssegs == xlf.Count && TranslationMemory != null && TranslationMemory.AcceptSegments )
                    {
                        Project.SetTranslationStatus( url, FileTranslationStatus.Completed, xlf.TargetLanguage );
                    }
                    else
                    {
                        Project.SetTranslationStatus( url, FileTranslationStatus.InProgress, xlf.TargetLanguage );
                    }
                }
            }
            if( changed )
                xlf.Save();

            return dupcounter;
        }

        /// <summary>
        /// Checks str against the instance-wide DuplicateChecker. On the first sighting both
        /// dictionaries get 0 and the method returns false. On a later one, dict rises by one
        /// (starting at 1 if absent), the checker rises by one, the duplicate counters go up at
        /// once, and it returns true; after a third sighting the checker holds 2.
        /// </summary>
        protected bool ProcessDuplicate( Dictionary<string, int> dict, string str )
        {
            if( DuplicateChecker.ContainsKey( str ) )
            {
                // duplicate is found
                if( !dict.ContainsKey( str ) )
                {
                    dict[ str ] = 1;
                }
                else
                {
                    dict[ str ] += 1;
                }
                DuplicateChecker[ str ] += 1;
                DuplicateSegments += 1;
                DuplicateWords += CountSegmentWords( str );
                DuplicateCharacters += CountSegmentCharacters( str );
                return true; // dupllicate found in project
            }
            DuplicateChecker[ str ] = 0; // duplicatecheck now contains this key
            dict[ str ] = 0;
            return false; // no duplicate found in project

        }

        /// <summary>
        /// Convenience overload that passes isTranslated as false.
        /// </summary>
        protected virtual ITranslationSuggestion ProcessWord( ITokenizedString segment, ITokenizedString prevSeg, ITokenizedString nextSeg,
            Dictionary<string, int> dupcounter, Dictionary<string, int> projectDup, string targetLanguage )
        {
            return ProcessWord( segment, prevSeg, nextSeg, dupcounter, projectDup, false, targetLanguage );
        }

        /// <summary>
        /// Records repeat bookkeeping for one untranslated segment, then ranks it by the TM's first
        /// suggestion. Non-repeats are counted in one tier; repeats get no tier count, since their
        /// count reaches the report through the dictionaries.
        /// </summary>
        protected virtual ITranslationSuggestion ProcessWord( ITokenizedString segment, ITokenizedString prevSeg, ITokenizedString nextSeg,
            Dictionary<string, int> dupcounter, Dictionary<string, int> projectDup, bool isTranslated, string targetLanguage )
        {

            // isDuplicate means seen earlier in this file, isPrevTMDup seen earlier in this
            // language. Either makes the segment a repeat: text first met in this file but seen in
            // an earlier file starts at 0 here and becomes 1.
            bool isDuplicate = dupcounter.ContainsKey( segment.ComparisonString ); // duplicate inside the same file
            bool isPrevTMDup = projectDup.ContainsKey( segment.ComparisonString );

            if( isDuplicate || isPrevTMDup )
            {
                if( !isDuplicate ) dupcounter[ segment.ComparisonString ] = 0;
                dupcounter[ segment.ComparisonString ] += 1;
                projectDup[ segment.ComparisonString ] += 1;
            }
            else
            {
                // The first sighting anywhere sets both to 0, so later sightings register as
                // repeats while this one is counted in a tier.
                dupcounter[ segment.ComparisonString ] = 0;
                projectDup[ segment.ComparisonString ] = 0;
            }
            int tempWords = CountSegmentWords( segment.DisplayString );
            int tempcharacters = CountSegmentCharacters( segment.DisplayString );

            List<ITranslationSuggestion> suggs = new List<ITranslationSuggestion>();

            // Without a TM there are no suggestions, so every non-repeat segment lands in No
            // Match.
            if( TranslationMemory != null )
            {
                suggs.AddRange( TranslationMemory.Suggest( Project.SourceLanguage, segment, prevSeg, nextSeg, targetLanguage ) );
            }

            // Only the first suggestion's rank is used; with none, or with a rank below 50, the
            // segment is No Match and null is returned.
            if( suggs.Count == 0 || suggs[ 0 ].Rank < 50 )
            {
                if( !isDuplicate && !isPrevTMDup )
                {
                    NoMatchSegments += 1;
                    NoMatchWords += tempWords;
                    NoMatchCharacters += tempcharacters;
                }
                return null;
            }
            var sug = suggs[ 0 ];

            // Tiers by rank: above 100 is context, exactly 100 is exact, 95–99 almost exact, 85–94
            // good, 75–84 OK, and 50–74 barely fuzzy. Rank 90, for example, fails the >94 test and
            // passes >84, so it is GoodFuzzy.
            if( sug.Rank > 100 )
            {
                // The context and exact tiers also skip segments passed in as translated.
                if( !isDuplicate && !isPrevTMDup && !isTranslated )
                {
                    ContextMatchSegments += 1;
                    ContextMatchWords += tempWords;
                    ContextMatchCharacters += tempcharacters;
                }

                return sug;
            }
            if( sug.Rank == 100 )
            {

                if( !isDuplicate && !isPrevTMDup && !isTranslated )
                {
                    ExactMatchSegments += 1;
                    ExactMatchWords += tempWords;
                    ExactMatchCharacters += tempcharacters;
                }
                return sug;
            }
            if( sug.Rank > 94 )
            {
                if( !isDuplicate && !isPrevTMDup )
                {
                    AlmostExactSegments += 1;
                    AlmostExactWords += tempWords;
                    AlmostExactCharacters += tempcharacters;
                }
                return sug;
            }
            if( sug.Rank > 84 )
            {
                if( !isDuplicate && !isPrevTMDup )
                {
                    GoodFuzzySegments += 1;
                    GoodFuzzyWords += tempWords;
                    GoodFuzzyCharacters += tempcharacters;
                }
                return sug;
            }
            if( sug.Rank > 74 )
            {
                if( !isDuplicate && !isPrevTMDup )
                {
                    OKFuzzySegments += 1;
                    OKFuzzyWords += tempWords;
                    OKFuzzyCharacters += tempcharacters;
                }
                return sug;
            }
            // Anything left here ranks 50 to 74.
            if( !isDuplicate && !isPrevTMDup )
            {
                BarelyFuzzySegments += 1;
                BarelyFuzzyWords += tempWords;
                BarelyFuzzyCharacters += tempcharacters;
            }
            return sug;
        }

        /// <summary>
        /// Splits on space, tab, LF and CR and counts the non-blank pieces. "Save  the\tfile"
        /// splits into "Save", "", "the", "file", giving 3; punctuation such as "-" counts as a
        /// word, and an empty string gives 0.
        /// </summary>
        protected int CountSegmentWords( string str )
        {
            int numWords = 0;
            string[] words = str.Split( new char[] { ' ', '\t', '\n', '\r' } );
            foreach( string word in words )
            {
                if( !string.IsNullOrEmpty( word.Trim() ) )
                    numWords++;
            }

            return numWords;
        }

        /// <summary>
        /// Counts every UTF-16 character except the plain space, so tabs, newlines and punctuation
        /// count: "a b\tc" gives 4, and an empty string gives 0.
        /// </summary>
        protected int CountSegmentCharacters( string str )
        {
            StringBuilder stb = new StringBuilder();
            for( int i = 0; i < str.Length; i++ )
            {
                if( str[ i ] != ' ' )
                    stb.Append( str[ i ] );
            }

            return stb.Length;
        }

        /// <summary>
        /// Writes one error log entry for each URL in MissingNodes, under the subsystem "Applying
        /// TM" and with the file's path.
        /// </summary>
        protected virtual void HandleMissingNodes()
        {
            foreach( IUrl url in MissingNodes.Keys )
            {
                LogEntry le;
                le = new LogEntry();
                le.Subsystem = "Applying TM";
                le.Message = string.Format( "Found missing nodes in {0}. Please check that segments line up correctly.", url.Name );
                le.File = url.ToFileSystemPath();
                ExecContext.LogException( le );
            }
        }
        #endregion
    }
}
