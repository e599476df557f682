using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace BootMan
{
    /// <summary>
    /// Lists the connected modules once, when the window opens.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// With the arguments &lt;type&gt; &lt;preloader&gt; &lt;firmware&gt; &lt;root&gt; every module gets the
        /// preset profile of the type and the firmware is written at once; the preloader and root
        /// images are taken and left. With no arguments each module can be read and written by hand.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string[] args = Environment.GetCommandLineArgs();
            Dictionary<string, Stream> modules = ModuleStream.Connected();
            if (args.Length == 5)
            {
                BootloaderableDeviceDetails details = new BootloaderableDeviceDetails(profileList, args[1]);
                foreach (KeyValuePair<string, Stream> module in modules)
                {
                    details.refreshDateTime();
                    TellBootloaderableListItem item = new TellBootloaderableListItem(module.Key, module.Value, args[3], details);
                    deviceList.Items.Add(item);
                    item.DownloadFile();
                }
            }
            else
            {
                foreach (KeyValuePair<string, Stream> module in modules)
                    deviceList.Items.Add(new TellFlashLoaderListItem(module.Key, module.Value));
            }
        }
    }
}
