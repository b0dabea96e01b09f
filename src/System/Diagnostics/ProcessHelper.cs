/*
 * Runs a process with standard error redirected, reads all of that output, waits for the process
 * to exit and returns the text.
 */
using System.Diagnostics;

namespace System.Diagnostics
{
	public class ProcessHelper
	{
	    public static string RunWithErrorOutput(Process p)
	    {
	        p.StartInfo.RedirectStandardError = true;
	        p.StartInfo.UseShellExecute = false;
	
                p.Start();
                // Reading to the end before WaitForExit keeps a full error pipe from blocking the
                // child.
                var result = p.StandardError.ReadToEnd();
				p.WaitForExit();
                return result;
        }
	}
}
