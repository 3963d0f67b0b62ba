// A stand-in for the maker's kit TELTATRO.XliffKit: XLIFF files and the filters that make them, done for real on small
// files. An XML or XHTML file becomes one trans-unit per text block (its inline elements become bpt/ept/ph codes), a
// MIF file one per String statement, a plain text file one per paragraph. The skeleton (original + ".skl") is the
// original with each unit's place marked; Restore puts the targets (the source where a target is empty) back into it.
// File names: "topic.htm" has "topic.htm.xlf", or "topic_de.htm.xlf" for one language of several.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.TextUtilitiesKit;
using TELTATRO.XmlKit;

namespace TELTATRO.XliffKit {
	public partial class XliffFile {
		public const string Extension = "xlf";
		public const string ExtensionList = "xlf;xliff";
		public const string SkeletonExtension = "skl";
		const string XliffNamespace = "urn:oasis:names:tc:xliff:document:1.2";

		readonly List<TranslationUnit> mUnits = new List<TranslationUnit>();

		/// <summary>When set, new XLIFF files start with targets copied from their sources.</summary>
		public static bool BilingualXliff { get; set; }

		XliffFile() { }

		#region Properties
		/// <summary>The XLIFF file itself.</summary>
		public IUrl SourceUrl { get; private set; }
		/// <summary>The file the XLIFF was made from (and is restored to).</summary>
		public IUrl Original { get; private set; }
		/// <summary>The skeleton: the original with the units' places marked.</summary>
		public IUrl Skeleton { get { return Original.AddExtension(SkeletonExtension); } }
		public string SourceLanguage { get; set; }
		public string TargetLanguage { get; set; }
		/// <summary>The kind of original: "xml", "mif" or "plaintext".</summary>
		public string DataType { get; private set; }
		/// <summary>The name of the filter the file was made with (its file-filter); null when none.</summary>
		public string Filter {
			get { return FilterDocument == null || FilterDocument.DocumentElement == null ? null : FilterDocument.DocumentElement.GetMadCapAttributeString("file-filter", null); }
		}

		/// <summary>The filter document the file was made with; null when none.</summary>
		public XmlDocument FilterDocument { get; private set; }
		public bool IsDocToHelpFile { get; set; }

		/// <summary>The units to translate.</summary>
		public List<TranslationUnit> TranslationUnits { get { return mUnits.Where(u => !u.IsExcluded).ToList(); } }
		/// <summary>The units kept for reference only (index terms, keywords, concepts).</summary>
		public List<TranslationUnit> UntranslatableUnits { get { return mUnits.Where(u => u.IsExcluded).ToList(); } }

		/// <summary>The number of segments to translate.</summary>
		public int Count { get { return TranslationUnits.Sum(u => u.SourceSegments.Count); } }
		public int UntranslatableCount { get { return UntranslatableUnits.Count; } }

		/// <summary>"untranslated", "in-progress" or "completed", from the targets' statuses.</summary>
		public string FileTranslationStatus {
			get {
				var targets = TranslationUnits.SelectMany(u => u.Target.Segments).ToList();
				int done = targets.Count(s => s.IsTranslated);
				if (done == 0)
					return "untranslated";
				return done >= Count ? "completed" : "in-progress";
			}
		}
		#endregion

		#region File names
		/// <summary>The XLIFF of a file for a language ("" for a project of one target language).</summary>
		public static IUrl GetXliffUrl(IUrl file, string language, bool withLanguage) {
			if (file.HasExtensionIn(ExtensionList))
				return file;
			IUrl named = string.IsNullOrEmpty(language) ? file : file.GetLanguageUrl(language);
			return named.AddExtension(Extension);
		}

		/// <summary>The original of an XLIFF file name: "topic_de.htm.xlf" gives "topic.htm" when that exists.</summary>
		static IUrl OriginalOf(IUrl xliff, string language) {
			IUrl named = xliff.RemoveExtension();
			if (!string.IsNullOrEmpty(language) && named.NameWithoutExtension.EndsWith("_" + language, StringComparison.OrdinalIgnoreCase)) {
				string name = named.NameWithoutExtension;
				return named.ToFolder().AddFile(name.Substring(0, name.Length - language.Length - 1) + (named.Extension.Length > 0 ? "." + named.Extension : string.Empty));
			}
			return named;
		}
		#endregion

		#region Getting
		/// <summary>The existing XLIFF of a file for one target language (the file itself when it is XLIFF); null when
		/// there is none.</summary>
		public static XliffFile GetXliff(IUrl file, string language) {
			if (file == null)
				return null;
			if (file.HasExtensionIn(ExtensionList))
				return file.DoesFileExist() ? Load(file) : null;
			foreach (IUrl candidate in new[] { GetXliffUrl(file, language, true), GetXliffUrl(file, string.Empty, true) }) {
				if (!candidate.DoesFileExist())
					continue;
				XliffFile xliff = Load(candidate);
				if (string.IsNullOrEmpty(xliff.TargetLanguage))
					xliff.TargetLanguage = language;
				return xliff;
			}
			return null;
		}

		public static XliffFile GetXliff(IUrl file) {
			return GetXliff(file, string.Empty);
		}

		public static XliffFile GetXliff(IUrl file, string sourceLanguage, string targetLanguage) {
			return GetXliff(file, sourceLanguage, targetLanguage, null, false, null);
		}

		/// <summary>The XLIFF of a file, made (with its skeleton) when there is none or the file is newer. For a language
		/// with no XLIFF of its own name, the XLIFF without a language is the one when it is of that language.</summary>
		public static XliffFile GetXliff(IUrl file, string sourceLanguage, string targetLanguage, XmlDocument filter) {
			return GetXliff(file, sourceLanguage, targetLanguage, filter, false, null);
		}

		/// <param name="docToHelpLinksText">Doc-To-Help link texts (not used by this stand-in's filters).</param>
		/// <returns>null for a file that is no source: a skeleton, or an IDML package (its unpacked folder is the source).</returns>
		public static XliffFile GetXliff(IUrl file, string sourceLanguage, string targetLanguage, XmlDocument filter, bool isDocToHelp, IEnumerable<string> docToHelpLinksText) {
			if (file.HasExtensionIn(ExtensionList))
				return GetXliff(file, targetLanguage);
			if (file.HasExtensionIn(SkeletonExtension + ";idml"))
				return null;
			IUrl xliffUrl = GetXliffUrl(file, targetLanguage, true), single = GetXliffUrl(file, string.Empty, true);
			// a project of one target language names its XLIFF without the language
			if (!xliffUrl.DoesFileExist() && !string.IsNullOrEmpty(targetLanguage) && single.DoesFileExist()
				&& string.Equals(Load(single).TargetLanguage, targetLanguage, StringComparison.OrdinalIgnoreCase))
				xliffUrl = single;
			if (xliffUrl.DoesFileExist() && File.GetLastWriteTimeUtc(xliffUrl.ToFileSystemPath()) >= File.GetLastWriteTimeUtc(file.ToFileSystemPath())) {
				XliffFile existing = Load(xliffUrl);
				existing.IsDocToHelpFile = isDocToHelp;
				return existing;
			}
			var xliff = new XliffFile {
				SourceUrl = xliffUrl, Original = file, SourceLanguage = sourceLanguage, TargetLanguage = targetLanguage ?? string.Empty,
				FilterDocument = filter, IsDocToHelpFile = isDocToHelp
			};
			XliffFilters.Extract(xliff, file);
			// a bilingual target carries the file's text as its translation
			if (BilingualXliff)
				foreach (TranslationUnit unit in xliff.mUnits)
					unit.Target = new TranslatableContent(unit.SourceSegments.Select(s => new Segment(s.TokenizedString))) {
						State = unit.SourceSegments.Any(s => !s.TokenizedString.IsEmpty) ? TargetState.Translated : TargetState.New
					};
			xliff.AlignTargets();
			return xliff;
		}

		internal void AddUnit(TranslationUnit unit) {
			unit.ID = (mUnits.Count + 1).ToString();
			mUnits.Add(unit);
		}

		internal IEnumerable<TranslationUnit> AllUnits { get { return mUnits; } }

		internal void SetDataType(string dataType) {
			DataType = dataType;
		}
		#endregion

		#region Load and save
		static XliffFile Load(IUrl url) {
			var doc = new XmlDocument { PreserveWhitespace = true };
			doc.Load(url.ToFileSystemPath());
			var ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("x", XliffNamespace);
			var file = (XmlElement)doc.SelectSingleNode("/x:xliff/x:file", ns);
			var xliff = new XliffFile {
				SourceUrl = url,
				SourceLanguage = file.GetAttribute("source-language"),
				TargetLanguage = file.GetAttribute("target-language"),
				DataType = file.GetAttribute("datatype")
			};
			string original = file.GetAttribute("original");
			xliff.Original = string.IsNullOrEmpty(original) ? OriginalOf(url, xliff.TargetLanguage) : url.ToFolder().AddFile(original);
			var filter = file.SelectSingleNode("x:header/x:filter", ns) as XmlElement;
			if (filter != null && filter.FirstChild is XmlElement) {
				xliff.FilterDocument = new XmlDocument();
				xliff.FilterDocument.AppendChild(xliff.FilterDocument.ImportNode(filter.FirstChild, true));
			}
			foreach (XmlElement tu in file.SelectNodes("x:body/x:trans-unit", ns)) {
				var unit = new TranslationUnit {
					ID = tu.GetAttribute("id"),
					IsExcluded = tu.GetAttribute("translate") == "no",
					Restype = tu.GetAttribute("restype")
				};
				var source = (XmlElement)tu.SelectSingleNode("x:source", ns);
				unit.Source = new TranslatableContent { Segments = { new Segment(TokenizedString.Create(source == null ? string.Empty : source.InnerXml)) } };
				var segSource = tu.SelectSingleNode("x:seg-source", ns) as XmlElement;
				if (segSource != null) {
					List<string> gaps;
					unit.SegSource = ReadSegments(segSource, out gaps);
					unit.Gaps = gaps;
				}
				var target = tu.SelectSingleNode("x:target", ns) as XmlElement;
				if (target != null) {
					List<string> gaps;
					unit.Target = segSource != null ? ReadSegments(target, out gaps)
						: new TranslatableContent { Segments = { ReadStatus(target, new Segment(TokenizedString.Create(target.InnerXml))) } };
					TargetState state;
					if (Enum.TryParse(target.GetAttribute("state").Replace("-", string.Empty), true, out state))
						unit.Target.State = state;
				}
				xliff.mUnits.Add(unit);
			}
			xliff.AlignTargets();
			return xliff;
		}

		static TranslatableContent ReadSegments(XmlElement element, out List<string> gaps) {
			var content = new TranslatableContent();
			gaps = new List<string>();
			var gap = new StringBuilder();
			foreach (XmlNode node in element.ChildNodes) {
				var mrk = node as XmlElement;
				if (mrk != null && mrk.LocalName == "mrk" && mrk.GetAttribute("mtype") == "seg") {
					gaps.Add(gap.ToString());
					gap.Clear();
					content.Segments.Add(ReadStatus(mrk, new Segment(TokenizedString.Create(mrk.InnerXml)) { ID = mrk.GetAttribute("mid") }));
				} else if (node is XmlCharacterData) {
					gap.Append(node.Value);
				}
			}
			gaps.Add(gap.ToString());
			return content;
		}

		static Segment ReadStatus(XmlElement element, Segment segment) {
			SegmentStatus status;
			if (Enum.TryParse(element.GetAttribute("status", XmlDocumentWrapper.TorbeTraURI), true, out status))
				segment.Status = status;
			int match;
			if (int.TryParse(element.GetAttribute("match", XmlDocumentWrapper.TorbeTraURI), out match))
				segment.MatchPercent = match;
			string comment = element.GetAttribute("comment", XmlDocumentWrapper.TorbeTraURI);
			segment.Comment = comment.Length == 0 ? null : comment;
			return segment;
		}

		XmlDocument ToXml(IUrl at) {
			var doc = new XmlDocument { PreserveWhitespace = true };
			doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
			XmlElement root = doc.CreateElement("xliff", XliffNamespace);
			root.SetAttribute("version", "1.2");
			root.SetAttribute("xmlns:TorbeTra", XmlDocumentWrapper.TorbeTraURI);
			doc.AppendChild(root);
			XmlElement file = Add(root, "file");
			file.SetAttribute("original", Original.Name);
			file.SetAttribute("source-language", SourceLanguage ?? string.Empty);
			if (!string.IsNullOrEmpty(TargetLanguage))
				file.SetAttribute("target-language", TargetLanguage);
			file.SetAttribute("datatype", DataType ?? "xml");
			XmlElement header = Add(file, "header");
			Add(Add(header, "skl"), "external-file").SetAttribute("href", Skeleton.Name);
			if (FilterDocument != null && FilterDocument.DocumentElement != null)
				Add(header, "filter").AppendChild(doc.ImportNode(FilterDocument.DocumentElement, true));
			XmlElement body = Add(file, "body");
			foreach (TranslationUnit unit in mUnits) {
				XmlElement tu = Add(body, "trans-unit");
				tu.SetAttribute("id", unit.ID);
				if (unit.IsExcluded)
					tu.SetAttribute("translate", "no");
				if (!string.IsNullOrEmpty(unit.Restype))
					tu.SetAttribute("restype", unit.Restype);
				SetInner(Add(tu, "source"), string.Concat(unit.Source.Segments.Select(s => s.TokenizedString.XliffString)));
				if (unit.SegSource != null)
					WriteSegments(Add(tu, "seg-source"), unit.SegSource, unit.Gaps, false);
				if (unit.Target.Count > 0) {
					XmlElement target = Add(tu, "target");
					target.SetAttribute("state", StateName(unit.Target.State));
					if (unit.SegSource != null) {
						WriteSegments(target, unit.Target, unit.Gaps, true);
					} else {
						SetInner(target, unit.Target[0].TokenizedString.XliffString);
						WriteStatus(target, unit.Target[0]);
					}
				}
			}
			return doc;
		}

		static string StateName(TargetState state) {
			switch (state) {
				case TargetState.NeedsTranslation: return "needs-translation";
				case TargetState.NeedsReviewTranslation: return "needs-review-translation";
				case TargetState.MTApproved: return "x-mtapproved";
				case TargetState.SignedOff: return "signed-off";
				default: return state.ToString().ToLowerInvariant();
			}
		}

		static XmlElement Add(XmlNode parent, string name) {
			return (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name, XliffNamespace));
		}

		static void SetInner(XmlElement element, string xliffInline) {
			XmlDocumentFragment fragment = element.OwnerDocument.CreateDocumentFragment();
			var wrapper = new XmlDocument { PreserveWhitespace = true };
			wrapper.LoadXml("<w xmlns=\"" + XliffNamespace + "\">" + xliffInline + "</w>");
			foreach (XmlNode node in wrapper.DocumentElement.ChildNodes)
				element.AppendChild(element.OwnerDocument.ImportNode(node, true));
		}

		static void WriteSegments(XmlElement element, TranslatableContent content, List<string> gaps, bool status) {
			for (int i = 0; i < content.Count; i++) {
				string gap = i < gaps.Count ? gaps[i] : (i == 0 ? string.Empty : " ");
				if (gap.Length > 0)
					element.AppendChild(element.OwnerDocument.CreateTextNode(gap));
				XmlElement mrk = Add(element, "mrk");
				mrk.SetAttribute("mtype", "seg");
				mrk.SetAttribute("mid", content[i].ID ?? (i + 1).ToString());
				SetInner(mrk, content[i].TokenizedString.XliffString);
				if (status)
					WriteStatus(mrk, content[i]);
			}
			if (content.Count < gaps.Count && gaps[content.Count].Length > 0)
				element.AppendChild(element.OwnerDocument.CreateTextNode(gaps[content.Count]));
		}

		static void WriteStatus(XmlElement element, Segment segment) {
			element.SetAttribute("status", XmlDocumentWrapper.TorbeTraURI, segment.Status.ToString());
			if (segment.MatchPercent != 0)
				element.SetAttribute("match", XmlDocumentWrapper.TorbeTraURI, segment.MatchPercent.ToString());
			if (!string.IsNullOrEmpty(segment.Comment))
				element.SetAttribute("comment", XmlDocumentWrapper.TorbeTraURI, segment.Comment);
		}

		public void Save() {
			SaveCopyTo(SourceUrl);
		}

		/// <summary>Writes the XLIFF to another place (its skeleton goes beside it), which it then stands for.</summary>
		public void SaveTo(IUrl url, bool withLanguage) {
			IUrl oldSkeleton = Skeleton;
			IUrl newOriginal = OriginalOf(url, withLanguage ? TargetLanguage : null);
			Original = newOriginal;
			SourceUrl = url;
			if (oldSkeleton.DoesFileExist() && !oldSkeleton.EqualsPlain(Skeleton))
				FileSystem.Shared.CopyFile(oldSkeleton, Skeleton);
			Save();
		}

		/// <summary>Writes a copy of the XLIFF (and, beside it, of the skeleton); this one stays where it is.</summary>
		public void SaveCopyTo(IUrl url) {
			Directory.CreateDirectory(url.ToFolder().ToFileSystemPath());
			FileSystem.Shared.TrySetReadOnly(url, false);
			using (var writer = XmlWriter.Create(url.ToFileSystemPath(), new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
				ToXml(url).Save(writer);
			if (!url.ToFolder().EqualsPlain(SourceUrl.ToFolder()) && Skeleton.DoesFileExist()) {
				IUrl skeletonCopy = url.ToFolder().AddFile(Skeleton.Name);
				if (!skeletonCopy.DoesFileExist())
					FileSystem.Shared.CopyFile(Skeleton, skeletonCopy);
			}
		}

		/// <summary>Deletes the XLIFF file.</summary>
		public void Cleanup() {
			FileSystem.Shared.TryDeleteFile(SourceUrl, true);
		}
		#endregion

		#region Languages and translations
		public void UpdateLanguagePair(string source, string target) {
			SourceLanguage = source;
			TargetLanguage = target;
		}

		/// <summary>Carries the translations of an older XLIFF into this one: a segment whose source is in the older file
		/// takes its target; one at least <paramref name="threshold"/>% alike takes it as a fuzzy match. Returns the
		/// number of segments whose source the older file does not hold (translated there or not).</summary>
		public int ApplyOldXliff(XliffFile older, int threshold, bool overwrite) {
			var all = older.TranslationUnits.SelectMany(u => u.SourceSegments.Select((s, i) => new { Source = s.TokenizedString, Target = i < u.Target.Count ? u.Target[i] : null })).ToList();
			var known = new HashSet<string>(all.Select(p => p.Source.ComparisonString));
			var old = all.Where(p => p.Target != null).ToList();
			var exact = new Dictionary<string, Segment>();
			foreach (var pair in old)
				if (!exact.ContainsKey(pair.Source.ComparisonString))
					exact[pair.Source.ComparisonString] = pair.Target;
			var distance = new BerghelDistance();
			int changed = 0;
			foreach (TranslationUnit unit in TranslationUnits) {
				TranslatableContent source = unit.SourceSegments;
				while (unit.Target.Count < source.Count)
					unit.Target.Segments.Add(new Segment());
				for (int i = 0; i < source.Count; i++) {
					Segment target = unit.Target[i];
					if (target.IsTranslated && !overwrite)
						continue;
					Segment found;
					if (exact.TryGetValue(source[i].TokenizedString.ComparisonString, out found)) {
						unit.Target.Segments[i] = found.Clone();
						continue;
					}
					if (known.Contains(source[i].TokenizedString.ComparisonString))
						continue;   // unchanged, and untranslated before
					changed++;
					string text = source[i].TokenizedString.ComparisonString;
					var best = old.Select(p => new { p, Score = Similarity(distance, text, p.Source.ComparisonString) }).OrderByDescending(x => x.Score).FirstOrDefault();
					if (best != null && best.Score >= threshold && best.p.Target.IsTranslated) {
						Segment fuzzy = best.p.Target.Clone();
						fuzzy.Status = SegmentStatus.MediocrelyTranslated;
						fuzzy.MatchPercent = best.Score;
						unit.Target.Segments[i] = fuzzy;
					}
				}
			}
			return changed;
		}

		static int Similarity(BerghelDistance distance, string a, string b) {
			int length = Math.Max(a.Length, b.Length);
			return length == 0 ? 100 : (int)Math.Round(100.0 * (length - distance.Compute(a, b)) / length);
		}

		/// <summary>Alternative translations (alt-trans) are not kept by this stand-in: there are none to use.</summary>
		public int UseAlternatesWithThreshold(int threshold) {
			return 0;
		}
		#endregion

		#region Restore
		/// <summary>Writes the translated file to its original's place.</summary>
		public IUrl Restore() {
			return Restore(Original);
		}

		/// <summary>Writes the translated file: the skeleton with each unit's target (its source where the target is
		/// empty).</summary>
		public IUrl Restore(IUrl destination) {
			if (!Skeleton.DoesFileExist())
				throw new FileNotFoundException("The skeleton of " + SourceUrl.Name + " is missing.", Skeleton.ToFileSystemPath());
			XliffFilters.Restore(this, destination);
			return destination;
		}
		#endregion
	}

	public static class XliffFileListExtensions {
		/// <summary>Adds the XLIFF unless one of the same file is in the list.</summary>
		public static bool AddUnique(this IList<XliffFile> list, XliffFile xliff) {
			if (xliff == null || list.Any(x => x.SourceUrl.EqualsPlain(xliff.SourceUrl)))
				return false;
			list.Add(xliff);
			return true;
		}
	}

	/// <summary>Filter documents of XLIFF files.</summary>
	public static class FilterController {
		public const string FilterExtension = "lifilter";

		/// <summary>The filter an existing XLIFF was made with; null when there is none.</summary>
		public static XmlDocument GetFilterForExistingXliff(IUrl file, string language) {
			XliffFile xliff = XliffFile.GetXliff(file, language);
			return xliff == null ? null : xliff.FilterDocument;
		}
	}
}
