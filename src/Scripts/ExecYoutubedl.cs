/*
 * Starts youtube-dl.exe from the working directory with a fixed argument list and streams its
 * stdout and stderr lines to two callbacks. Callers can poll it for completion, kill it or mark it
 * as paused. exec must run before isDone or kill, since both use the Process that exec creates.
 * isDone is meant to be called again and again; it counts polls after exit and disposes the
 * process when it reports done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Diagnostics;
using Microsoft.Win32;


using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;


using Form = System.Windows.Forms;


namespace YT4KDownloader
{
    public class execYoutubedl
    {

        private String execYoutubedlPath;
        private List<string> _args;
        public Process process;
        /// <summary>
        /// Number of isDone calls in a row that found the process exited; set back to zero while it
        /// runs.
        /// </summary>
        private int delay;

        public bool isStarted;
        public bool isPause;

        public execYoutubedl(List<string> args)
        {
            this._args = args;
            this.isPause = false;
            execYoutubedlPath = "./youtube-dl.exe";
        }


        public bool isDone()
        {
            if(isPause)
            {
                return false;
            }
            try
            {
                if (this.process.HasExited )
                {
                    delay++;
                    // True on the third poll in a row after exit, which is one to one and a half
                    // seconds with 500 ms polling.
                    if(delay > 2)
                    {
                        this.process.Close();
                        this.process.Dispose();
                        return true;
                    }
                } else
                {
                    delay = 0;
                }
                return false;
            } catch(Exception e)
            {
                System.Console.WriteLine("Exception Print:" + e.ToString());
                return true;
            }
            
        }

        public void kill()
        {
            if(!this.process.HasExited)
            {
                this.process.Kill();
            }
        }

        public void printArg()
        {
            Console.WriteLine(this.mergeArgs());
        }



        public void exec( OutLineProcessor outLineProcessor ,OutLineProcessor errorOutLineProcessor , string storePath = null)
        {

            // A new Process is made on every call, so the object can run again. UseShellExecute
            // must be false for the redirection below.
            this.process = new Process();
            process.StartInfo.FileName = execYoutubedlPath;
            process.StartInfo.Arguments = this.mergeArgs();
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.EnableRaisingEvents = true;

            if(storePath != null)
            {
                process.StartInfo.WorkingDirectory = storePath;
            }
            process.OutputDataReceived += new DataReceivedEventHandler(outLineProcessor.Invoke);
            process.ErrorDataReceived += new DataReceivedEventHandler(errorOutLineProcessor.Invoke);

            process.Start();
            // From here each line reaches the callbacks on a thread-pool thread.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        private string mergeArgs()
        {
            String formatStr = "";
            foreach(String a in _args)
            {
                formatStr = formatStr + quoteArg(a);
                formatStr = formatStr + " ";
            }
            return formatStr;
        }

        /// <summary>
        /// Follows the Windows command-line rules: backslashes are literal unless a quote follows
        /// them. Backslashes before a quote are doubled plus one, and trailing ones are doubled
        /// before the closing quote. So a b\ becomes "a b\\" and say "hi" becomes "say \"hi\"".
        /// Arguments with no whitespace or quote, and null or empty ones, come back unchanged.
        /// </summary>
        private static string quoteArg(string arg)
        {
            if (String.IsNullOrEmpty(arg))
            {
                return arg;
            }
            if (arg.IndexOfAny(new char[] { ' ', '\t', '\r', '\n', '"' }) < 0)
            {
                return arg;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                }
                else if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                    backslashes = 0;
                }
                else
                {
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                    backslashes = 0;
                }
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

    }
}
