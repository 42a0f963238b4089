// Stand-in for the maker's TELTATRO.CoreKit, CommonInterfacesKit, AppKit, XmlKit, XmlTextApi and XmlTextKit:
// only what the DITA compiler calls; the box layout only finds the boxes, there is no renderer.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System;
using TELTATRO.CoreKit;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextApi;

namespace TELTATRO.CoreKit {
	public interface IUrl {
		string Extension { get; }
		IUrl AddFolder(string name);
		IUrl ToFolder();
		Url ToUrl();
		Url ToRelative(IUrl folder);
		string ToFileSystemPath();
		string ToUIString();
		bool HasExtensionIn(string list);
	}

	// Files are file:/// URLs, folders end in '/', a link such as /Content/A.htm is relative.
	public class Url : IUrl {
		public Url(string text) { mText = text; }
		public Url(IUrl folder, string name) : this(new Uri(new Uri(folder.ToString()), name).AbsoluteUri) { }

		public static Url FromPath(string path) { return new Url(new Uri(Path.GetFullPath(path)).AbsoluteUri); }

		public IUrl AddFolder(string name) { return new Url(this, name + "/"); }
		public IUrl ToFolder() { return new Url(mText.Substring(0, mText.LastIndexOf('/') + 1)); }
		public Url ToUrl() { return this; }
		public IUrl ToResolved(IUrl folder, IUrl url) { return url.ToUrl().IsRelative ? new Url(folder, url.ToString().TrimStart('/')) : url; }
		public Url ToRelative(IUrl folder) {
			if (IsRelative || IsExternalFile) {
				return this;
			}
			return new Url(new Uri(folder.ToString()).MakeRelativeUri(new Uri(mText)).OriginalString);
		}
		public string ToFileSystemPath() { return new Uri(mText).LocalPath; }
		public string ToUIString() { return IsExternalFile ? mText : ToFileSystemPath(); }
		public bool HasExtensionIn(string list) { return Array.IndexOf(list.ToLower().Split(';'), Extension.ToLower()) >= 0; }
		public bool DoesFileExist() { return File.Exists(ToFileSystemPath()); }
		public override string ToString() { return mText; }
		public override bool Equals(object obj) { return obj is IUrl && obj.ToString() == mText; }
		public override int GetHashCode() { return mText.GetHashCode(); }

		public string Extension {
			get { return Path.GetExtension(mText).TrimStart('.'); }
			set { mText = Path.ChangeExtension(mText, value); }
		}
		public string Scheme { get { int i = mText.IndexOf(':'); return i > 1 ? mText.Substring(0, i).ToLower() : null; } }
		public bool IsRelative { get { return Scheme == null; } }
		public bool IsExternalFile { get { return !IsRelative && Scheme != "file"; } }

		string mText;
	}

	public class FilePath : Url {
		public FilePath(IUrl url, IUrl sourceUrl) : base(url.ToString()) { SourceUrl = sourceUrl; }
		public IUrl SourceUrl { get; }
	}

	public class UrlList : List<Url> {
		public UrlList Duplicate() { UrlList list = new UrlList(); list.AddRange(this); return list; }
		public void AddUnique(Url url) { if (!Contains(url)) Add(url); }
		public void RemoveUrls(UrlList urls) { RemoveAll(urls.Contains); }
	}

	public class StringList : List<string> {
		public StringList(string[] items) : base(items) { }
		public StringList(string text) : base(Array.ConvertAll(text.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries), s => s.Trim())) { }
	}

	public class LogEntry {
		public LogEntry() { }
		public LogEntry(string subsystem, string message, int errorID) { Subsystem = subsystem; Message = message; ErrorID = errorID; }
		public int ErrorID { get; set; }
		public string Message { get; set; }
		public string File { get; set; }
		public string Subsystem { get; set; }
	}

	public class ExecContext {
		public object Win32RefWindow { get; set; }
	}

	public class FileSystem {
		public static readonly FileSystem Shared = new FileSystem();

		public void CreateDirectory(IUrl folder) { Directory.CreateDirectory(folder.ToFileSystemPath()); }

		// "default": the first viewer registered for the url's extension
		public bool TrySendFile(string viewer, IUrl url) {
			if (viewer == "default") {
				viewer = Registry.GetOpenWithList(url)[0];
			}
			return Process.Start(viewer, "\"" + url.ToFileSystemPath() + "\"") != null;
		}
	}

	public static class Registry {
		public static readonly Dictionary<string, StringList> OpenWith = new Dictionary<string, StringList>();

		public static StringList GetOpenWithList(IUrl url) {
			StringList list;
			return OpenWith.TryGetValue(url.Extension, out list) ? list : new StringList("");
		}
	}
}

namespace TELTATRO.CommonInterfacesKit {
	public interface ILogger {
		void LogWarning(LogEntry entry);
	}
}

namespace TELTATRO.AppKit {
	// No translations here: every string is the given English text.
	public abstract class StringManager {
		public static string Get(Type type, int id, string s) { return s; }
		public static string Get(StringList langs, Type type, int id, string s) { return s; }
		public static string GetSL(Type type, int id, string s) { return s; }
	}

	public class UserAssistent {
		public UserAssistent(Control owner) { mOwner = owner; }
		public void Format(string format, params object[] args) { mText = string.Format(format, args); }
		public void ConfirmOK() { MessageBox.Show(mOwner, mText); }

		Control mOwner;
		string mText;
	}
}

namespace TELTATRO.XmlKit {
	public static class XmlNodeExtensions {
		public const string TorbeTraNamespace = "http://www.teltatro.com/Schemas/TorbeTra.xsd";

		public static string GetAttributeString(this XmlNode node, string name) {
			return node.Attributes?[name]?.Value;
		}

		// null removes
		public static void SetAttribute(this XmlNode node, string name, string value) {
			((XmlElement)node).RemoveAttribute(name);
			if (value != null) {
				((XmlElement)node).SetAttribute(name, value);
			}
		}

		public static string GetTorbeTraAttributeString(this XmlNode node, string name) {
			return node.Attributes?[name, TorbeTraNamespace]?.Value;
		}

		public static void SetTorbeTraAttribute(this XmlNode node, string name, string value) {
			((XmlElement)node).RemoveAttribute(name, TorbeTraNamespace);
			if (value != null) {
				((XmlElement)node).SetAttribute(name, TorbeTraNamespace, value);
			}
		}

		public static XmlNode LookupChild(this XmlNode node, string name) {
			return node.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => n.Name == name);
		}

		// by qualified name, such as TorbeTra:equation
		public static XmlNodeList LookupDecendants(this XmlNode node, string name) {
			return ((XmlElement)node).GetElementsByTagName(name);
		}

		public static XmlNode SimpleLookupDecendant(this XmlNode node, string name) {
			return node.LookupDecendants(name).Cast<XmlNode>().FirstOrDefault();
		}

		// null for ns or value: any
		public static XmlNode[] LookupDescendantsWithAttribute(this XmlNode node, string ns, string name, string value) {
			return node.SelectNodes(".//*").Cast<XmlElement>().Where(e => e.Attributes.Cast<XmlAttribute>().Any(a => a.LocalName == name
				&& (ns ?? a.NamespaceURI) == a.NamespaceURI && (value ?? a.Value) == a.Value)).ToArray();
		}

		public static void ReplaceChildWithClone(this XmlNode node, string xml) {
			node.ParentNode.ReplaceChild(Parse(node, xml), node);
		}

		public static void InsertAfter(this XmlNode node, string xml) {
			node.ParentNode.InsertAfter(Parse(node, xml), node);
		}

		public static void Load(this XmlDocument doc, IUrl url) {
			doc.Load(url.ToFileSystemPath());
		}

		static XmlDocumentFragment Parse(XmlNode node, string xml) {
			XmlDocumentFragment fragment = node.OwnerDocument.CreateDocumentFragment();
			fragment.InnerXml = xml;
			return fragment;
		}
	}

	public static class XmlDocumentWrapper {
		public static XmlNode CreateElement(XmlDocument doc, string name) {
			return doc.CreateElement(name);
		}

		public static bool IsXmlFile(IUrl url, bool parse) {
			try {
				new XmlDocument().Load(url);
				return true;
			}
			catch (XmlException) {
				return false;
			}
		}
	}

	// Every letter of every text becomes 'x'.
	public class XmlDocumentScrambler {
		public XmlDocumentScrambler(XmlDocument doc) { mDocument = doc; }

		public void Scramble() {
			foreach (XmlNode text in mDocument.SelectNodes("//text()")) {
				text.Value = Regex.Replace(text.Value, @"\p{L}", "x");
			}
		}

		XmlDocument mDocument;
	}
}

namespace TELTATRO.XmlTextApi {
	public interface IBox {
		IBox ParentBox { get; }
		XmlNode SourceNode { get; }
		XmlNode SourceElement { get; }
	}
}

namespace TELTATRO.XmlTextKit {
	public class BoxDocumentCompiler : IDisposable {
		public BoxDocumentCompiler(TargetCompiler owner) { mOwner = owner; }

		// The owner then updates the code snippets.
		public void Layout(XmlDocument doc, IUrl url) {
			Box root = new Box(null, doc.DocumentElement, doc.DocumentElement);
			BoxLayout = new BoxLayout();
			BoxLayout.EquationBoxes = Find(doc, "TorbeTra:equation", root);
			BoxLayout.QrCodeBoxes = Find(doc, "TorbeTra:qrCode", root);
			BoxLayout.CodeSnippetBoxes = Find(doc, "TorbeTra:codeSnippet", root);
			mOwner.UpdateCodeSnippetBoxes(this);
		}

		public void Dispose() { }

		static List<IBox> Find(XmlDocument doc, string name, IBox root) {
			return doc.DocumentElement.LookupDecendants(name).Cast<XmlNode>()
				.Select(e => (IBox)new Box(root, e.LookupChild("TorbeTra:codeSnippetBody") ?? e, e)).ToList();
		}

		public BoxLayout BoxLayout { get; private set; }
		public LayoutSettings LayoutSettings { get; } = new LayoutSettings();
		public bool TableStylesToRTL { get; set; }
		public ExecContext ExecContext { get; set; }
		public CatapultStylesheet StylesheetOverride { get; set; }
		public string DefaultLanguage { get; set; }
		public object LanguageSkinProvider { get; set; }
		public object ConditionTagProvider { get; set; }
		public bool ProcessVariables { get; set; }
		public StylesheetsCache StylesheetsCache { get; set; }
		public object SnippetCache { get; set; }

		TargetCompiler mOwner;
	}

	public class BoxLayout {
		public List<IBox> EquationBoxes, QrCodeBoxes, CodeSnippetBoxes;
	}

	public class LayoutSettings {
		public bool DoQuickCompilerLayout { get; set; }
	}

	class Box : IBox {
		public Box(IBox parent, XmlNode node, XmlNode element) { ParentBox = parent; SourceNode = node; SourceElement = element; }
		public IBox ParentBox { get; }
		public XmlNode SourceNode { get; }
		public XmlNode SourceElement { get; }
	}
}
