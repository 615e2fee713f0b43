/*
 * Looks through a command line for a token naming an existing file and returns that file's full
 * path. Tokens come from CommandLineParser with PowerShell support and are checked in order. Named
 * pipes and caller-listed paths are skipped, and failures are logged at Verbose level instead of
 * being thrown, so callers get null whenever no file is found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Elderen.ApplicationControl.RalleMex.Resources;
using Elderen.Agent.ApplicationControl.Utils;
using Elderen.Diagnostics;

using System.Security;
using System.Security.Principal;

namespace Elderen.ApplicationControl.RalleMex.Process
{
    class ProcUtils
    {
        /// <summary>
        /// Returns the full path of the first token that names an existing file not in exclude, or
        /// null if none does or if parsing fails.
        /// </summary>
        internal static String GetSecondaryFilePathFromCommandline(string cmdLine, params string[] exclude)
        {
            try
            {
                HashSet<string> exclusions;
                if (null != exclude)
                {
                    // Comparison ignores case, and entries are matched against FileInfo.FullName,
                    // so they must be full paths to match.
                    exclusions = new HashSet<string>(exclude, StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    exclusions = new HashSet<string>();
                }

                var parser = new CommandLineParser();
                // The "; &" argument is passed straight to the parser, and each parsed item's next
                // field holds the token tested as a path.
                foreach (var possibleFilePath in parser.ParseWithPowershellSupport(cmdLine, "; &"))
                {
                    string filename = possibleFilePath.next;
                    FileInfo fileInfo = null;
                    try
                    {
                        // Tokens such as \\.\pipe\name are pipe paths, not files, and are skipped
                        // before a FileInfo is built.
                        if (filename.StartsWith("\\\\.\\pipe", StringComparison.InvariantCultureIgnoreCase))
                        {
                            continue;
                        }

                        fileInfo = new FileInfo(filename);
                        if (fileInfo.Exists)
                        {
                            // this is it!
                            if (exclusions.Contains(fileInfo.FullName))
                            {
                                continue;
                            }

                            return fileInfo.FullName;
                        }
                    }
                    catch (Exception eFile)
                    {
                        // ok to ignore, this token isn't a file... do nothing
                        if (null != fileInfo)
                        {
                            Logger.Exception(eFile, TraceEventType.Verbose, "Failed to process potential secondary file \"" + fileInfo.FullName +
                                                                            "\" from command line \"" + cmdLine + "\".");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // the "cmdLine" likely is garbage
                Logger.Exception(e, TraceEventType.Verbose, "Failed to process potential secondary files from command line \"" + cmdLine + "\".");
            }

            return null;
        }
    }


}
