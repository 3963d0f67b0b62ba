// A stand-in for the maker's kit TELTATRO.XmlConditionsKit: applies a Flare condition expression
// ("include[Default.Online] exclude[Default.Print]") to the conditions of a file or an element.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlConditionsKit {
	public class ConditionApplyer {
		readonly List<string> mInclude;
		readonly List<string> mExclude;

		/// <param name="expression">The target's condition expression; empty includes everything.</param>
		/// <param name="conditionTags">The project's condition tags ("Set.Tag").</param>
		public ConditionApplyer(string expression, StringList conditionTags) {
			mInclude = Terms(expression, "include");
			mExclude = Terms(expression, "exclude");
			ConditionTags = conditionTags ?? new StringList();
		}

		static List<string> Terms(string expression, string kind) {
			Match match = Regex.Match(expression ?? string.Empty, kind + @"\[([^\]]*)\]", RegexOptions.IgnoreCase);
			return match.Success ? match.Groups[1].Value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim('"', '\'')).ToList() : new List<string>();
		}

		public StringList ConditionTags { get; private set; }
		public ExecContext ExecContext { get; set; }

		/// <summary>True when something with these conditions stays in the output.</summary>
		public bool IsIncluded(IEnumerable<string> conditions) {
			var list = (conditions ?? new string[0]).Where(c => c.Length > 0).ToList();
			if (list.Any(c => mExclude.Contains(c, StringComparer.OrdinalIgnoreCase)))
				return false;
			return mInclude.Count == 0 || list.Count == 0 || list.Any(c => mInclude.Contains(c, StringComparer.OrdinalIgnoreCase));
		}

		/// <summary>Removes the elements whose MadCap:conditions (or conditions) attribute is excluded.</summary>
		public void Apply(XmlNode root) {
			foreach (XmlElement e in root.SelectNodes(".//*").Cast<XmlElement>().ToList()) {
				string conditions = e.GetAttribute("MadCap:conditions");
				if (conditions.Length == 0)
					conditions = e.GetAttribute("conditions");
				if (conditions.Length > 0 && !IsIncluded(conditions.Split(',').Select(c => c.Trim())) && e.ParentNode != null)
					e.ParentNode.RemoveChild(e);
			}
		}
	}
}
