/*
 * Builds the DITA target of a fresh copy of the sample project and checks the written files with
 * XPath. The TOC becomes a ditamap; topics, glossaries, snippets, aliases and relationship tables
 * are carried over; target attributes reshape names and content; a missing master stylesheet
 * throws; and the view call starts a registered viewer. Sample prepares the copy and the target
 * file, Compile runs the whole build on it, and Load and Has read a result file and assert that an
 * XPath matches.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Xunit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CatapultCompilerDitaKit;

public class DitaTargetCompilerTests {
	// A copy of example/Sample, with one target attribute set (null removes it).
	static CatapultTargetFile Sample(out string output, string name = null, string value = null) {
		string sample = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/../../../../example/Sample");
		// A new GUID folder for each call, so each test builds into its own files and output from
		// one build cannot satisfy another test's asserts.
		string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories)) {
			// The part of the path below the sample folder is kept, so a file at Sample/A/B.htm is
			// copied to dir/A/B.htm.
			string copy = dir + file.Substring(sample.Length);
			Directory.CreateDirectory(Path.GetDirectoryName(copy));
			File.Copy(file, copy);
		}
		string target = dir + "/Project/Targets/DITA.fltar";
		XmlDocument doc = Load(target);
		((XmlNode)doc.DocumentElement).SetAttribute(name ?? "Medium", value);
		doc.Save(target);
		output = dir + "/Output/DITA/";
		return new CatapultTargetFile(new CatapultProject(Url.FromPath(dir + "/Sample.flprj")), Url.FromPath(target));
	}

	static DitaTargetCompiler Compile(out string output, string name = null, string value = null) {
		DitaTargetCompiler compiler = new DitaTargetCompiler(Sample(out output, name, value));
		compiler.Compile();
		return compiler;
	}

	static XmlDocument Load(string path) {
		XmlDocument doc = new XmlDocument();
		doc.Load(path);
		return doc;
	}

	static void Has(string path, string xpath) {
		Assert.NotNull(Load(path).SelectSingleNode(xpath));
	}

	[Fact]
	public void TocBecomesTheMap() {
		Compile(out string o);
		Assert.Equal("de-de", Load(o + "Ditamap.ditamap").DocumentElement.GetAttribute("xml:lang"));
		// count(@*)=3 checks that the TOC entry carries only href, navtitle and audience into the
		// map.
		Has(o + "Ditamap.ditamap", "/map/topicref[@href='Content/Intro.htm' and @navtitle='Start' and @audience='admin' and count(@*)=3]"
			+ "/topicref[@href='Content/Setup.htm' and @navtitle='Einrichtung']");
		Has(o + "Ditamap.ditamap", "/map/topichead[@navtitle='Mehr' and count(*)=1]/topicref[@href='https://www.example.com/' and @format='HTML']");
	}

	[Fact]
	public void TopicsBecomeDitaTopicsWithRelativeLinks() {
		DitaTargetCompiler compiler = Compile(out string o);
		Has(o + "Content/Intro.htm", "/topic[@id='Intro' and title='Einführung']/body[not(h1)]/p[xref/@href='Setup.htm' and xref/@href='https://www.example.com/']");
		// A topic that fails to convert is reported as warning 90003 naming its file, and no
		// output is written for it.
		Assert.Contains(compiler.Warnings, w => w.ErrorID == 90003 && w.File.EndsWith("Broken.htm"));
		Assert.False(File.Exists(o + "Content/Broken.htm"));
	}

	[Fact]
	public void GlossariesBecomeGlossEntries() {
		Compile(out string o);
		Has(o + "Content/Terms.dita", "/glossgroup[count(glossentry)=2]/glossentry[glossterm='DITA' and glossdef='Darwin Information Typing Architecture']");
	}

	[Fact]
	public void SnippetsBecomeDitaFiles() {
		DitaTargetCompiler compiler = Compile(out string o);
		Has(o + "Content/Resources/Snippets/Note.dita", "/topic/body/p[@id='snippet']");
		Has(o + "Content/Resources/Snippets/Product.dita", "/topic/body//ph[.='Catapult Pro']");
		Assert.Contains(compiler.Warnings, w => w.ErrorID == 90004 && w.File.EndsWith("Missing.flsnp"));
	}

	[Fact]
	public void AliasesBecomeResourceIds() {
		Compile(out string o);
		Has(o + "Content/Setup.htm", "/topic/prolog/resourceid[@id='HELP_SETUP']");
	}

	[Fact]
	public void RelationshipTablesAreAppendedToTheMap() {
		Compile(out string o);
		Has(o + "Ditamap.ditamap", "/map/reltable/relrow[@product='pro' and count(@*)=1]/relcell/topicref[@href='Content/Setup.htm']");
	}

	[Fact]
	public void CodeSnippetsAndEquationsAreReplaced() {
		Compile(out string o);
		// The equation and the QR code are each replaced by an img whose alt is the element's
		// text, so both alts must appear.
		Has(o + "Content/Setup.htm", "/topic/body[codeblock='setup --all']/p[image/@alt='E = mc2' and image/@alt='HELP_SETUP']");
	}

	[Theory]
	[InlineData("OutputFile", "Help", "Help.ditamap", "<map")]
	[InlineData("FileExtension", "map", "Ditamap.map", "<map")]
	[InlineData("MoveOutputContentToRoot", "true", "Intro.htm", "<topic")]
	[InlineData("ScrambleOutput", "true", "Content/Intro.htm", "<title>xxxxxxxxxx</title>")]
	public void TargetSettingsShapeTheOutput(string name, string value, string file, string text) {
		// In the scramble case, each of the ten letters of the title Einführung becomes x, the ü
		// included.
		Compile(out string o, name, value);
		Assert.Contains(text, File.ReadAllText(o + file));
	}

	[Fact]
	public void MissingMasterStylesheetStopsTheBuild() {
		// Passing null removes MasterStylesheet from the target, so Init leaves MasterStylesheet
		// null and the build must stop with error 90005.
		DitaCompilerException e = Assert.Throws<DitaCompilerException>(() => Compile(out string o, "MasterStylesheet", null));
		Assert.Equal(90005, e.LogEntry.ErrorID);
		Assert.Contains("master stylesheet", e.Message);
	}

	[Fact]
	public async Task ViewStartsTheRegisteredViewer() {
		DitaTargetCompiler compiler = Compile(out string o);
		// The viewer script links the path it receives to a .seen file. That file then shows which
		// path the viewer was given.
		File.WriteAllText(o + "viewer", "#!/bin/sh\nln -s \"$1\" \"$1.seen\"\n");
		Process.Start("chmod", "+x " + o + "viewer").WaitForExit();
		Registry.OpenWith["ditamap"] = new StringList(o + "viewer");
		Assert.True(await compiler.ViewFinalTargetAsync(compiler.OutputFile, null));
		// The viewer runs in its own process, so the test polls up to 50 times at 100 ms, about
		// five seconds, for the link to appear.
		for (int i = 0; i < 50 && !File.Exists(o + "Ditamap.ditamap.seen"); i++) {
			Thread.Sleep(100);
		}
		Assert.Equal(File.ReadAllText(o + "Ditamap.ditamap"), File.ReadAllText(o + "Ditamap.ditamap.seen"));
	}

	class HookedCompiler : DitaTargetCompiler {
		public HookedCompiler(CatapultTargetFile file) : base(file) { }

		/// <summary>
		/// Exposes the protected control replacements so that each can be called with null. Each
		/// call must log one warning.
		/// </summary>
		public void ReplaceControls() {
			ReplaceConceptLinkControl(null);
			ReplaceKeywordLinkControl(null);
			ReplaceRelatedTopicsControl(null);
		}
	}

	[Fact]
	public void UnsupportedControlsLogWarnings() {
		HookedCompiler compiler = new HookedCompiler(Sample(out string o));
		compiler.ReplaceControls();
		// The warnings must appear in call order: concept link 90002, keyword link 90001, related
		// topics 90000.
		Assert.Equal(new int[] { 90002, 90001, 90000 }, compiler.Warnings.Select(w => w.ErrorID));
	}
}
