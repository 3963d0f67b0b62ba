/*
 * Keeps a list of source-to-translation entries backed by an XML document whose root holds Entry
 * elements and a NeedsRefreshCorrection attribute. Cache rebuilds Entries from the XML and Uncache
 * writes them back, so edits to Entries reach the XML only after Uncache runs. ComputeDiff and
 * SaveToMemory call Uncache themselves. ComputeDiff and MergeMap compare maps with
 * LingoStringMapComparer and mark entries missing from the other map as Added. The two subclasses
 * only add file-type constants.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LingoProjectKit
{

    public class LingoStringMap : LingoFile
    {
        /// <summary>
        /// Null until set. Cache sets it from the XML attribute, and Uncache writes it back only
        /// when it has a value.
        /// </summary>
        public bool? NeedsRefreshCorrection { get; protected set; }

        public List<LingoStringMapEntry> Entries { get; protected set; }

        private int Index { get; set; }

        /// <summary>
        /// True as soon as any entry reports HasChanged; Entries is scanned on every read.
        /// </summary>
        public bool NeedsUpdate
        {
            get
            {
                var firstUpdated = (from e in Entries where e.HasChanged select e).FirstOrDefault();
                return firstUpdated != null;
            }
        }

        /// <summary>
        /// Stored directly as a root attribute rather than in Entries, so it needs no Uncache. With
        /// no root the getter yields null and the setter does nothing.
        /// </summary>
        public virtual string FileTranslationStatus
        {
            get
            {
                if (Root == null)
                    return null;
                return XmlNodeWrapper.GetAttributeString(Root, "FileTranslationStatus", null);
            }
            set
            {
                if (Root == null)
                    return;
                XmlNodeWrapper.SetAttributeString(Root, "FileTranslationStatus", value);
            }
        }

        public LingoStringMapEntry this[int idx]
        {
            get { return Entries[idx]; }
            set { Entries[idx] = value; }
        }

        public int Count
        {
            get
            {
                return (Entries.Count);
            }
        }

        /// <summary>
        /// Starts with an empty StringMap root marked as not needing refresh correction, and an
        /// empty entry list.
        /// </summary>
        public LingoStringMap()
        {
            var document = new XmlDocument();
            document.InnerXml = "<StringMap NeedsRefreshCorrection=\"false\"/>";
            Document = document;
            Entries = new List<LingoStringMapEntry>();
        }

        protected override void Clear()
        {
            base.Clear();
        }

        /// <summary>
        /// Replaces Entries with one entry per direct Entry child of the root, in document order;
        /// other children are ignored.
        /// </summary>
        protected override void Cache()
        {
            Entries.Clear();

            var entries = from node in Root.Cast<XmlNode>()
                             where (node.Name == "Entry")
                             select new LingoStringMapEntry(node);

            Entries.AddRange (entries);

            var needsRefreshCorrection = XmlNodeWrapper.GetAttributeString (Root, "NeedsRefreshCorrection", null);

            // A present attribute is parsed as a boolean, while a missing or empty one means true.
            if (!String.IsNullOrEmpty (needsRefreshCorrection))
            {
                NeedsRefreshCorrection = Value.GetBooleanValue(needsRefreshCorrection);
            }
            else
            {
                NeedsRefreshCorrection = true; //XML files in projects are recaches of source files so always need refreshing until they're updated.
            }
        }

        /// <summary>
        /// Calls Update on every entry, clears the refresh flag and saves the file.
        /// </summary>
        public void ReflectUpdate()
        {
            foreach (var entry in Entries)
            {
                entry.Update();
            }
            NeedsRefreshCorrection = false;
            Save();
        }

        /// <summary>
        /// Does nothing when an entry with the same source already exists, so entries stay unique
        /// by source text. The check is a linear scan.
        /// </summary>
        public void AddKey(string key, string value)
        {
            if (ContainsKey(key))
                return;
            Entries.Add (new LingoStringMapEntry (key, value));
        }

        /// <summary>
        /// Updates the first entry whose source matches. With no match, a new entry is added
        /// through AddKey.
        /// </summary>
        public void SetTranslation(string original, string translation)
        {
            var entry = (from e in Entries where e.SourceValue == original select e).FirstOrDefault();
            if (entry == null)
            {
                AddKey (original, translation);
                return;
            }
            entry.NewTargetValue = translation;
        }

        /// <summary>
        /// Rebuilds the root's children from the entries' XML text, discarding any earlier child
        /// nodes, then writes NeedsRefreshCorrection when it has a value.
        /// </summary>
        protected override void Uncache()
        {
            Root.InnerXml = "";

            StringBuilder stringBuilder = new StringBuilder();
            foreach (var entry in Entries)
            {
                stringBuilder.Append (entry.ToXmlText());
            }

            Root.InnerXml = stringBuilder.ToString();

            if (NeedsRefreshCorrection != null)
                XmlNodeWrapper.SetAttribute(Root, "NeedsRefreshCorrection", NeedsRefreshCorrection.Value);
        }

        /// <summary>
        /// Writes Entries into the XML first so the saved stream matches the in-memory list; the
        /// stream is encoded as UTF-8.
        /// </summary>
        public override MemoryStream SaveToMemory(IUrl url)
        {
            Uncache();

            if (Document == null)
            {
                Document = new XmlDocument();
                Document.InnerXml = Root.OuterXml;
            }

            return XmlDocumentWrapper.SaveToMemory(Document, Encoding.UTF8);
        }

        public bool ContainsKey(string k)
        {
            var hit = Entries.Where(e => e.SourceValue == k).FirstOrDefault();
            return (hit != null);
        }

        /// <summary>
        /// Returns how many entries exist in only one of the two maps. With this map holding A, B,
        /// C and old holding A, B, D, C is marked Added and D is counted too, giving 2. Translation
        /// status is copied from old only when the sets match. Then, for sources present in both
        /// maps with differing Status, Status and NewTargetValue are taken from old, and the result
        /// is written to XML.
        /// </summary>
        public int ComputeDiff(LingoStringMap old)
        {
            Int32 diff = 0;

            LingoStringMapComparer mapComparer = new LingoStringMapComparer();
            var deletions = Entries.Except(old.Entries, mapComparer);
            var additions = old.Entries.Except(Entries, mapComparer);
            diff = deletions.Count() + additions.Count();
            foreach (var e in deletions)
            {
                e.DiffStatus = XmlDiffStatus.Added;
            }

            if (diff == 0)
            {
                // If no diffs, we need to propagate translation status from old
                this.FileTranslationStatus = old.FileTranslationStatus;
            }

            //Do a join
            var updatedDiff = from my_e in Entries
                              join old_e in old.Entries on my_e.SourceValue equals old_e.SourceValue
                              select new { my_e, old_e } into joined
                              where (joined.my_e.Status != joined.old_e.Status)
                              select joined;

            foreach (var e in updatedDiff)
            {
                e.my_e.Status = e.old_e.Status;
                e.my_e.NewTargetValue = e.old_e.NewTargetValue;
            }

            Uncache();
            return diff;
        }

        public void MergeMap(LingoStringMap updated)
        {
            LingoStringMapComparer mapComparer = new LingoStringMapComparer();

            // Union keeps every current entry and appends updated entries the comparer sees as
            // new. Those new ones are marked Added before the list replaces Entries. The XML is
            // not touched until Uncache runs.
            var mergeResult = Entries.Union(updated.Entries, mapComparer).ToList();
            var deletions = mergeResult.Except(Entries, mapComparer);

            foreach (var e in deletions)
            {
                e.DiffStatus = XmlDiffStatus.Added;
            }

            Entries = mergeResult;
        }

        public override string ToString()
        {
            // Counts entries with HasChanged, for example 3 of 10 translated.
            return String.Format("{0} of {1} translated", (from e in Entries where e.HasChanged select e).Count(), Entries.Count.ToString());
        }
    }

    /// <summary>
    /// Concept map file type; it differs from the base only in its extension, type name and file
    /// pattern constants.
    /// </summary>
    public class LingoConceptStringMap : LingoStringMap
    {
        public static string Extension { [DebuggerStepThrough] get { return ("liconceptmap"); } }
        public static string ExtensionList { [DebuggerStepThrough] get { return (Extension); } }
        public static string TypeName { [DebuggerStepThrough] get { return ("Concept Map"); } }
        public static string FilePatterns { [DebuggerStepThrough] get { return (Url.ExtensionListToPatternList(ExtensionList)); } }

        public LingoConceptStringMap()
            : base()
        {
        }
    }

    /// <summary>
    /// Index keyword map file type; it differs from the base only in its extension, type name and
    /// file pattern constants.
    /// </summary>
    public class LingoIndexStringMap : LingoStringMap
    {
        public static string Extension { [DebuggerStepThrough] get { return ("liindexmap"); } }
        public static string ExtensionList { [DebuggerStepThrough] get { return (Extension); } }
        public static string TypeName { [DebuggerStepThrough] get { return ("Index Keyword Map"); } }
        public static string FilePatterns { [DebuggerStepThrough] get { return (Url.ExtensionListToPatternList(ExtensionList)); } }

        public LingoIndexStringMap()
            : base()
        {
        }
    }
}
