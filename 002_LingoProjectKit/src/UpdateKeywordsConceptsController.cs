/*
 * Carries renamed keyword and concept strings from the project's index and concept maps into the
 * translated target files. ScanProject, which DoThreadedJob calls, loads both maps through
 * SetupMapFiles. It picks the changed entries, or every entry when a map needs refresh correction,
 * and hands them to Update. Reset instead feeds reversed entries so target text moves back to
 * source values, then rewrites the maps and deletes their XLIFF and skeleton files. Update walks
 * the targets of the source files with keywords, then those with concepts, then the target search
 * filter sets, dispatching to XLIFF, topic XML, link-file or MIF rewriters whose returned counts
 * accumulate in mChangeCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TELTATRO.CoreKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.XmlKit;
using TELTATRO.XliffKit;
using TELTATRO.MifKit;

namespace TELTATRO.LingoProjectKit
{
    /// <summary>
    /// Rewrites the inline index links in topics,
    /// and renames the concepts in search filter sets
    /// according to the changes in the keyword and concept maps.
    /// </summary>
    public class UpdateKeywordsConceptsController : Controller
    {
        /// <summary>
        /// How many concepts or inline indexes were updated.
        /// </summary>
        public int ChangeCount
        {
            get { return mChangeCount; }
        }
        /// <summary>
        /// Running total that Update zeroes on entry and that ScanProject, Reset and DoThreadedJob
        /// return once Update has finished.
        /// </summary>
        private int mChangeCount = 0;

        /// <summary>
        /// The project to update.
        /// </summary>
        private LingoProject Project { get; set; }

        /// <summary>
        /// If we have a Flare project, return it; otherwise, null.
        /// </summary>
        private CatapultProject FlareProject
        {
            get
            {
                // Only a CatapultLingoProject carries a Flare project; for any other project kind
                // this is null, and that null is what the Catapult file constructors below
                // receive.
                CatapultLingoProject flarePrj = Project as CatapultLingoProject;
                if (flarePrj == null)
                    return null;
                return flarePrj.CatapultProject;
            }
        }

        /// <summary>
        /// The language to update.
        /// </summary>
        private string mTargetLanguage;

        /// <summary>
        /// Both maps start empty and are filled only by SetupMapFiles; if a map file cannot be
        /// found the map stays empty.
        /// </summary>
        protected LingoIndexStringMap IndexMap { get; set; }
        protected LingoConceptStringMap ConceptMap { get; set; }

        public UpdateKeywordsConceptsController(LingoProject proj, string targetLanguage)
        {
            Project = proj;
            IndexMap = new LingoIndexStringMap();
            ConceptMap = new LingoConceptStringMap();
            mTargetLanguage = targetLanguage;
        }

        /// <summary>
        /// Invoke the ScanProject() method.
        /// </summary>
        public override object DoThreadedJob(object argument)
        {
            // The count comes back boxed as the job result.
            ScanProject();
            return mChangeCount;
        }

        /// <summary>
        /// Reset keyword/concept maps and
        /// update keywords and concepts in the target language
        /// based on reversing the keyword/concept map.
        /// </summary>
        /// <returns>Number of keywords and concepts updated.</returns>
        public int Reset()
        {
            // Projects without keyword support are left untouched and report zero changes.
            if (!Project.SupportsKeywords)
                return 0;

            ExecContext.SetStatus("Resetting keywords and concepts");
            SetupMapFiles();

            // Each entry whose new target differs from its source becomes a pair running from the
            // new target value back to the source value; for example source "Printer" with new
            // target "Drucker" gives ("Drucker", "Printer"), while unchanged entries are dropped.
            IEnumerable<LingoStringMapEntry> kw = from e in IndexMap.Entries
                                                  where e.SourceValue != e.NewTargetValue
                                                  select new LingoStringMapEntry(e.NewTargetValue, e.SourceValue);

            IEnumerable<LingoStringMapEntry> concepts = from e in ConceptMap.Entries
                                                        where e.SourceValue != e.NewTargetValue
                                                        select new LingoStringMapEntry(e.NewTargetValue, e.SourceValue);

            // Update must run before the loop below rewrites the entries, because the reversed
            // pairs were built lazily from the entries' current values.
            Update(kw, concepts);

            // After the files are rewritten, every entry in both maps records its source as its
            // current target, so the saved maps describe the reset state.
            foreach (LingoStringMapEntry entry in IndexMap.Entries.Union(ConceptMap.Entries))
            {
                entry.CurrentTargetValue = entry.SourceValue;
            }

            IndexMap.Save();
            ConceptMap.Save();

            // Only a map that has a SourceUrl has companion files; the XLIFF and skeleton files
            // beside it are deleted.
            if (IndexMap.SourceUrl != null)
            {
                FileSystem.Shared.TryDeleteFile(IndexMap.SourceUrl.AddExtension(XliffFile.Extension));
                FileSystem.Shared.TryDeleteFile(IndexMap.SourceUrl.AddExtension(XliffFile.SkeletonExtension));
            }
            if (ConceptMap.SourceUrl != null)
            {
                FileSystem.Shared.TryDeleteFile(ConceptMap.SourceUrl.AddExtension(XliffFile.Extension));
                FileSystem.Shared.TryDeleteFile(ConceptMap.SourceUrl.AddExtension(XliffFile.SkeletonExtension));
            }
            return mChangeCount;
        }

        /// <summary>
        /// For each topic referencing keywords or concepts,
        /// update the inline index and concept links.
        /// </summary>
        protected void Update(IEnumerable<LingoStringMapEntry> kw, IEnumerable<LingoStringMapEntry> concepts)
        {
            // Zeroed so the total reflects only this run; ScanProject and Reset both return it
            // straight after Update.
            mChangeCount = 0;
            
            // Progress is re-ranged three times: keyword files, concept files, then search filter
            // sets.
            ExecContext.SetProgress(0, Project.SourceFilesWithKeywords.Count);

            var flareProj = FlareProject;
            // Joined with ";" into the form HasExtensionIn takes; the bare "xml" entry lets plain
            // XML targets count as topics too.
            string flareKeywordExts = String.Join(";",
                                                  new string[]
                                                      {
                                                          CatapultTopicFile.DitaExtensionList,
                                                          CatapultTopicFile.HtmlExtensionList,
                                                          "xml",
                                                          CatapultSnippetFile.ExtensionList,
                                                          CatapultMasterPageFile.ExtensionList
                                                      });

            // Update keywords
            foreach (IUrl sourceFile in Project.SourceFilesWithKeywords)
            {
                // The target is the translated counterpart of the source; missing targets are
                // skipped after the progress tick, so progress still reaches its total.
                IUrl targetFile = Project.GetTargetUrl(sourceFile);
                ExecContext.ThrowOnAborted();
                ExecContext.IncProgress(1);
                if (!targetFile.DoesFileExist())
                    continue;

                // Order of the branches matters: an extension in the topic list is handled as a
                // topic even if a later list also contains it, and files matching no list are left
                // alone.
                if (targetFile.HasExtensionIn(flareKeywordExts))
                {
                    mChangeCount += UpdateIndexInTopic(targetFile, kw, MostlyMatchesNormal);
                } 
                else if (targetFile.HasExtensionIn(CatapultIndexLinkFile.ExtensionList))
                {
                    // Link files are edited through the target name with the skeleton extension
                    // appended.
                    mChangeCount += UpdateKeywordsInLinkFile(targetFile.AddExtension(XliffFile.SkeletonExtension), kw);
                } 
                else if (targetFile.HasExtensionIn(FrameLingoProject.TranslationCandidateExtensions))
                {
                    // Get the markers from the skeleton.
                    IUrl skel = targetFile.AddExtension(XliffFile.SkeletonExtension);
                    // MIF targets are handled twice: markers in the parsed skeleton, then the
                    // target-language XLIFF, with both counts added to the total.
                    MifDocument mifdoc = new MifDocument();
                    Parser p = new Parser();
                    p.Settings.ExtractImportObjects = false;
                    p.Parse(skel, mifdoc);

                    int changecount = UpdateKeywordsInMif(mifdoc, kw);
                    if (changecount > 0)
                    {
                        // The skeleton is written back only when at least one marker term changed.
                        mifdoc.Save(skel);
                        mChangeCount += changecount;
                    }
                    IUrl xliff = XliffFile.GetXliffUrl(targetFile, mTargetLanguage, true);
                    // MIF segments carry leading marker tags, so this matcher strips them before
                    // comparing.
                    changecount = UpdateIndexInXliff(xliff, kw, MostlyMatchesMif);
                    if (changecount > 0)
                    {
                        mChangeCount += changecount;
                    }
                }
            }

            // Every concept file goes through the topic path whatever its extension, always with
            // the plain matcher.
            ExecContext.SetProgress(0, Project.SourceFilesWithConcepts.Count);

            // Update concepts
            foreach (IUrl sourceFile in Project.SourceFilesWithConcepts)
            {
                IUrl targetFile = Project.GetTargetUrl(sourceFile);
                ExecContext.ThrowOnAborted();
                ExecContext.IncProgress(1);
                if (!targetFile.DoesFileExist())
                    continue;
                    
                mChangeCount += UpdateConceptsInTopic(targetFile, concepts, MostlyMatchesNormal);
            }

           {
               // Update search filter sets. Only applicable for Flare projects.
               IEnumerable<IUrl> ssfs = Project.TargetSearchFilterSets;
               // Each set is loaded against the Flare project; sets whose XML failed to load are
               // skipped.
               ExecContext.SetProgress(0, ssfs.Count());
               foreach (IUrl tssfs in ssfs)
               {
                   ThrowOnAborted();
                   ExecContext.IncProgress(1);
                   var ssf = new CatapultSearchFilterSetFile(flareProj);
                   ssf.Load(tssfs);
                   if (ssf == null || ssf.XmlLoadException != null)
                       continue;

                   mChangeCount += UpdateSearchFilterSet(ssf, concepts);
               }
           }
        }

        /// <summary>
        /// Recompute the concept and keyword maps for this project.
        /// </summary>
        /// <remarks>
        /// If the file exists prior to calling this function,
        /// don't necessarily destroy the workflow state or the existing translations.
        /// </remarks>
        protected void SetupMapFiles()
        {
            // Keywords
            IUrl keywords = Project.IndexMapUrl;
            // If the configured map is missing, a file of the same name under the project's Data
            // folder is tried; if neither exists the method returns, which also leaves the concept
            // map unloaded.
            if (!keywords.DoesFileExist())
            {
                keywords = Project.BaseUrl.AddFolder("Data").AddFile(Project.IndexMapUrl.Name);
                if (!keywords.DoesFileExist())
                    return;
            }

            // If there is an XLIFF file for the keyword map, restore it.
            XliffFile xli = Project.GetXliffFile(keywords, mTargetLanguage);
            // Restoring happens before Load, so Load reads the map after its XLIFF has been
            // restored into it.
            if (xli != null)
                xli.Restore();

            // Load up the keywords. Even if they don't currently need an update,
            // we will need to reexamine texts the next time around.
            IndexMap.Load(keywords);

            // Preserve the concept data next.
            IUrl concepts = Project.ConceptMapUrl;
            if (!concepts.DoesFileExist())
            {
                concepts = Project.BaseUrl.AddFolder("Data").AddFile(Project.ConceptMapUrl.Name);
                // A missing concept map leaves ConceptMap empty while IndexMap stays loaded.
                if (!concepts.DoesFileExist())
                    return;
            }

            // If there is an XLIFF file for the concept map, restore it.
            XliffFile cxli = Project.GetXliffFile(concepts, mTargetLanguage);
            if (cxli != null)
                cxli.Restore();

            // Load up the concepts. Even if they don't currently need an update,
            // we will need to reexamine texts the next time around.
            ConceptMap.Load(concepts);
        }

        /// <summary>
        /// Throws when there is no project, returns 0 when keywords are unsupported or no entries
        /// apply, and otherwise updates the files, then marks and hands both maps to the project.
        /// </summary>
        public int ScanProject()
        {
            if (Project == null)
                throw new ApplicationException("No Lingo project found to export!");

            if (!Project.SupportsKeywords)
                return 0;

            SetupMapFiles();

            IList<LingoStringMapEntry> kw, concepts;
            // Under refresh correction every entry is rebuilt from its source and new target
            // value, so all of them are reapplied; otherwise only entries flagged HasChanged are
            // used. Any value other than true counts as no correction.
            if (IndexMap.NeedsRefreshCorrection == true)
                kw = IndexMap.Entries.Select(e => new LingoStringMapEntry(e.SourceValue, e.NewTargetValue)).ToList();
            else
                kw = IndexMap.Entries.Where(e => e.HasChanged).ToList();

            if (ConceptMap.NeedsRefreshCorrection == true)
                concepts = ConceptMap.Entries.Select(e => new LingoStringMapEntry(e.SourceValue, e.NewTargetValue)).ToList();
            else
                concepts = ConceptMap.Entries.Where(e => e.HasChanged).ToList();

            // Nothing to apply, so no file is opened and the maps are not marked as updated.
            if (kw.Count + concepts.Count == 0)
                return 0;

            Update(kw, concepts);

            // ReflectUpdate runs only after the files have been rewritten, so the maps record the
            // state the targets now have before they are assigned to the project.
            IndexMap.ReflectUpdate();
            ConceptMap.ReflectUpdate();
            Project.IndexMap = IndexMap;
            Project.ConceptMap = ConceptMap;

            return mChangeCount;
        }

        /// <summary>
        /// Update the keywords in the topic using XLIFF if available,
        /// otherwise by renaming the index links in the topic itself.
        /// </summary>
        /// <param name="topic">The topic to change.</param>
        /// <param name="entries">The old-to-new keyword map.</param>
        /// <returns>The numer of keywords renamed.</returns>
        private int UpdateIndexInTopic(IUrl topic, IEnumerable<LingoStringMapEntry> entries, Func<string, string, bool> mostlyMatches)
        {
            // If the target XLIFF file exists, delegate to it
            IUrl txli = topic.AddExtension(XliffFile.Extension);
            // Either a target XLIFF beside the topic or, in multi-language projects, a
            // language-specific XLIFF sends the work to the XLIFF path; the topic URL itself is
            // passed on and resolved by GetXliffFile for the target language.
            if (txli.DoesFileExist())
            {
                return UpdateIndexInXliff(topic, entries, mostlyMatches);
            }
            if (Project.Languages.Count > 1 && topic.GetLanguageUrl(mTargetLanguage).AddExtension(XliffFile.Extension).DoesFileExist())
            {
                return UpdateIndexInXliff(topic, entries, mostlyMatches);
            }

            // Without XLIFF the topic XML is renamed directly; CacheLinkSet runs before renaming,
            // and a topic whose XML failed to load yields 0.
            CatapultTopicFile topicFile = new CatapultTopicFile(FlareProject);
            topicFile.Load(topic);
            topicFile.CacheLinkSet();
            int changeCount = 0;
            if (topicFile.XmlLoadException == null)
            {
                changeCount = UpdateOldTopic(topicFile, entries, false);
            }
            return changeCount;
        }


        /// <summary>
        /// Same flow as UpdateIndexInTopic, but the XLIFF path filters on the "concept" restype and
        /// the XML path renames concept links.
        /// </summary>
        private int UpdateConceptsInTopic(IUrl topic, IEnumerable<LingoStringMapEntry> entries, Func<string, string, bool> mostlyMatches)
        {
            // If the target XLIFF file exists, delegate to it
            IUrl txli = topic.AddExtension(XliffFile.Extension);
            if (txli.DoesFileExist())
            {
                return UpdateConceptsInXliff(topic, entries, mostlyMatches);
            }
            if (Project.Languages.Count > 1 && topic.GetLanguageUrl(mTargetLanguage).AddExtension(XliffFile.Extension).DoesFileExist())
            {
                return UpdateConceptsInXliff(topic, entries, mostlyMatches);
            }

            CatapultTopicFile topicFile = new CatapultTopicFile(FlareProject);
            topicFile.Load(topic);
            topicFile.CacheLinkSet();
            int changeCount = 0;
            if (topicFile.XmlLoadException == null)
            {
                changeCount = UpdateOldTopic(topicFile, entries, true);
            }
            return changeCount;
        }

        /// <summary>
        /// Update keyword renaming by rewriting the target (since we have no XLIFF).
        /// </summary>
        /// <returns>the number of keyword names that were updated.</returns>
        /// <remarks>
        /// We are looking at the target XML, so the new name should go in the
        /// keyword name.
        /// </remarks>
        private int UpdateOldTopic(CatapultTopicFile file, IEnumerable<LingoStringMapEntry> indexChanges, bool isConcepts)
        {
            // Builds a current-to-new dictionary, skipping entries whose value stays the same; a
            // repeated current value keeps the last entry's new value. The topic is saved only
            // when RenameIndexLink reports changes.
            if (indexChanges == null)
                return 0;

            int changeCount = 0;
            Dictionary<string, string> changes = new Dictionary<string, string>();
            foreach (LingoStringMapEntry entry in indexChanges)
            {
                if (entry.CurrentTargetValue != entry.NewTargetValue)
                    changes[entry.CurrentTargetValue] = entry.NewTargetValue;
            }

            changeCount += file.RenameIndexLink(file.XmlRoot, isConcepts, changes, false);
            if (changeCount > 0)
                file.Save();
            return changeCount;
        }

        private int UpdateIndexInXliff(IUrl xliff, IEnumerable<LingoStringMapEntry> entries, Func<string, string, bool> mostlyMatches)
        {
            // Selects translation units whose restype contains "keyword".
            return UpdateKeywordsInXliff(xliff, entries, mostlyMatches, "keyword");
        }

        private int UpdateConceptsInXliff(IUrl xliff, IEnumerable<LingoStringMapEntry> entries, Func<string, string, bool> mostlyMatches)
        {
            // Selects translation units whose restype contains "concept".
            return UpdateKeywordsInXliff(xliff, entries, mostlyMatches, "concept");
        }

        private int UpdateKeywordsInXliff(IUrl xliff, IEnumerable<LingoStringMapEntry> entries, Func<string, string, bool> mostlyMatches, string restype)
        {
            // With no XLIFF for this file and language, nothing is loaded or saved and 0 is
            // returned.
            XliffFile xli = Project.GetXliffFile(xliff, mTargetLanguage);
            int changeCount = 0;
            if (xli == null)
                return changeCount;

            // Pairs every source segment of each untranslatable unit whose Restype contains the
            // given text with every entry, keeping pairs the matcher accepts. Longer old values
            // come first, then alphabetical order, so a long keyword is handled before a shorter
            // one it contains. A unit can appear once per matching segment and entry.
            var matching = (from tu in xli.UntranslatableUnits where tu.Restype.Contains(restype) select tu).
                           SelectMany(tu => tu.SegSource, (tu, seg) => new { tu, seg }).
                           Select(a => new { a, maseg = a.seg.TokenizedString.DisplayString }).
                           SelectMany(a => entries, (a, entry) => new { a, entry }).
                           Where(a => mostlyMatches(a.a.maseg, a.entry.CurrentTargetValue)).
                           OrderByDescending(a => a.entry.CurrentTargetValue.Length).
                           ThenBy(a => a.entry.CurrentTargetValue).
                           Select(a => new { Segment = a.a.a.tu.Target, SourceSeg = a.a.a.tu.SegSource, OldValue = a.entry.CurrentTargetValue, NewValue = a.entry.NewTargetValue });

            // Target segments are walked in step with the unit's source segments by index i; an
            // empty target is seeded from the source display string, otherwise the existing target
            // is split and cleared.
            foreach (var match in matching)
            {
                int i = 0;
                foreach (Segment matchingSeg in match.Segment)
                {
                    string[] multiKeywords = null;
                    if (matchingSeg.Content == "")
                    {
                        multiKeywords = match.SourceSeg[i].TokenizedString.DisplayString.Split(':');
                    }
                    else
                    {
                        multiKeywords = matchingSeg.Content.Split(':');
                        matchingSeg.Content = "";
                    }
                    // Each colon-separated level that equals the old value after trimming is
                    // replaced by the new value, and the levels are rejoined with colons through
                    // ToXmlText; for example "Printer:Setup" with "Printer" to "Drucker" becomes
                    // "Drucker:Setup".
                    for (int j = 0; j < multiKeywords.Length; ++j)
                    {
                        if (multiKeywords[j].Trim() == match.OldValue.Trim())
                        {
                            matchingSeg.Content += XmlNodeCreator.ToXmlText(match.NewValue + ":");
                        }
                        else
                        {
                            matchingSeg.Content += XmlNodeCreator.ToXmlText(multiKeywords[j] + ":");
                        }
                    }
                    //Removes the final colon ':'
                    if (matchingSeg.Content.Length > 0)
                        matchingSeg.Content = matchingSeg.Content.Substring(0, matchingSeg.Content.Length - 1);
                    ++i;
                }
                // Counts one change per match, not per segment or level rewritten.
                ++changeCount;
            }
            // The XLIFF is saved even when no unit matched.
            xli.Save();
            return changeCount;
        }

        /// <summary>
        /// Drops any leading run of "&lt;$...&gt;" marker tags and compares the rest exactly,
        /// without trimming or case folding; "&lt;$startrange&gt;Printer" matches "Printer".
        /// </summary>
        private bool MostlyMatchesMif(string segContent, string indexEntry)
        {
            //Regex pattern to strip out the Mif marker tags.
            Regex r = new Regex(@"^(\<\$.*?\>)*(.*$)");
            Match m = r.Match(segContent);
            return m.Groups[2].Value.Equals(indexEntry);
        }

        private bool MostlyMatchesNormal(string segContent, string indexEntry)
        {
            // Semicolons are backslash-escaped before the text is split into a StringList; the
            // match succeeds when any piece of any part equals the entry after both are trimmed.
            var stringList = new StringList(segContent.Replace(";", "\\;"), 'K');
            return null !=
                   (from s in stringList
                    let splodey = new StringList(s, 'L')
                    from splode in splodey
                    where splode.Trim().Equals(indexEntry.Trim())
                    select splode
                   ).FirstOrDefault();
        }

        /// <summary>
        /// Rewrites marker values in place and returns the number of matched terms; saving the
        /// document is left to the caller.
        /// </summary>
        private int UpdateKeywordsInMif(MifDocument mifdoc, IEnumerable<LingoStringMapEntry> list)
        {
            int changeCount = 0;
            // Process markers from the longest to the shortest, then alphabetically,
            // since we replace the longest ones first (which are often the ones to keep).
            foreach (MifNode marker in mifdoc.Markers().OrderByDescending(m => m.ValueInUnicode.Length).ThenBy(m => m.ValueInUnicode))
            {
                // newVal starts as the marker's current value and accumulates the replacement for
                // each matching term.
                var newVal = marker.ValueInUnicode.Clone() as string;
                int changesInKeyword = 0;
                foreach (string term in marker.ValueInUnicode.SplitTerms())
                {
                    // Only the first entry that matches a term is applied to it.
                    var match = list.Where(e => MostlyMatchesMif(term, e.CurrentTargetValue)).FirstOrDefault();
                    if (match != null)
                    {
                        // Splits the value on ";" and applies the replacement only to pieces whose
                        // trimmed text equals the term, so other terms containing the same text
                        // are left as they were.
                        newVal = string.Join(";", newVal.Split(';').Select(t => t.Trim() == term.Trim() ? t.Replace(match.CurrentTargetValue, match.NewTargetValue) : t));
                        ++changesInKeyword;
                    }
                }
                if (changesInKeyword > 0)
                {
                    marker.ValueInUnicode = newVal;
                    changeCount += changesInKeyword;
                }
            }
            return changeCount;
        }

        /// <summary>
        /// Subroutine for updating Flare *.flixl topic link files.
        /// </summary>
        private int UpdateKeywordsInLinkFile(IUrl flixl, IEnumerable<LingoStringMapEntry> updatedKeywords)
        {
            // A null or empty list returns 0 before the link file is loaded.
            if (updatedKeywords == null || updatedKeywords.Count() == 0)
                return 0;

            int changeCount = 0;
            CatapultIndexLinkFile flifl = new CatapultIndexLinkFile(FlareProject);
            flifl.Load(flixl);

            foreach (LingoStringMapEntry entry in updatedKeywords)
            {
                if (entry.CurrentTargetValue != entry.NewTargetValue)
                {
                    // Renames compare names ignoring case under the invariant culture.
                    changeCount += flifl.RenameIndexLinks(entry.CurrentTargetValue, entry.NewTargetValue, StringComparer.InvariantCultureIgnoreCase);
                }

                // Under refresh correction, links still carrying the untranslated source name are
                // also moved to the new target value.
                if (IndexMap.NeedsRefreshCorrection == true && entry.SourceValue != entry.NewTargetValue)
                {
                    changeCount += flifl.RenameIndexLinks(entry.SourceValue, entry.NewTargetValue, StringComparer.InvariantCultureIgnoreCase);
                }
            }

            if (changeCount > 0)
            {
                string.Format("Updated {0} keywords in {1}.",
                              changeCount, 
                              flixl.Name);
                // The link file is written only when some link was renamed.
                flifl.Save();
            }
            return changeCount;
        }

        private int UpdateSearchFilterSet(CatapultSearchFilterSetFile file, IEnumerable<LingoStringMapEntry> concepts)
        {
            int changeCount = 0;
            // A null or empty list returns 0 before anything is renamed or saved.
            if (concepts == null || concepts.Count() == 0)
                return 0;

            Dictionary<string, string> changes = new Dictionary<string, string>();
            foreach (LingoStringMapEntry entry in concepts)
            {
                if (entry.CurrentTargetValue != entry.NewTargetValue)
                {
                    changes[entry.CurrentTargetValue] = entry.NewTargetValue;
                }
                // Under refresh correction the source name also maps to the new value, overwriting
                // any same-named current key; source "Printer", current "Drucker", new
                // "Imprimante" yields both "Drucker" and "Printer" mapped to "Imprimante".
                if (ConceptMap.NeedsRefreshCorrection == true && entry.SourceValue != entry.NewTargetValue)
                {
                    changes[entry.SourceValue] = entry.NewTargetValue;
                }
            }

            // The set is saved only when RenameConcepts reports at least one change.
            changeCount += file.RenameConcepts(changes, false);
            if (changeCount > 0)
            {
                string.Format("Renamed {0} Concept(s) in {1}.", 
                              changeCount, 
                              file.SourceUrl.Name);
                file.Save();
            }
            return changeCount;
        }
    }
}
