using System;
using System.IO;
using System.Text;

namespace SqlScriptRunner
{
    /// <summary>
    /// Runs a script file batch by batch through the runner; the result is true only if every batch
    /// succeeded. Disposing this also disposes the runner.
    /// </summary>
    public class SqlScriptImporter : IScriptImporter
    {
        private IScriptRunner runner;
        public SqlScriptImporter(IScriptRunner runner)
        {
            this.runner = runner;
        }

        public bool Import(string scriptFile)
        {
            var result = true;

            if (!File.Exists(scriptFile))
            {
                throw new FileNotFoundException(scriptFile);
            }

            string script;
            StreamReader reader=null;

            try
            {
                reader = new StreamReader(File.OpenRead(scriptFile), Encoding.Default);

                while ((script = ReadScriptFromStream(reader)) != null)
                {
                    // &= keeps running later batches after a failure, so one bad batch does not
                    // stop the rest of the file. An empty batch, from two GO lines in a row or a
                    // leading GO, is skipped.
                    if (script.Length > 0) result &= runner.Run(script);
                }

                reader.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return result;
        }

        /// <summary>
        /// Returns the lines up to the next line that is only "GO" (any case, surrounding spaces
        /// ignored), without that line. Returns null at end of stream when nothing is left; a read
        /// error is thrown, not taken for the end. Two GO lines in a row give an empty string, not
        /// null, so reading goes on; Import skips it.
        /// </summary>
        private static string ReadScriptFromStream(StreamReader reader)
        {
            StringBuilder strBuilder = new StringBuilder();

            string line = null;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Trim().ToUpper() == "GO")
                {
                    return strBuilder.ToString();
                }
                else
                {
                    strBuilder.Append(line.Trim() + Environment.NewLine);
                }
            }

            if (strBuilder.Length > 0)
            {
                return strBuilder.ToString();
            }
            else
            {
                return null;
            }
        }

        public void Dispose()
        {
            if (runner != null)
                runner.Dispose();
        }
    }
}
