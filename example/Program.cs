// The host's part: Example.exe PROJECT.flprj TARGET.fltar [view [VIEWER]]
using System;
using TELTATRO.CoreKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CatapultCompilerDitaKit;

/// <summary>
/// Compiles the target named by the second argument within the project named by the first, then
/// prints the warnings and the output path, and can open the output. Returns 0 on success and 1 on
/// a TargetCompilerException.
/// </summary>
class Program {
	static int Main(string[] args) {
		CatapultProject project = new CatapultProject(Url.FromPath(args[0]));
		DitaTargetCompiler compiler = new DitaTargetCompiler(new CatapultTargetFile(project, Url.FromPath(args[1])));
		try {
			IUrl map = compiler.Compile();
			foreach (LogEntry entry in compiler.Warnings) {
				Console.WriteLine("warning {0}: {1} {2}", entry.ErrorID, entry.Message, entry.File);
			}
			Console.WriteLine(map.ToFileSystemPath());
			if (args.Length > 2 && args[2] == "view") {
				if (args.Length > 3) {
					// Sets the viewer argument as the only entry for the output's file extension,
					// before the view call.
					Registry.OpenWith[map.Extension] = new StringList(new string[] { args[3] });
				}
				// Waits for the view task to finish before Main returns.
				compiler.ViewFinalTargetAsync(map, null).Wait();
			}
			return 0;
		}
		catch (TargetCompilerException e) {
			Console.WriteLine(e.Message);
			return 1;
		}
	}
}
