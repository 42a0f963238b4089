/*
 * Compiles a project target into DITA output: a generated ditamap plus converted topic, snippet
 * and glossary files. Init creates one DitaTopicExporter, the output folders and the in-memory
 * map. ProcessTopic converts each XML topic through that exporter, and SaveOutputTopic then writes
 * the result; topics whose links stayed unresolved are queued. GenerateFinalOutputToc fills the
 * map from the project TOC. GenerateFinalTarget1 patches the queued topics, converts snippets,
 * alias ids and relationship tables, and saves the map. Because the exporter is shared, the topic
 * and snippet conversions reassign its source, target and folder settings before each call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;

using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextKit;
using TELTATRO.XmlTextApi;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.DitaKit;

namespace TELTATRO.CatapultCompilerDitaKit {
	public class DitaTargetCompiler : TargetCompiler {
		//--- Constructors

		public DitaTargetCompiler(CatapultTargetFile file)
			: base(file) {
		}

		//--- Methods

		protected override void Init() {
			base.Init();
			// A single exporter serves the whole compile, and it logs through this compiler.
			mDitaExporter = new DitaTopicExporter(ExecContext);
			mDitaExporter.Logger = this;
			// The map's file name comes from the target's output file setting, with "Ditamap" and
			// "ditamap" passed along to ProcessOutputFileName.
			string fileName = ProcessOutputFileName(Target.OutputFile, "Ditamap", "ditamap");
			OutputFile = new Url(OutputFolder, fileName);
			//
			// This is the generated DITA Map file that will contain the
			// toc data converted from the project TOC.
			//
			mGeneratedDitaMap = new DitamapDitaXmlFile();
			// Save in GenerateFinalTarget1 writes to this URL, and relationship table hrefs are
			// made relative to its folder.
			mGeneratedDitaMap.SourceUrl = OutputFile;
			// 
			// Set OutputContentFolder. When OutputContentFolder exist, all content
			// concept-topic-related content will be copied in OutputContentFolder
			// and other files: image, css and toc files will be copied in OutputFolder
			//
			if (Target.MoveOutputContentToRoot) {
				// Flat layout: topics share the output folder with the map.
				OutputContentFolder = OutputFolder;
			}
			else {
				// Topics go into a Content subfolder, whose path ToPatchedPath then adjusts
				// against the output folder.
				OutputContentFolder = OutputFolder.AddFolder("Content");
				OutputContentFolder = ToPatchedPath(OutputFolder, OutputContentFolder, false, true);
			}
			// SkinSupport and Subsystems are only computed as paths here; only the content folder
			// and its Resources subfolder are created.
			OutputSkinSupportFolder = OutputContentFolder.AddFolder("SkinSupport");
			FileSystem.Shared.CreateDirectory(OutputContentFolder);
			OutputDataFolder = OutputContentFolder.AddFolder("Resources");
			FileSystem.Shared.CreateDirectory(OutputDataFolder);
			OutputSubsystemFolder = OutputFolder.AddFolder("Subsystems");

			// Compiled once for the target language; its document root is handed to the exporter
			// for every topic and block snippet conversion.
			mIndexLinkFile = CatapultIndexLinkFile.CompileLanguageFiles(Project, Target.GetTargetLanguage(true));
		}

		/// <summary>
		/// The stylesheet is required up front because ProcessTopic sets its Medium and assigns it
		/// to the exporter for every topic.
		/// </summary>
		protected override void StartupChecks() {
			base.StartupChecks();
			if (MasterStylesheet == null) {
				throw new DitaCompilerException(LocalStrings.Get(4, "To generate DITA output, a master stylesheet needs to be set for the project or the DITA target."), 90005);
			}
		}

		/// <summary>
		/// Runs after all topics are processed, so the queued topics can be patched first.
		/// Relationship tables come after TOC conversion and just before the map is saved. The
		/// returned URL is the map file.
		/// </summary>
		protected override IUrl GenerateFinalTarget1() {
			foreach (Url topic in mTopicsToPatch) {
				PatchTopic(topic);
			}
			mDitaExporter.SaveVariables();
			mDitaExporter.SaveTextPopups();
			ConvertSnippetFiles();
			ConvertAliasFile();
			// Tables are inserted after the map root's last child, so they land after the TOC
			// entries converted earlier.
			ConvertRelationshipTables();
			mGeneratedDitaMap.Save();
			return mGeneratedDitaMap.SourceUrl;
		}

		/// <summary>
		/// With no explicit command, a URL with no registered viewer only shows a message and
		/// reports true. Otherwise it is sent to the default handler. An explicit command goes to
		/// the base class.
		/// </summary>
		protected async override System.Threading.Tasks.Task<bool> ViewFinalTargetCoreAsync(IUrl url, string openWithCommand) {
			if (openWithCommand == null) {
				if (Registry.GetOpenWithList(url).Count == 0) {
					UserAssistent ua = new UserAssistent(this.ExecContext.Win32RefWindow as Control);
					ua.Format(LocalStrings.Get(5, "There is no viewer associated with {0}"), url.ToUIString());
					ua.ConfirmOK();
					return true;
				}
				else {
					return FileSystem.Shared.TrySendFile("default", url);
				}
			}
			return await base.ViewFinalTargetCoreAsync(url, openWithCommand);
		}

		/// <summary>
		/// Produces one exporter glossary file per project glossary. Only entries with a Definition
		/// child are added, and only that child's InnerText is kept, so its markup is dropped.
		/// </summary>
		protected override void GenerateOutputGlossary() {
			foreach (Url url in Project.CollectGlossaries()) {
				CatapultGlossaryFile fil = new CatapultGlossaryFile(Project);
				fil.Load(url);
				mDitaExporter.TargetFolder = OutputContentFolder;
				mDitaExporter.InitGlossaryFile(fil.Name);
				foreach (KeyValuePair<string, XmlNode> pair in fil.Term2EntryMap) {
					XmlNode defNode = pair.Value.LookupChild("Definition");
					if (defNode != null) {
						mDitaExporter.AddGlossEntry(pair.Key, defNode.InnerText);
					}
				}
				mDitaExporter.SaveGlossaryFile();
			}
		}

		/// <summary>
		/// Walks TocEntry children recursively. An entry with a Link becomes a topicref, and one
		/// without becomes a topichead. Links to project files or to chm, mchelp or mcwebhelp files
		/// hit continue before AppendChild, so the entry and its whole subtree are dropped.
		/// </summary>
		protected void ConvertToc(XmlNode flroot, XmlNode ditaroot) {
			foreach (XmlNode flchild in flroot.ChildNodes) {
				if (flchild.Name == "TocEntry") {
					// Get link, title
					string link = flchild.GetAttributeString("Link");
					string ditaName = "topicref";
					if (link == null) {
						ditaName = "topichead";
					}
					XmlNode ditachild = XmlDocumentWrapper.CreateElement(ditaroot.OwnerDocument, ditaName);
					IUrl absUrl = null;
					if (link != null) {
						Url lurl = new Url(link);
						// The link is resolved against the output folder and then made relative to
						// it, so the href is relative to the folder that holds the map.
						absUrl = lurl.ToResolved(OutputFolder, lurl);
						Url relUrl = absUrl.ToRelative(OutputFolder);
						if (lurl.HasExtensionIn(CatapultProject.Extension) || lurl.HasExtensionIn("chm;mchelp;mcwebhelp")) {
							continue;
						}
						ditachild.SetAttribute("href", relUrl.ToString());
						// External http and https links get format="HTML".
						if (relUrl.IsExternalFile) {
							if (relUrl.Scheme == "http" || relUrl.Scheme == "https") {
								ditachild.SetAttribute("format", "HTML");
							}
						}
					}
					ditaroot.AppendChild(ditachild);
					string title = flchild.GetAttributeString("Title");
					// With no Title attribute, absUrl is looked up in mFiles, then that entry's
					// SourceUrl is looked up again, and the title is read from the resulting
					// topic.
					if (title == null && absUrl != null) {
						FilePath fp = mFiles[absUrl];
						IUrl src = mFiles[fp.SourceUrl];
						title = GetTopicTitle(src);
					}
					if (!string.IsNullOrEmpty(title)) {
						ditachild.SetAttribute("navtitle", title);
					}
					// conditions
					string conds = flchild.GetAttributeString("conditions");
					// Each condition expression is split into a tag and a qualifier. Only
					// audience, otherprops, props, platform and product (any case) are copied, as
					// lowercase attributes. For example, tag "Product" with qualifier X becomes
					// product="X", and every other tag is dropped.
					if (conds != null) {
						string tag = null, qualifier = null;
						foreach (string expr in new StringList(conds)) {
							ConditionTagSetFile.SplitLongConditionTag(expr, ref tag, ref qualifier);
							if (string.Compare(tag, "audience",true) == 0 ||
								string.Compare(tag, "otherprops", true) == 0 ||
								string.Compare(tag, "props", true) == 0 ||
								string.Compare(tag, "platform", true) == 0 ||
								string.Compare(tag, "product", true) == 0) {
								ditachild.SetAttribute(tag.ToLower(), qualifier);
							}
						}
					}

					// The new DITA element is passed as the parent, so the TOC nesting is kept in
					// the map.
					ConvertToc(flchild, ditachild);
				}
			}
		}

		/// <summary>
		/// Returns null: this target builds no computed TOC.
		/// </summary>
		protected override CatapultTocFile GenerateComputedToc1(IUrl outputFile, int depth) {
			return null;
		}

		/// <summary>
		/// xml:lang is written only for a non-English language. "de-de" is written, while null or
		/// anything starting with "en", such as "en-us", leaves the attribute off.
		/// </summary>
		protected override void GenerateFinalOutputToc(CatapultTocFile file) {
			string lang = Project.Language;
			if (Project.Language != null && Project.Language.StartsWith("en")) {
				lang = null;
			}
			if (lang != null) {
				mGeneratedDitaMap.Root.SetAttribute("xml:lang", lang);
			}
			ConvertToc(file.XmlRoot, mGeneratedDitaMap.Root);
		}

		/// <summary>
		/// Left empty: DITA output has no concept files.
		/// </summary>
		protected override void GenerateFinalOutputConcepts() {
		}

		/// <summary>
		/// Left empty: no separate index is generated.
		/// </summary>
		protected override void GenerateFinalOutputIndex() {
		}

		/// <summary>
		/// Preview mode uses the base processing unchanged.
		/// </summary>
		protected override CatapultTopicFile ProcessTopic(CatapultTopicFile file) {

			if (InPreviewMode) {
				return base.ProcessTopic(file);
			}

			IUrl inUrl = file.SourceUrl;
			// A non-XML topic is logged as warning 90003 and returned as is. Clearing
			// TargetDocument makes SaveOutputTopic skip it.
			if (!XmlDocumentWrapper.IsXmlFile(inUrl, true)) {
				LogEntry logEntry = new LogEntry();
				logEntry.ErrorID = 90003;
				logEntry.Message = LocalStrings.Get(6, "Non-XML file detected. It will not be converted to DITA.");
				logEntry.File = inUrl.ToFileSystemPath();
				logEntry.Subsystem = SharedStrings.DitaCompiler;
				LogWarning(logEntry);
				mDitaExporter.TargetDocument = null;
				return file;
			}

			IUrl outUrl = GetOutputUrl(inUrl);
			MasterStylesheet.Medium = Medium;
			mDitaExporter.Stylesheet = MasterStylesheet;
			mDitaExporter.SourceUrl = inUrl;
			mDitaExporter.TargetUrl = outUrl;
			mDitaExporter.BaseFolder = Project.ContentFolder;
			mDitaExporter.TargetFolder = OutputContentFolder;
			mDitaExporter.Language = Project.Language;
			mDitaExporter.ExecContext = this.ExecContext;
			mDitaExporter.VariableSource = this;
			mDitaExporter.IndexLinkRootNode = mIndexLinkFile.Document.DocumentElement;
			mDitaExporter.CurrentFileTitle = GetTopicTitle(file);
			// The topic is loaded into a fresh document so custom boxes can be replaced in it
			// before conversion. The source file stays on CurrentSourceFileStack only while
			// UpdateCustomBoxes runs.
			XmlDocument outDoc = new XmlDocument();
			outDoc.Load(inUrl.ToFileSystemPath());
			CurrentSourceFileStack.Push(file);
			UpdateCustomBoxes(outDoc, file.ResolveUrl);
			CurrentSourceFileStack.Pop();
			mDitaExporter.ConvertTopic(outDoc);
			// Unresolved links send the output file to PatchTopic in GenerateFinalTarget1.
			if (mDitaExporter.UnresolvedLinks) {
				mTopicsToPatch.Add(outUrl.ToUrl());
			}
			return file;
		}

		/// <summary>
		/// Box layout runs only when an equation, qrCode or codeSnippet element is present.
		/// Equation and QR code boxes are then replaced in the document. Any exception is caught
		/// and ignored, so conversion continues with the document as it stands.
		/// </summary>
		private void UpdateCustomBoxes(XmlDocument doc, IUrl url) {
			try {
				if (doc.DocumentElement.SimpleLookupDecendant("TorbeTra:equation") != null ||
					doc.DocumentElement.SimpleLookupDecendant("TorbeTra:qrCode") != null || 
					doc.DocumentElement.SimpleLookupDecendant("TorbeTra:codeSnippet") != null) {
					using (BoxDocumentCompiler cmp = new BoxDocumentCompiler(this)) {
						cmp.TableStylesToRTL = mTableStylesToRTL;
						cmp.ExecContext = ExecContext;
						cmp.LayoutSettings.DoQuickCompilerLayout = true;
						cmp.StylesheetOverride = StylesheetOverride;
						cmp.DefaultLanguage = GetComputedLanguage();
						cmp.LanguageSkinProvider = this;
						cmp.ConditionTagProvider = Project;
						cmp.ProcessVariables = !Target.IsPrinterBased;
						StylesheetsCache.ExecContext = this.ExecContext;
						cmp.StylesheetsCache = StylesheetsCache;
						cmp.SnippetCache = SnippetCache;
						cmp.Layout(doc, url);
						ProcessEquationBoxes(cmp);
						foreach (IBox box in cmp.BoxLayout.QrCodeBoxes) {
							ReplaceQrCodeBox(box);
						}
					}
				}
			}
			catch {
			}
		}

		/// <summary>
		/// Adds to the base count. Each code snippet box still attached to a parent box and to the
		/// source tree gets its source's inner XML wrapped in a codeblock element, which replaces
		/// the source element.
		/// </summary>
		protected override int UpdateCodeSnippetBoxes(BoxDocumentCompiler cmp) {

			int updatedItems = base.UpdateCodeSnippetBoxes(cmp);
			foreach (IBox box in cmp.BoxLayout.CodeSnippetBoxes) {
				if (box.ParentBox != null && box.SourceElement.ParentNode != null) { // skip unused
					XmlNode sourceNode = box.SourceNode;
					string contentXml = "<codeblock>" + sourceNode.InnerXml + "</codeblock>";
					box.SourceElement.ReplaceChildWithClone(contentXml);
					updatedItems++;
				}
			}
			return updatedItems;
		}

		private void ProcessEquationBoxes(BoxDocumentCompiler cmp) {
			foreach (IBox box in cmp.BoxLayout.EquationBoxes) {
				ReplaceEquationBox(box);
			}
		}

		/// <summary>
		/// The three control replacements below only log a warning with their own error id. They
		/// are virtual, so a subclass can supply real output.
		/// </summary>
		protected virtual void ReplaceConceptLinkControl(IBox box) {
			LogWarning(LocalStrings.Get(1, "WARNING: DITA Output: Concept Link controls not supported."), 90002);
		}

		protected virtual void ReplaceKeywordLinkControl(IBox box) {
			LogWarning(LocalStrings.Get(2, "WARNING: DITA Output: Keyword Link controls not supported."), 90001);
		}

		protected virtual void ReplaceRelatedTopicsControl(IBox box) {
			LogWarning(LocalStrings.Get(3, "WARNING: DITA Output: Related Topics controls not YET supported."), 90000);
		}

		/// <summary>
		/// Writes only when the exporter holds a converted document, which is never the case after
		/// a non-XML topic. The document is scrambled before saving when ScrambleOutput is set.
		/// </summary>
		protected override void SaveOutputTopic(CatapultTopicFile file, IUrl url, bool async) {
			if (mDitaExporter.TargetDocument != null) {
				if (ScrambleOutput) {
					new XmlDocumentScrambler(mDitaExporter.TargetDocument.XmlDocument).Scramble();
				}
				mDitaExporter.Save(url);
			}
		}

		/// <summary>
		/// Reloads a saved DITA file, wrapping it in a typed file chosen by the root name
		/// (reference, task, concept, or topic for anything else). Every absolute href or data
		/// value is rewritten relative to the topic's folder. The exporter's source-to-output map
		/// is used when it knows the URL; otherwise GetOutputUrl supplies the target.
		/// </summary>
		protected void PatchTopic(IUrl topic) {
			XmlDocument doc = new XmlDocument();
			doc.Load(topic);
			
			DitaXmlFile file;
			switch (doc.DocumentElement.Name) {
				case "reference":
					file = new ReferenceDitaXmlFile();
					break;

				case "task":
					file = new TaskDitaXmlFile();
					break;

				case "concept":
					file = new ConceptDitaXmlFile();
					break;

				default:
					file = new TopicDitaXmlFile();
					break;
			}
			file.Load(topic);
			StringList attrNames = new StringList(new string[] { "href", "data" });
			foreach (string attrName in attrNames) {
				XmlNode[] elements = file.XmlDocument.DocumentElement.LookupDescendantsWithAttribute(null, attrName, null);
				foreach (XmlNode element in elements) {
					string objUrl = element.GetAttributeString(attrName);
					if (objUrl != null) {
						Url url = new Url(objUrl);
						if (!url.IsRelative) {
							IUrl value = null;
							if (mDitaExporter.SourceUrl2OutputUrlMap.TryGetValue(url, out value)) {
								string path = mDitaExporter.ToRelativeDitaPath(url, value, topic.ToFolder());
								element.SetAttribute(attrName, path);
							}
							else {
								value = GetOutputUrl(url);
								string path = value.ToRelative(topic.ToFolder()).ToString();
								element.SetAttribute(attrName, path);
							}
						}
					}
				}
			}
			file.Save();
		}

		/// <summary>
		/// Worklist loops: each reruns while its reference list is longer than the done list, so
		/// references added during a pass are handled on the next one. Missing files are logged as
		/// 90004 and still marked done, so they are not retried.
		/// </summary>
		protected void ConvertSnippetFiles() {
			UrlList done = new UrlList();
			while (done.Count < mDitaExporter.SnippetBlockRefs.Count) {
				UrlList newFiles = mDitaExporter.SnippetBlockRefs.Duplicate();
				newFiles.RemoveUrls(done);
				foreach (Url file in newFiles) {
					if (done.IndexOf(file) < 0) {
						if (!file.DoesFileExist()) {
							LogEntry logEntry = new LogEntry();
							logEntry.ErrorID = 90004;
							logEntry.Subsystem = SharedStrings.DitaCompiler;
							logEntry.Message = SharedStrings.SnippetDoesNotExist;
							logEntry.File = file.ToFileSystemPath();
							LogWarning(logEntry);
						}
						else {
							ConvertSnippetBlockFile(file);
						}
						done.AddUnique(file);
					}
				}
			}

			done = new UrlList();
			while (done.Count < mDitaExporter.SnippetTextRefs.Count) {
				UrlList newFiles = mDitaExporter.SnippetTextRefs.Duplicate();
				newFiles.RemoveUrls(done);
				foreach (Url file in newFiles) {
					if (done.IndexOf(file) < 0) {
						if (!file.DoesFileExist()) {
							LogEntry logEntry = new LogEntry();
							logEntry.ErrorID = 90004;
							logEntry.Subsystem = SharedStrings.DitaCompiler;
							logEntry.Message = SharedStrings.SnippetDoesNotExist;
							logEntry.File = file.ToFileSystemPath();
							LogWarning(logEntry);
						}
						else {
							ConvertSnippetTextFile(file);
						}
						done.AddUnique(file);
					}
				}
			}
		}

		/// <summary>
		/// Files without a snippet extension are skipped. The output keeps the computed path but
		/// takes the .dita extension. The first body child gets id "snippet". Files with unresolved
		/// links are queued like topics, and nothing is saved in preview mode.
		/// </summary>
		protected void ConvertSnippetBlockFile(IUrl snippetFile) {

			if (!snippetFile.HasExtensionIn(CatapultSnippetFile.ExtensionList)) {
				return;
			}
			XmlDocument doc = new XmlDocument();
			doc.Load(snippetFile.ToFileSystemPath());
			Url outUrl = GetOutputUrl(snippetFile).ToUrl();
			outUrl.Extension = "dita";
			mDitaExporter.SourceUrl = snippetFile;
			mDitaExporter.TargetUrl = outUrl;
			mDitaExporter.BaseFolder = Project.ContentFolder;
			mDitaExporter.TargetFolder = OutputContentFolder;
			mDitaExporter.VariableSource = this;
			mDitaExporter.IndexLinkRootNode = mIndexLinkFile.Document.DocumentElement;
			mDitaExporter.CurrentFileTitle = GetTopicTitle(snippetFile);
			mDitaExporter.ConvertTopic(doc);
			XmlNode bodyNode = mDitaExporter.TargetDocument.Root.LookupChild(mDitaExporter.TargetDocument.BodyTag);
			if (bodyNode.FirstChild != null) {
				bodyNode.FirstChild.SetAttribute("id", "snippet");
			}
			if (mDitaExporter.UnresolvedLinks) {
				mTopicsToPatch.Add(outUrl.ToUrl());
			}
			if (!InPreviewMode) {
				mDitaExporter.Save(outUrl);
			}
		}

		/// <summary>
		/// Same setup as block snippets, but it goes through the exporter's text snippet
		/// conversion, with no index link root, no title and no patch queuing.
		/// </summary>
		protected void ConvertSnippetTextFile(IUrl snippetFile) {
			if (!snippetFile.HasExtensionIn(CatapultSnippetFile.ExtensionList)) {
				return;
			}
			XmlDocument doc = new XmlDocument();
			doc.Load(snippetFile.ToFileSystemPath());
			Url outUrl = GetOutputUrl(snippetFile).ToUrl();
			outUrl.Extension = "dita";
			mDitaExporter.SourceUrl = snippetFile;
			mDitaExporter.TargetUrl = outUrl;
			mDitaExporter.BaseFolder = Project.ContentFolder;
			mDitaExporter.TargetFolder = OutputContentFolder;
			mDitaExporter.VariableSource = this;
			mDitaExporter.ConvertSnippetTextFile(doc);
			if (!InPreviewMode) {
				mDitaExporter.Save(outUrl);
			}
		}

		/// <summary>
		/// Registers each alias id with the output URL of its topic, across all alias files in the
		/// project.
		/// </summary>
		protected void ConvertAliasFile() {
			foreach (Url fileName in Project.CollectAliasFiles()) {
				CatapultAliasFile aliasFile = new CatapultAliasFile(Project);
				aliasFile.Load(fileName);
				foreach (KeyValuePair<string, IUrl> pair in aliasFile.IdToTopicMap) {
					IUrl topic = GetOutputUrl(pair.Value);
					mDitaExporter.AddTopicId(pair.Key, topic);
				}
			}
		}

		/// <summary>
		/// Each table's root is converted in place and serialized. The default and TorbeTra
		/// namespace declarations are then removed from the string before it is inserted into the
		/// map.
		/// </summary>
		protected void ConvertRelationshipTables() {
			foreach (Url url in Target.GetRelationshipTables()) {
				CatapultRelationshipTableFile file = new CatapultRelationshipTableFile(Project);
				file.Load(url);
				XmlNode relTable = file.Document.DocumentElement;
				ConvertRelationshipTableNode(relTable);
				string content = relTable.OuterXml;
				string xmlns = string.Format("xmlns=\"{0}\"", relTable.NamespaceURI);
				content = content.Replace(xmlns, "");
				string torbeTraNs = relTable.GetNamespaceOfPrefix("TorbeTra");
				xmlns = string.Format("xmlns:TorbeTra=\"{0}\"", torbeTraNs);
				content = content.Replace(xmlns, "");
				mGeneratedDitaMap.Root.LastChild.InsertAfter(content);
			}
		}

		/// <summary>
		/// converts the row in relationship table into DITA map entry.
		/// </summary>
		protected void ConvertRelationshipTable(XmlNode relTable) {

			// Rewrites each topicref href to its output file, relative to the map's folder.
			foreach (XmlNode node in relTable.LookupDecendants("topicref")) {
				string lnk = node.GetAttributeString("href");
				IUrl url = ResolveLink(lnk);
				IUrl outUrl = GetOutputUrl(url);
				IUrl relOut = outUrl.ToRelative(mGeneratedDitaMap.SourceUrl.ToFolder());
				node.SetAttribute("href", relOut.ToString());
			}
		}

		/// <summary>
		/// Recursive. The TorbeTra conditions attribute is mapped to the same five DITA attributes
		/// as in ConvertToc and then removed. topicref children get their href rewritten relative
		/// to the map's folder, and every child, topicref or not, is descended into.
		/// </summary>
		protected void ConvertRelationshipTableNode(XmlNode relNode) {
			string conditions = relNode.GetTorbeTraAttributeString("conditions");
			string sTag = null, sParam = null;
			if (conditions != null) {
				foreach (string expr in new StringList(conditions)) {
					ConditionTagSetFile.SplitLongConditionTag(expr, ref sTag, ref sParam);
					if (string.Compare(sTag, "audience",true) == 0 ||
						string.Compare(sTag, "otherprops", true) == 0 ||
						string.Compare(sTag, "props", true) == 0 ||
						string.Compare(sTag, "platform", true) == 0 ||
						string.Compare(sTag, "product", true) == 0) {
						relNode.SetAttribute(sTag.ToLower(), sParam);
					}
				}
				relNode.SetTorbeTraAttribute("conditions", null);
			}
			foreach (XmlNode node in relNode.ChildNodes) {
				if (node.Name == "topicref") {
					string lnk = node.GetAttributeString("href");
					IUrl url = ResolveLink(lnk);
					IUrl outUrl = GetOutputUrl(url);
					IUrl relOut = outUrl.ToRelative(mGeneratedDitaMap.SourceUrl.ToFolder());
					node.SetAttribute("href", relOut.ToString());
				}
				ConvertRelationshipTableNode(node);
			}
		}

		//--- Properties

		private UrlList mTopicsToPatch = new UrlList();

		/// <summary>
		/// Uses the target's FileExtension attribute, or "ditamap" when it is null or empty.
		/// </summary>
		public override string DefaultOutputExtension {
			get {
				string extension = Target.LookupAttribute("FileExtension");
				if (string.IsNullOrEmpty(extension)) {
					return "ditamap";
				}
				else {
					return extension;
				}
			}
		}
		
		/// <summary>
		/// Built in Init, filled by GenerateFinalOutputToc and ConvertRelationshipTables, and saved
		/// in GenerateFinalTarget1.
		/// </summary>
		DitamapDitaXmlFile mGeneratedDitaMap;
		/// <summary>
		/// Its document root is passed to the exporter on each topic and block snippet conversion.
		/// </summary>
		CatapultIndexLinkFile mIndexLinkFile;
		/// <summary>
		/// Shared by all conversions, so it holds whatever settings the last conversion assigned.
		/// </summary>
		DitaTopicExporter mDitaExporter;
	}
}
