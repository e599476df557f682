/*
 * Runs two external command-line tools from the content folder: one writes a bootloader hex image
 * through RealICECMD, the other runs BootMan with a device type name read from a text file. Both
 * launches share one Process field, and each disposes the previous instance before creating a new
 * one. During the bootloader run, both buttons are disabled and output lines are appended to the
 * text box through the Dispatcher. Exit, or any standard-error event, turns the buttons back on.
 */
namespace Prodiction
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;

    public partial class Window1 : Window
    {
        public Window1()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Used by both click handlers and by the event handlers, so it always refers to whichever
        /// tool was launched last.
        /// </summary>
        private Process process;
        private void btbootloader_Click(object sender, RoutedEventArgs e)
        {
            this.tbresult.Clear();

            //kill all process
            Process[] allProcess = Process.GetProcessesByName("RealICECMD");
            if(null != allProcess)
            {
                foreach(var p in allProcess)
                {
                    p.Kill();
                }
            }


            this.tbresult.Text = "Starting REAL ICE...\n";
            // Both buttons stay disabled until the exit or error handlers run, or the start fails.
            this.btbootloader.IsEnabled = false;
            this.btfwloader.IsEnabled = false;
            
            
            if (process != null)
                process.Dispose();
            process = new Process();
            process.StartInfo.FileName = "content\\RealICECMD.exe";
            // Paths here are relative to the current working directory, which this launch does not
            // set.
            process.StartInfo.Arguments = "-P32MX795F512H -E -Fcontent\\BootLoader.hex -N1d000000,1d004FFF -M -L";
            process.StartInfo.UseShellExecute = false;
            // Redirection needs UseShellExecute to be false, and it is what lets
            // BeginOutputReadLine and BeginErrorReadLine below work.
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            if (process.Start())
            {
                process.OutputDataReceived += this.process_OutputDataReceived;
                process.ErrorDataReceived += this.process_ErrorDataReceived;

                process.Disposed += process_Disposed;
                process.Exited += this.process_Exited;
                // Exited is raised only while EnableRaisingEvents is true.
                process.EnableRaisingEvents = true;

                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            else
            {                
                this.btfwloader.IsEnabled = true;
                this.btbootloader.IsEnabled = true;
            }
        }

        void process_Disposed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// This runs for every standard-error line, including the event with null Data at end of
        /// stream, so it can fire even on a normal run. It unsubscribes Exited and re-enables both
        /// buttons.
        /// </summary>
        void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            process.Exited -= process_Exited;
            this.Dispatcher.BeginInvoke(new Action(() => 
            {
                this.btfwloader.IsEnabled = true;
                this.btbootloader.IsEnabled = true;
            }));
        }

        /// <summary>
        /// Only the bootloader button is re-enabled here. For the firmware run, this is the only
        /// handler attached.
        /// </summary>
        private void process_Exited(object sender, EventArgs e)
        {
            process.Exited -= process_Exited;
            // Exited is raised off the UI thread, so the button change goes through the dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.btbootloader.IsEnabled = true;
            }));
        }



        private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // At end of stream e.Data is null, which appends just a newline.
                this.tbresult.Text += e.Data + "\n";
            }));
        }

        private void btfwloader_Click(object sender, RoutedEventArgs e)
        {
            string typeName = string.Empty;
            

            System.IO.Stream fileStream = new FileStream("content\\type.txt", FileMode.Open, FileAccess.Read);
            if (null != fileStream)
            {
                // Reads all but the last three bytes. For example, a 10-byte file yields 7 bytes,
                // decoded as UTF-8 into the type name.
                byte[] data = new byte[fileStream.Length - 3];
                fileStream.Read(data, 0, (int)fileStream.Length - 3);
                typeName = System.Text.Encoding.UTF8.GetString(data);
                fileStream.Close();
            }
            else
                return;

			//Launch the command to flash the firmware
            if (process != null)
                process.Dispose();
            process = new Process();
            process.StartInfo.FileName = "content\\BootMan.exe";
            // Quotes are removed so that wrapping the name keeps it one argument. The name Foo
            // gives: "Foo" preloader.bin "Foo.bin" root.bin.
            string unquotedName = typeName.Replace("\"", string.Empty);
            process.StartInfo.Arguments = "\"" + unquotedName + "\" preloader.bin \"" + unquotedName + ".bin\" root.bin";
            process.StartInfo.UseShellExecute = false;
            // The bin file names resolve against this folder.
            process.StartInfo.WorkingDirectory = "content";

            if (process.Start())
            {
                process.Disposed += this.process_Disposed;
                // Output is not redirected for this run, so only Exited is observed.
                process.Exited += this.process_Exited;
                process.EnableRaisingEvents = true;
            }
            else        // If not, 'enable' the two button
            {
                this.btfwloader.IsEnabled = true;
                this.btbootloader.IsEnabled = true;
            }
        }
    }
}
