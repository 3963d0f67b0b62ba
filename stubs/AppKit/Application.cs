// A plain stand-in for the host program's part of TELTATRO.AppKit: the application (its icon, its primary editor),
// the editors it holds open, and the CommandRouter that hands a command to the handler the host registered for the
// command's type (false where none is registered). It rebuilds no part of the host program.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TELTATRO.CoreKit;

namespace TELTATRO.AppKit {
	public class Application {
		static readonly Application sShared = new Application();

		public static Application Shared { get { return sShared; } }

		/// <summary>The icon the screens take; none here.</summary>
		public Icon Icon { get; set; }

		/// <summary>The main (MDI) editor, with the editors of the open files.</summary>
		public Editor PrimaryEditor { get; set; } = new Editor();
	}

	/// <summary>An editor of the host; the root editor holds the editors of the open files.</summary>
	public class Editor {
		readonly List<Editor> mContainedEditors = new List<Editor>();

		public Editor() { }

		public Editor(IUrl sourceUrl) {
			SourceUrl = sourceUrl;
		}

		/// <summary>The file the editor shows.</summary>
		public IUrl SourceUrl { get; set; }
		public Editor ParentEditor { get; private set; }
		/// <summary>Read by the project kit through reflection.</summary>
		public bool AutoPropagateCurrent { get; set; }

		public Editor RootEditor {
			get { return ParentEditor == null ? this : ParentEditor.RootEditor; }
		}

		public IList<Editor> ContainedEditors {
			get { return mContainedEditors.AsReadOnly(); }
		}

		/// <summary>Opens an editor inside this one (a host or test opening a file).</summary>
		public void AddContainedEditor(Editor editor) {
			editor.ParentEditor = this;
			mContainedEditors.Add(editor);
		}

		public Editor FindContainedEditor(IUrl url) {
			return url == null ? null : mContainedEditors.FirstOrDefault(e => e.SourceUrl != null && e.SourceUrl.EqualsPlain(url));
		}

		/// <summary>Closes the editor of the file; false when none shows it.</summary>
		public bool CloseContainedEditor(IUrl url) {
			Editor editor = FindContainedEditor(url);
			if (editor == null)
				return false;
			mContainedEditors.Remove(editor);
			editor.ParentEditor = null;
			return true;
		}

		/// <summary>Forgets the translations the editor cached (nothing is cached here).</summary>
		public virtual void ResetTranslationCache() {
		}
	}

	/// <summary>A command of the host's menus; the command classes derive from it.</summary>
	public abstract class Command {
	}

	/// <summary>Carries out a command: target and source as given to TryInvoke, argument the optional fourth one.</summary>
	public delegate bool CommandHandler(object target, Control source, Command command, object argument);

	/// <summary>Hands a command to the handler the host registered for its type.</summary>
	public static class CommandRouter {
		static readonly Dictionary<Type, CommandHandler> sHandlers = new Dictionary<Type, CommandHandler>();

		/// <summary>The host (or a test) registers the handler of a command type; null removes it.</summary>
		public static void Register(Type commandType, CommandHandler handler) {
			lock (sHandlers) {
				if (handler == null)
					sHandlers.Remove(commandType);
				else
					sHandlers[commandType] = handler;
			}
		}

		public static bool TryInvoke(object target, Control source, Command command) {
			return TryInvoke(target, source, command, null);
		}

		/// <summary>False when no handler is registered for the command's type (or a base type of it).</summary>
		public static bool TryInvoke(object target, Control source, Command command, object argument) {
			if (command == null)
				return false;
			CommandHandler handler = null;
			lock (sHandlers) {
				for (Type t = command.GetType(); t != null && handler == null; t = t.BaseType)
					sHandlers.TryGetValue(t, out handler);
			}
			return handler != null && handler(target, source, command, argument);
		}
	}
}
