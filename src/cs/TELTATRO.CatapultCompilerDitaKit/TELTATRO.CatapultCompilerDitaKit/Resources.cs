/*
 * Supplies the DITA compiler's localized strings by routing each lookup through StringManager with
 * LocalStrings as the type key, and defines the exception the compiler raises.
 */
using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.CatapultProjectKit;

namespace TELTATRO.CatapultCompilerDitaKit {
	public class Resources {
		public Resources() {}
	}

	internal abstract class LocalStrings : StringManager {
		/// <summary>
		/// The new modifier hides StringManager's static Get, so callers of LocalStrings resolve
		/// ids against typeof(LocalStrings); s travels with the id.
		/// </summary>
		public static new string Get(int id, string s) {
			return StringManager.Get(typeof(LocalStrings), id, s);
		}

		new public static string Get(StringList langs, int id, string s) {
			return StringManager.Get(langs, typeof(LocalStrings), id, s);
		}

		public static string GetSL(int id, string s) {
			return StringManager.GetSL(typeof(LocalStrings), id, s);
		}
	}

	public class DitaCompilerException : TargetCompilerException {
		public DitaCompilerException(LogEntry e) : base(e) { }
		public DitaCompilerException(string msg, int errorID) : base(msg, errorID) { }
		/// <summary>
		/// Packs subsystem, message and id into a LogEntry so this overload reaches the base
		/// constructor taking an entry.
		/// </summary>
		public DitaCompilerException(string subsystem, string msg, int errorID) : base(new LogEntry(subsystem, msg, errorID)) { }
	}

	public abstract class SharedStrings {
		public static string DitaCompiler {
			// Each read repeats the lookup; nothing is cached here.
			get { return LocalStrings.Get(7, "DITA Compiler"); }
		}

		public static string SnippetDoesNotExist {
			get { return LocalStrings.Get(8, "Referenced snippet file does not exist."); }
		}
	}
}
