// Stand-in for the maker's TELTATRO.DitaKit: DITA files and a plain XHTML-to-DITA converter. No DOCTYPE is written.
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CommonInterfacesKit;

namespace TELTATRO.DitaKit {
	public class DitaXmlFile {
		public DitaXmlFile(string root, string bodyTag) {
			XmlDocument = new XmlDocument();
			XmlDocument.AppendChild(XmlDocument.CreateElement(root));
			BodyTag = bodyTag;
		}

		public void Load(IUrl url) {
			XmlDocument.Load(url);
			SourceUrl = url;
		}

		public void Save() {
			Directory.CreateDirectory(Path.GetDirectoryName(SourceUrl.ToFileSystemPath()));
			XmlDocument.Save(SourceUrl.ToFileSystemPath());
		}

		public XmlDocument XmlDocument { get; }
		public XmlElement Root { get { return XmlDocument.DocumentElement; } }
		public string BodyTag { get; }
		public IUrl SourceUrl { get; set; }
	}

	public class TopicDitaXmlFile : DitaXmlFile { public TopicDitaXmlFile() : base("topic", "body") { } }
	public class ConceptDitaXmlFile : DitaXmlFile { public ConceptDitaXmlFile() : base("concept", "conbody") { } }
	public class TaskDitaXmlFile : DitaXmlFile { public TaskDitaXmlFile() : base("task", "taskbody") { } }
	public class ReferenceDitaXmlFile : DitaXmlFile { public ReferenceDitaXmlFile() : base("reference", "refbody") { } }
	public class DitamapDitaXmlFile : DitaXmlFile { public DitamapDitaXmlFile() : base("map", null) { } }

	public class DitaTopicExporter {
		public DitaTopicExporter(ExecContext context) { ExecContext = context; }

		// A relative link becomes its target's absolute url.
		public void ConvertTopic(XmlDocument doc) {
			UnresolvedLinks = false;
			Convert(doc.DocumentElement.SimpleLookupDecendant("body"), NewTopic(CurrentFileTitle));
			SourceUrl2OutputUrlMap[SourceUrl] = TargetUrl;
		}

		public void ConvertSnippetTextFile(XmlDocument doc) {
			Add(Add(NewTopic(null), "p"), "ph").InnerText = doc.DocumentElement.SimpleLookupDecendant("body").InnerText.Trim();
		}

		public void Save(IUrl url) {
			TargetDocument.SourceUrl = url;
			TargetDocument.Save();
		}

		public string ToRelativeDitaPath(IUrl sourceUrl, IUrl outputUrl, IUrl folder) {
			return outputUrl.ToRelative(folder).ToString();
		}

		public void InitGlossaryFile(string name) {
			mGlossary = new DitaXmlFile("glossgroup", null);
			mGlossary.SourceUrl = new Url(TargetFolder, name + ".dita");
			mGlossary.Root.SetAttribute("id", name);
			Add(mGlossary.Root, "title").InnerText = name;
		}

		public void AddGlossEntry(string term, string definition) {
			XmlElement entry = Add(mGlossary.Root, "glossentry");
			entry.SetAttribute("id", XmlConvert.EncodeLocalName(term));
			Add(entry, "glossterm").InnerText = term;
			Add(entry, "glossdef").InnerText = definition;
		}

		public void SaveGlossaryFile() { mGlossary.Save(); }

		// Adds the id as a resourceid to the saved topic's prolog.
		public void AddTopicId(string id, IUrl topic) {
			DitaXmlFile file = new TopicDitaXmlFile();
			file.Load(topic);
			XmlNode prolog = file.Root.LookupChild("prolog") ?? file.Root.InsertAfter(file.XmlDocument.CreateElement("prolog"), file.Root.LookupChild("title"));
			Add(prolog, "resourceid").SetAttribute("id", id);
			file.Save();
		}

		// This converter keeps no variables or text popups.
		public void SaveVariables() { }
		public void SaveTextPopups() { }

		XmlElement NewTopic(string title) {
			TargetDocument = new TopicDitaXmlFile();
			TargetDocument.Root.SetAttribute("id", Path.GetFileNameWithoutExtension(SourceUrl.ToFileSystemPath()));
			Add(TargetDocument.Root, "title").InnerText = title;
			return Add(TargetDocument.Root, TargetDocument.BodyTag);
		}

		void Convert(XmlNode source, XmlNode target) {
			foreach (XmlNode node in source.ChildNodes) {
				if (node is XmlText && node.Value.Trim().Length > 0) {
					target.AppendChild(target.OwnerDocument.CreateTextNode(node.Value));
				}
				else if (node is XmlElement && node.Name != "h1") {
					string src = node.GetAttributeString("src");
					if (node.Name == "TorbeTra:snippetBlock" || node.Name == "TorbeTra:snippetText") {
						(node.LocalName == "snippetBlock" ? SnippetBlockRefs : SnippetTextRefs).AddUnique(new Url(SourceUrl.ToFolder(), src));
						continue;
					}
					XmlElement element = Add(target, node.Name == "a" ? "xref" : node.Name == "img" ? "image" : node.LocalName);
					string link = node.Name == "img" ? src : node.GetAttributeString("href");
					if (link != null) {
						Url url = new Url(link);
						if (url.IsRelative) {
							url = new Url(SourceUrl.ToFolder(), link);
							UnresolvedLinks = true;
						}
						element.SetAttribute("href", url.ToString());
					}
					if (node.Name == "img") {
						element.SetAttribute("alt", node.GetAttributeString("alt"));
					}
					Convert(node, element);
				}
			}
		}

		static XmlElement Add(XmlNode parent, string name) {
			return (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
		}

		public ILogger Logger { get; set; }
		public ExecContext ExecContext { get; set; }
		public CatapultStylesheet Stylesheet { get; set; }
		public IUrl SourceUrl { get; set; }
		public IUrl TargetUrl { get; set; }
		public IUrl BaseFolder { get; set; }
		public IUrl TargetFolder { get; set; }
		public string Language { get; set; }
		public object VariableSource { get; set; }
		public XmlNode IndexLinkRootNode { get; set; }
		public string CurrentFileTitle { get; set; }
		public DitaXmlFile TargetDocument { get; set; }
		public bool UnresolvedLinks { get; private set; }
		public UrlList SnippetBlockRefs { get; } = new UrlList();
		public UrlList SnippetTextRefs { get; } = new UrlList();
		public Dictionary<IUrl, IUrl> SourceUrl2OutputUrlMap { get; } = new Dictionary<IUrl, IUrl>();

		DitaXmlFile mGlossary;
	}
}
