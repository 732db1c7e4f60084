using System;
using System.Diagnostics;
using System.IO;

namespace Uninstall
{
        /// <summary>
        /// A simple utility program that uninstalls XMLPad. It runs 
        /// as a separate process and uses msiexec.exe. With ClickOnce,
        /// using msiexec.exe is the only clean way to uninstall shared
        /// applications.
        /// </summary>
	internal class Program
	{
                /// <summary>
                /// The product code of the XMLPad application.
                /// </summary>
		private const string PRODUCT_CODE = "{195BEB53-D899-4EB0-9BF6-E767163BCA54}";
	
                /// <summary>
                /// The entry point.
                /// </summary>
                /// <param name="args">not used</param>
		private static void Main(string[] args)
		{
                        // Locate the "system" folder
                        // This is where msiexec.exe can be found.
			string system = Environment.GetFolderPath(
                                Environment.SpecialFolder.System);
			// GetFolderPath may return the folder with or without a trailing backslash, so one is
			// added only when absent; otherwise the appended file name would fuse with the folder
			// name.
			if (!system.EndsWith("\\"))
				system+= ("\\");

			system += "msiexec.exe";

                        // msiexec.exe does not exist - we are on an
                        // unsupported platform.
			if (!File.Exists(system))
				return;

                        // Launch msiexec.exe with our /x flag, passing
                        // in our product code.
                        
                        Process process = new Process();
                        process.StartInfo.FileName = system;
                        // /x removes the product with the given code, and /passive shows only a
                        // progress bar with no prompts.
                        process.StartInfo.Arguments = string.Format(
                                "/x {0} /passive", PRODUCT_CODE);
                        // Hide the window - show only the status bar.
                        process.StartInfo.WindowStyle = 
                                ProcessWindowStyle.Hidden;

                        // Main returns right after starting the process without waiting, so this
                        // program exits while msiexec.exe keeps running and its exit code is never
                        // read.
                        process.Start();
		}
	}
}
