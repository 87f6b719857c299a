/*
 * Reads a script folder from the config or the console and asks the user to confirm. It then
 * imports every .sql file under that folder through one SqlScriptImporter that wraps one
 * SqlScriptRunner. Files that fail are listed, and the user can retry them round after round until
 * none fail or they answer N. Any exception is printed, and the program then waits for a key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Configuration;

namespace SqlScriptRunner
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                var startPath = ConfigurationSettings.AppSettings["InputPath"];
                if (string.IsNullOrEmpty(startPath))
                {
                    Console.Write("Script path:");
                    startPath = Console.ReadLine();
                }

                // A path that starts with a single backslash (not a UNC "\\\\" path), or that is
                // not an existing directory, is prefixed with the current directory; for example,
                // "\scripts" under "C:\app" becomes "C:\app\scripts".
                if ((!startPath.StartsWith("\\\\") && startPath.StartsWith("\\"))
                    || !Directory.Exists(startPath))
                {
                    startPath = Environment.CurrentDirectory + startPath;
                }
                List<string> failedScripts = new List<string>();
                FileContext fileContext = new FileContext(startPath);
                // Lazy and case-sensitive: ".SQL" files are skipped. A missing folder throws only
                // at ToList below, and that exception is caught by the outer handler.
                var files = fileContext.Where(c => c.EndsWith(".sql"));

                string connectionString = ConfigurationSettings.AppSettings["ConnectionString"];
                Console.Write("ConnectionString: {0}, Script path:{1} \nAre you sure? Y/N", connectionString, startPath);
                var key = Console.ReadKey();

                // Any key other than Y returns at once, skipping the "Finished" prompt, because
                // that prompt sits after the try/catch and not in a finally.
                if (key.Key != ConsoleKey.Y) return;

                using (var importer = new SqlScriptImporter(new SqlScriptRunner(connectionString)))
                {
                    List<string> scripts;

                    scripts = files.ToList();

                    do
                    {
                        // The list is empty on the first pass, so every file is run without a
                        // prompt.
                        if (failedScripts.Count > 0)
                        {
                            Console.WriteLine("Following files fail to import to sqlserver. Try import these files again? Y/N");
                            foreach (var f in failedScripts)
                            {
                                Console.WriteLine("\t{0}", f);
                            }
                            var selection = Console.ReadKey();

                            if (selection.Key == ConsoleKey.Y)
                            {
                                scripts = new List<string>(failedScripts);
                            }
                            else if (selection.Key == ConsoleKey.N)
                            {
                                break;
                            }
                            else
                            {
                                // In a do-while loop, continue jumps to the condition;
                                // failedScripts is still non-empty, so the prompt repeats until Y
                                // or N is pressed.
                                continue;
                            }
                        }
                        // Cleared before each round so the list holds only this round's failures,
                        // which become the next retry set.
                        failedScripts.Clear();

                        foreach (var script in scripts)
                        {
                            if (importer.Import(script))
                            {
                                Console.WriteLine(script + " ... Success!");
                            }
                            else
                            {
                                Console.WriteLine(script + " ... Fail!");
                                failedScripts.Add(script);
                            }
                        }
                    } while (failedScripts.Count > 0);
                }
            }
            catch (Exception ex)
            {
                // File and directory errors thrown by the importer or the traversal land here and
                // end the whole run.
                Console.WriteLine(ex);
            }
            Console.WriteLine("Finished! Any key to exit...");
            Console.Read();
        }
    }
}
