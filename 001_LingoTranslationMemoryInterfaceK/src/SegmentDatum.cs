using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.SqlKit;

namespace TELTATRO.LingoTranslationMemoryInterfaceKit
{
    /// <summary>
    /// A single source-target segment pair expressed as xpaths into source and target documents
    /// </summary>
    public class SegmentDatum
    {
        /// <summary>
        /// Signals that the set of segments is misaligned, i.e. the number of source and target nodes do not match
        /// </summary>
        public static bool IsMisaligned { get; set; }

        // Properties
        public string SourceXpath { get; private set; }
        public string TargetXpath { get; private set; }
        public XmlNode SourceNode { get; private set; }
        public XmlNode TargetNode { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public SegmentDatum(string srcxp, XmlNode srcnode, string tgtxp, XmlNode tgtnode)
        {
            SourceXpath = srcxp;
            SourceNode = srcnode;
            TargetXpath = tgtxp;
            TargetNode = tgtnode;
        }

        public override string ToString()
        {
            return string.Format(
                "{0}; S: {1}; T: {2}; {3}",
                SourceXpath,
                SourceNode.InnerText,
                TargetNode.InnerText,
                SourceNode.Name);
        }

        /// <summary>
        /// Produce a collection of valid source->target node pairs found at matching xpaths in two documents.
        /// Note: This will only handle single resource documents.
        /// </summary>
        /// <param name="xpath">Xpath expression producing segment nodes - must make sense in both documents</param>
        /// <param name="manager">XmlNamespaceManager to use for xpath resolution</param>
        /// <param name="sourceRoot">Root node of the source tree</param>
        /// <param name="targetRoot">Root node of the target tree</param>
        public static IEnumerable<SegmentDatum> GetSegmentData(string xpath, XmlNamespaceManager manager, XmlNode sourceRoot, XmlNode targetRoot)
        {
            var sourcenodes = sourceRoot.SelectNodes(xpath, manager).Cast<XmlNode>();
            var targetnodes = targetRoot.SelectNodes(xpath, manager).Cast<XmlNode>();
            // The counters advance only for nodes that pass the blank-text filter, so Index is the
            // position among non-empty nodes. ToList runs each query once; enumerating it again
            // would keep incrementing the counters.
            int i = 0, j = 0;
            var sourcenodelist = 
                (from srcn in sourcenodes 
                    where srcn.InnerText.Trim().Length > 0 
                    select new { srcn, srcxp = srcn.XPath(manager)} 
                        into a 
                        select new { Xpath = a.srcxp, Node = a.srcn, Index = i++ }).ToList();
            var targetnodelist = 
                (from tgtn in targetnodes 
                    where tgtn.InnerText.Trim().Length > 0
                    select new { tgtn, tgtxp = tgtn.XPath(manager) } 
                        into b 
                        select new { Xpath = b.tgtxp, Node = b.tgtn, Index = j++ }).ToList();

            // This flag is static, so each call overwrites the value left by the previous call,
            // for every caller.
            IsMisaligned = !(sourcenodelist.Count == targetnodelist.Count);

            // The nth non-empty source node is paired with the nth non-empty target node, and
            // unmatched nodes on the longer side are dropped. For example, 5 source and 3 target
            // nodes give 3 pairs and set IsMisaligned.
            return (from s in sourcenodelist join t in targetnodelist on s.Index equals t.Index select new SegmentDatum(s.Xpath, s.Node, t.Xpath, t.Node));
        }
    }
}
