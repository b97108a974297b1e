using System;
using System.IO;
using ElroZo.Api;

namespace ElroZo.Addin.Trim
{
    /// <summary>
    /// To communicate from Weave to Trim we run a separate executable in a
    /// separate process. 
    /// </summary>
    class SenderExe : ISender
    {
        private readonly Logger _log;

        public SenderExe(string path, Logger log)
        {
            _log = log;
        }

        /// <summary>
        /// Put the dbId, field and ids of the selection we want to send to
        /// Trim into a temp file and fire off the communications executable
        /// which will read it and send it along to Trim.
        /// </summary>
        public void Send(dynamic dbId, dynamic field, dynamic ids)
        {
            // The file layout is one value per line: dbId, then field, then each id in order. The
            // helper reads it by position, so changing the order or adding lines here breaks it.
            var tempFile = Path.GetTempFileName();
            using (var tmp = new StreamWriter(tempFile))
            {
                tmp.WriteLine(dbId);
                tmp.WriteLine(field);
                // ids is dynamic, so Count and the indexer bind at run time; an object without
                // them throws here, after the temp file already exists.
                for (var i = 0; i < ids.Count; i++)
                {
                    tmp.WriteLine(ids[i]);
                }
                tmp.Flush();
            }

            // The executable is in the same directory as the dll so let's find
            // out where the dll is
            var codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            // CodeBase is a file URI; LocalPath turns it into a file system path.
            var uri = new Uri(codeBase);
            var filePath = uri.LocalPath;
            var dir = Path.GetDirectoryName(filePath);
            if (dir == null)
            {
                throw new Exception("Unable to create Trim link");
            }

            var processStartInfo = new System.Diagnostics.ProcessStartInfo(
                Path.Combine(dir, "TrimWeave.exe"), tempFile)
            {
                UseShellExecute = true,
                CreateNoWindow = true
            };
            // Nothing waits for the helper or checks its exit code, and the temp file is not
            // deleted here.
            System.Diagnostics.Process.Start(processStartInfo); // fire and forget
        }
    }
}
