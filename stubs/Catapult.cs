// Stand-in for the Catapult host: TELTATRO.CatapultProjectKit (the project and its files) and CatapultCompilerKit
// (the build's steps; equations and QR codes are not rendered, an img with their text stands in).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Xml;
using System;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextApi;
using TELTATRO.XmlTextKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CommonInterfacesKit;

namespace TELTATRO.CatapultProjectKit {
	public class CatapultProject {
		public const string Extension = "flprj";

		public CatapultProject(IUrl file) {
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			Language = doc.DocumentElement.GetAttributeString("Language");
			ProjectFolder = file.ToFolder();
			ContentFolder = ProjectFolder.AddFolder("Content");
		}

		// A project-relative link such as /Content/A.htm as an absolute url.
		public Url ResolveLink(string link) { return new Url(ProjectFolder, link.TrimStart('/')); }
		public IEnumerable<Url> CollectGlossaries() { return Collect("*.flglo"); }
		public IEnumerable<Url> CollectAliasFiles() { return Collect("*.flali"); }

		IEnumerable<Url> Collect(string pattern) {
			return Directory.GetFiles(ProjectFolder.ToFileSystemPath(), pattern, SearchOption.AllDirectories).Select(Url.FromPath);
		}

		public string Language { get; }
		public IUrl ProjectFolder { get; }
		public IUrl ContentFolder { get; }
	}

	// A target's settings are the attributes of its root.
	public class CatapultTargetFile : CatapultXmlFile {
		public CatapultTargetFile(CatapultProject project, IUrl file) : base(project) { Load(file); }

		public string LookupAttribute(string name) { return Document.DocumentElement.GetAttributeString(name); }
		public string GetTargetLanguage(bool useProjectLanguage) { return LookupAttribute("Language") ?? (useProjectLanguage ? Project.Language : null); }

		public IEnumerable<Url> GetRelationshipTables() {
			return new StringList(LookupAttribute("RelationshipTables") ?? "").Select(Project.ResolveLink);
		}

		public string OutputFile { get { return LookupAttribute("OutputFile"); } }
		public bool MoveOutputContentToRoot { get { return LookupAttribute("MoveOutputContentToRoot") == "true"; } }
		public bool IsPrinterBased { get { return false; } }
	}

	public class CatapultXmlFile {
		public CatapultXmlFile(CatapultProject project) { Project = project; }

		public void Load(IUrl url) {
			Document = new XmlDocument();
			Document.Load(url);
			SourceUrl = url;
		}

		public CatapultProject Project { get; }
		public XmlDocument Document { get; protected set; }
		public IUrl SourceUrl { get; private set; }
	}

	public class CatapultTopicFile {
		public CatapultTopicFile(IUrl url) { SourceUrl = url; }
		public IUrl SourceUrl { get; }
		public IUrl ResolveUrl { get { return SourceUrl; } }
	}

	public class CatapultTocFile : CatapultXmlFile {
		public CatapultTocFile(CatapultProject project) : base(project) { }
		public XmlNode XmlRoot { get { return Document.DocumentElement; } }
	}

	public class CatapultGlossaryFile : CatapultXmlFile {
		public CatapultGlossaryFile(CatapultProject project) : base(project) { }

		public string Name { get { return Path.GetFileNameWithoutExtension(SourceUrl.ToFileSystemPath()); } }

		// Each term to its GlossaryEntry.
		public Dictionary<string, XmlNode> Term2EntryMap {
			get { return Document.DocumentElement.LookupDecendants("Term").Cast<XmlNode>().ToDictionary(term => term.InnerText, term => term.ParentNode.ParentNode); }
		}
	}

	public class CatapultAliasFile : CatapultXmlFile {
		public CatapultAliasFile(CatapultProject project) : base(project) { }

		public Dictionary<string, IUrl> IdToTopicMap {
			get {
				return Document.DocumentElement.LookupDecendants("Map").Cast<XmlNode>().ToDictionary(
					map => map.GetAttributeString("Name"), map => (IUrl)Project.ResolveLink(map.GetAttributeString("Link")));
			}
		}
	}

	public class CatapultRelationshipTableFile : CatapultXmlFile {
		public CatapultRelationshipTableFile(CatapultProject project) : base(project) { }
	}

	// No index link files here: the compiled set is empty.
	public class CatapultIndexLinkFile : CatapultXmlFile {
		CatapultIndexLinkFile(CatapultProject project) : base(project) {
			Document = new XmlDocument();
			Document.LoadXml("<CatapultIndexLinks />");
		}

		public static CatapultIndexLinkFile CompileLanguageFiles(CatapultProject project, string language) {
			return new CatapultIndexLinkFile(project);
		}
	}

	public class CatapultStylesheet {
		public string Medium { get; set; }
	}

	public static class CatapultSnippetFile {
		public const string ExtensionList = "flsnp";
	}

	public static class ConditionTagSetFile {
		// audience.admin is the tag audience with the qualifier admin
		public static void SplitLongConditionTag(string expr, ref string tag, ref string qualifier) {
			int dot = expr.IndexOf('.');
			tag = dot < 0 ? expr : expr.Substring(0, dot);
			qualifier = dot < 0 ? null : expr.Substring(dot + 1);
		}
	}

	public class TargetCompilerException : Exception {
		public TargetCompilerException(LogEntry entry) : base(entry.Message) { LogEntry = entry; }
		public TargetCompilerException(string message, int errorID) : this(new LogEntry(null, message, errorID)) { }
		public LogEntry LogEntry { get; }
	}
}

namespace TELTATRO.CatapultCompilerKit {
	public abstract class TargetCompiler : ILogger {
		public TargetCompiler(CatapultTargetFile target) {
			Target = target;
			Project = target.Project;
		}

		public IUrl Compile() {
			Init();
			StartupChecks();
			foreach (string path in Directory.GetFiles(Project.ContentFolder.ToFileSystemPath(), "*.htm", SearchOption.AllDirectories)) {
				CatapultTopicFile topic = new CatapultTopicFile(Url.FromPath(path));
				IUrl outUrl = GetOutputUrl(topic.SourceUrl);
				// as a TOC entry finds it
				mFiles[new Url(OutputFolder, topic.SourceUrl.ToRelative(Project.ProjectFolder).ToString())] = new FilePath(outUrl, topic.SourceUrl);
				mFiles[topic.SourceUrl] = new FilePath(topic.SourceUrl, topic.SourceUrl);
				SaveOutputTopic(ProcessTopic(topic), outUrl, false);
			}
			GenerateOutputGlossary();
			CatapultTocFile toc = new CatapultTocFile(Project);
			toc.Load(ResolveLink(Target.LookupAttribute("MasterToc")));
			GenerateFinalOutputToc(toc);
			GenerateFinalOutputConcepts();
			GenerateFinalOutputIndex();
			return GenerateFinalTarget1();
		}

		public Task<bool> ViewFinalTargetAsync(IUrl url, string openWithCommand) {
			return ViewFinalTargetCoreAsync(url, openWithCommand);
		}

		protected virtual Task<bool> ViewFinalTargetCoreAsync(IUrl url, string openWithCommand) {
			return Task.FromResult(FileSystem.Shared.TrySendFile(openWithCommand, url));
		}

		protected virtual void Init() {
			OutputFolder = ResolveLink(Target.LookupAttribute("OutputFolder") + "/");
			Medium = Target.LookupAttribute("Medium");
			ScrambleOutput = Target.LookupAttribute("ScrambleOutput") == "true";
			MasterStylesheet = Target.LookupAttribute("MasterStylesheet") == null ? null : new CatapultStylesheet();
		}

		protected virtual void StartupChecks() { }
		protected abstract void GenerateOutputGlossary();
		protected abstract CatapultTocFile GenerateComputedToc1(IUrl outputFile, int depth);
		protected abstract void GenerateFinalOutputToc(CatapultTocFile file);
		protected abstract void GenerateFinalOutputConcepts();
		protected abstract void GenerateFinalOutputIndex();
		protected abstract IUrl GenerateFinalTarget1();
		protected virtual CatapultTopicFile ProcessTopic(CatapultTopicFile file) { return file; }
		protected abstract void SaveOutputTopic(CatapultTopicFile file, IUrl url, bool async);
		protected internal virtual int UpdateCodeSnippetBoxes(BoxDocumentCompiler cmp) { return 0; }

		protected string ProcessOutputFileName(string name, string defaultName, string extension) {
			name = string.IsNullOrEmpty(name) ? defaultName : name;
			return Path.HasExtension(name) ? name : name + "." + (DefaultOutputExtension ?? extension);
		}

		protected IUrl ToPatchedPath(IUrl root, IUrl path, bool scramble, bool isFolder) { return path; }

		protected IUrl GetOutputUrl(IUrl sourceUrl) {
			return new Url(OutputContentFolder, sourceUrl.ToRelative(Project.ContentFolder).ToString());
		}

		protected IUrl ResolveLink(string link) { return Project.ResolveLink(link); }
		protected string GetComputedLanguage() { return Target.GetTargetLanguage(true); }
		protected string GetTopicTitle(CatapultTopicFile file) { return GetTopicTitle(file.SourceUrl); }

		protected string GetTopicTitle(IUrl url) {
			XmlDocument doc = new XmlDocument();
			doc.Load(url);
			return doc.DocumentElement.SimpleLookupDecendant("h1")?.InnerText;
		}

		protected void ReplaceEquationBox(IBox box) {
			box.SourceElement.ReplaceChildWithClone("<img alt=\"" + SecurityElement.Escape(box.SourceElement.InnerText) + "\" />");
		}

		protected void ReplaceQrCodeBox(IBox box) { ReplaceEquationBox(box); }

		public void LogWarning(LogEntry entry) { Warnings.Add(entry); }
		protected void LogWarning(string message, int errorID) { LogWarning(new LogEntry(null, message, errorID)); }

		public CatapultTargetFile Target { get; }
		public CatapultProject Project { get; }
		public List<LogEntry> Warnings { get; } = new List<LogEntry>();
		public ExecContext ExecContext { get; set; } = new ExecContext();
		public abstract string DefaultOutputExtension { get; }
		public IUrl OutputFile { get; set; }
		public IUrl OutputFolder { get; set; }
		public IUrl OutputContentFolder { get; set; }
		public IUrl OutputSkinSupportFolder { get; set; }
		public IUrl OutputDataFolder { get; set; }
		public IUrl OutputSubsystemFolder { get; set; }
		public CatapultStylesheet MasterStylesheet { get; set; }
		public CatapultStylesheet StylesheetOverride { get; set; }
		public StylesheetsCache StylesheetsCache { get; } = new StylesheetsCache();
		public object SnippetCache { get; set; }
		public string Medium { get; set; }
		public bool ScrambleOutput { get; set; }
		public bool InPreviewMode { get; set; }
		protected Stack<CatapultTopicFile> CurrentSourceFileStack { get; } = new Stack<CatapultTopicFile>();

		protected bool mTableStylesToRTL;
		protected Dictionary<IUrl, FilePath> mFiles = new Dictionary<IUrl, FilePath>();
	}

	public class StylesheetsCache {
		public ExecContext ExecContext { get; set; }
	}
}
