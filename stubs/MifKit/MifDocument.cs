// A stand-in for the maker's kit TELTATRO.MifKit: FrameMaker MIF read and written for real on small files. A MIF file
// is a tree of statements <Tag value <Child ...> ...>; values are tokens or `strings' with backslash escapes.
// Markers (index entries) are <Marker ... <MText `...'>>; links to other files are FileName, ImportObFileDI and
// XRefSrcFile statements with device-independent paths (<c\>folder<c\>file).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TELTATRO.CoreKit;

namespace TELTATRO.MifKit {
	public enum MifCharSet {
		Unicode,
		FrameRoman
	}

	/// <summary>MIF string escapes to text and back.</summary>
	public static class MifCharCodeConverter {
		public static string ToUnicodeString(string mif, MifCharSet charSet) {
			if (string.IsNullOrEmpty(mif))
				return mif ?? string.Empty;
			var sb = new StringBuilder();
			for (int i = 0; i < mif.Length; i++) {
				char c = mif[i];
				if (c != '\\' || i + 1 >= mif.Length) {
					sb.Append(c);
					continue;
				}
				char next = mif[++i];
				switch (next) {
					case 't': sb.Append('\t'); break;
					case '>': sb.Append('>'); break;
					case 'q': sb.Append('\''); break;
					case 'Q': sb.Append('`'); break;
					case '\\': sb.Append('\\'); break;
					case 'x':
						int end = mif.IndexOf(' ', i);
						if (end < 0) end = mif.Length;
						int code;
						if (int.TryParse(mif.Substring(i + 1, end - i - 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
							sb.Append((char)code);
						i = end;
						break;
					default: sb.Append(next); break;
				}
			}
			return sb.ToString();
		}

		public static string ToMifString(string text) {
			var sb = new StringBuilder();
			foreach (char c in text ?? string.Empty) {
				switch (c) {
					case '\t': sb.Append("\\t"); break;
					case '>': sb.Append("\\>"); break;
					case '\'': sb.Append("\\q"); break;
					case '`': sb.Append("\\Q"); break;
					case '\\': sb.Append("\\\\"); break;
					default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}
	}

	/// <summary>One statement: its tag, its value (the text between the tag and the children) and its children.</summary>
	public class MifNode {
		public MifNode(string tag) {
			Tag = tag;
			Children = new List<MifNode>();
			Value = string.Empty;
		}

		public string Tag { get; private set; }
		/// <summary>The value as written in the file (a string keeps its quotes).</summary>
		public string Value { get; set; }
		public List<MifNode> Children { get; private set; }
		public MifNode Parent { get; internal set; }

		/// <summary>The string value, unescaped; for a Marker, the text of its MText.</summary>
		public string ValueInUnicode {
			get {
				MifNode node = Tag == "Marker" ? Children.FirstOrDefault(c => c.Tag == "MText") : this;
				return node == null ? string.Empty : MifCharCodeConverter.ToUnicodeString(Unquote(node.Value), MifCharSet.Unicode);
			}
			set {
				MifNode node = Tag == "Marker" ? Children.FirstOrDefault(c => c.Tag == "MText") : this;
				if (node == null) {
					node = new MifNode("MText") { Parent = this };
					Children.Add(node);
				}
				node.Value = "`" + MifCharCodeConverter.ToMifString(value) + "'";
			}
		}

		static string Unquote(string value) {
			value = value.Trim();
			return value.StartsWith("`") && value.EndsWith("'") ? value.Substring(1, value.Length - 2) : value;
		}

		/// <summary>The descendants with the tag (not below a match).</summary>
		public IEnumerable<MifNode> CollectChildNodesByTagName(string tag) {
			foreach (MifNode child in Children) {
				if (child.Tag == tag)
					yield return child;
				else
					foreach (MifNode below in child.CollectChildNodesByTagName(tag))
						yield return below;
			}
		}

		/// <summary>The string value of the first child with the tag.</summary>
		public string GetChildStringValue(string tag, string defaultValue = null) {
			MifNode child = Children.FirstOrDefault(c => c.Tag == tag);
			return child == null ? defaultValue : child.ValueInUnicode;
		}

		/// <summary>Sets the string value of the first child with the tag, making the child when there is none.</summary>
		public void SetChildStringValue(string tag, string value) {
			MifNode child = Children.FirstOrDefault(c => c.Tag == tag);
			if (child == null) {
				child = new MifNode(tag) { Parent = this };
				Children.Add(child);
			}
			child.Value = "`" + MifCharCodeConverter.ToMifString(value) + "'";
		}

		internal IEnumerable<MifNode> All() {
			yield return this;
			foreach (MifNode child in Children)
				foreach (MifNode node in child.All())
					yield return node;
		}

		internal void Write(StringBuilder sb, int indent) {
			sb.Append(' ', indent).Append('<').Append(Tag);
			if (Value.Length > 0)
				sb.Append(' ').Append(Value);
			if (Children.Count == 0) {
				sb.Append(">\n");
				return;
			}
			sb.Append('\n');
			foreach (MifNode child in Children)
				child.Write(sb, indent + 1);
			sb.Append(' ', indent).Append("> # end of ").Append(Tag).Append('\n');
		}
	}

	public class ParserSettings {
		public bool ExtractImportObjects { get; set; }
		public bool UnpackImportObjects { get; set; }
	}

	/// <summary>Reads MIF text into a MifDocument.</summary>
	public class Parser {
		public ParserSettings Settings { get; } = new ParserSettings();

		public void Parse(IUrl url, MifDocument doc) {
			string text = File.ReadAllText(url.ToFileSystemPath());
			doc.SourceUrl = url;
			doc.RootNode = ParseText(text);
		}

		static MifNode ParseText(string text) {
			var root = new MifNode("MIF");
			var stack = new Stack<MifNode>();
			stack.Push(root);
			int i = 0;
			while (i < text.Length) {
				char c = text[i];
				if (c == '#') {
					while (i < text.Length && text[i] != '\n') i++;
				} else if (c == '<') {
					int start = ++i;
					while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '>' && text[i] != '<') i++;
					var node = new MifNode(text.Substring(start, i - start)) { Parent = stack.Peek() };
					stack.Peek().Children.Add(node);
					stack.Push(node);
					var value = new StringBuilder();
					while (i < text.Length && text[i] != '>' && text[i] != '<' && text[i] != '\n') {
						if (text[i] == '`') {
							int end = i + 1;
							while (end < text.Length && text[end] != '\'') end += text[end] == '\\' ? 2 : 1;
							value.Append(text, i, Math.Min(end + 1, text.Length) - i);
							i = end + 1;
						} else if (text[i] == '#') {
							break;
						} else {
							value.Append(text[i++]);
						}
					}
					node.Value = value.ToString().Trim();
				} else if (c == '>') {
					if (stack.Count > 1) stack.Pop();
					i++;
				} else {
					i++;
				}
			}
			return root;
		}
	}

	public class MifDocument {
		public IUrl SourceUrl { get; set; }
		public MifNode RootNode { get; internal set; } = new MifNode("MIF");

		/// <summary>MIF 7 and later hold Unicode text.</summary>
		public bool IsUnicodeEnabled {
			get {
				MifNode header = RootNode.Children.FirstOrDefault(c => c.Tag == "MIFFile");
				double version;
				return header != null && double.TryParse(header.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out version) && version >= 7;
			}
		}

		public IEnumerable<MifNode> Markers() {
			return RootNode.All().Where(n => n.Tag == "Marker").ToList();
		}

		public void Save(IUrl url) {
			var sb = new StringBuilder();
			foreach (MifNode node in RootNode.Children)
				node.Write(sb, 0);
			Directory.CreateDirectory(url.ToFolder().ToFileSystemPath());
			File.WriteAllText(url.ToFileSystemPath(), sb.ToString(), new UTF8Encoding(false));
		}

		/// <summary>The file links (book components, imported graphics) are read against the folder, where the linked files
		/// are, and pointed at their places beside this document (a file outside the folder by its name); returns each linked
		/// file's place in the folder and its place beside the document.</summary>
		public IDictionary<IUrl, IUrl> UpdateLinks(IUrl folder, bool derivedFilesToo) {
			var moved = new Dictionary<IUrl, IUrl>();
			IUrl here = SourceUrl == null ? folder : SourceUrl.ToFolder();
			foreach (MifNode node in RootNode.All().Where(n => n.Tag == "FileName" || n.Tag == "ImportObFileDI").ToList()) {
				string relative = new MifDIPath2UrlConverter(node.ValueInUnicode).UrlSource;
				if (string.IsNullOrEmpty(relative))
					continue;
				IUrl old = new Url(folder, relative);
				IUrl target = folder.IsPrefixOf(old) ? new Url(here, old.ToRelative(folder).PlainPath) : here.AddFile(old.Name);
				moved[old] = target;
				node.ValueInUnicode = MifDIPathBuilder.Format(target.ToRelative(here));
			}
			return moved;
		}

		public IDictionary<IUrl, IUrl> UpdateLinks(IUrl folder) {
			return UpdateLinks(folder, false);
		}

		/// <summary>Points cross-reference source files at the folder.</summary>
		public void UpdateXRef(IUrl folder) {
			foreach (MifNode node in RootNode.All().Where(n => n.Tag == "XRefSrcFile").ToList()) {
				string relative = new MifDIPath2UrlConverter(node.ValueInUnicode).UrlSource;
				if (!string.IsNullOrEmpty(relative))
					node.ValueInUnicode = MifDIPathBuilder.Format(new Url(folder, Path.GetFileName(relative)).ToRelative(folder));
			}
		}
	}

	/// <summary>Writes a path as a MIF device-independent path, as a string value holds it (unescaped): "img/a.png" is
	/// "&lt;c&gt;img&lt;c&gt;a.png", written in the file as "&lt;c\&gt;img&lt;c\&gt;a.png".</summary>
	public static class MifDIPathBuilder {
		public static string Format(IUrl url) {
			string path = url.PlainPath.Replace('\\', '/');
			var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			string prefix = path.StartsWith("/") ? "<r>" : string.Empty;
			return prefix + string.Concat(parts.Select(p => p == ".." ? "<u>" : "<c>" + p));
		}
	}

	/// <summary>Reads a MIF device-independent path as a string value holds it (unescaped: "&lt;c&gt;img&lt;c&gt;a.png").</summary>
	public class MifDIPath2UrlConverter {
		public MifDIPath2UrlConverter(string diPath) {
			var parts = new List<string>();
			string rest = diPath ?? string.Empty;
			bool absolute = false;
			while (rest.Length > 0) {
				if (rest.StartsWith("<r>")) { absolute = true; rest = rest.Substring(3); continue; }
				if (rest.StartsWith("<u>")) { parts.Add(".."); rest = rest.Substring(3); continue; }
				if (rest.StartsWith("<c>")) {
					rest = rest.Substring(3);
					int next = rest.IndexOf("<", StringComparison.Ordinal);
					parts.Add(next < 0 ? rest : rest.Substring(0, next));
					rest = next < 0 ? string.Empty : rest.Substring(next);
					continue;
				}
				if (rest.StartsWith("<v>")) { rest = rest.Substring(3); int n = rest.IndexOf('<'); rest = n < 0 ? string.Empty : rest.Substring(n); continue; }
				parts.Add(rest);
				break;
			}
			UrlSource = (absolute ? "/" : string.Empty) + string.Join("/", parts);
		}

		/// <summary>The path with '/' separators (relative unless it began at a root).</summary>
		public string UrlSource { get; private set; }
	}
}
