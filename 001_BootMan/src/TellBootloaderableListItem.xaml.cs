/*
 * A WPF list row that drives one bootloader-capable device exposed as a Stream. Each exchange
 * starts by writing two unlock strings at offset 0; short ASCII commands written at offset 0 then
 * decide what the next read or write means. The constructor reads the device's 512-byte identity
 * block, may write the expected block when the device reports an all-ones TypeId, and compares
 * TypeIds to set isTargetValid. The Read and Write buttons run readthread and writethread on STA
 * worker threads. These lock the device stream, copy between it and a file in chunks, and send
 * progress updates, the config, the reset and row removal back to the UI thread through the
 * Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Microsoft.Win32;

namespace BootMan
{
    /// <summary>
    /// Interaction logic for TellBootloaderableListItem.xaml
    /// </summary>
    public partial class TellBootloaderableListItem : UserControl
    {
        /// <summary>
        /// device is the target stream used by every command. source is the firmware to write, or
        /// null when writethread should ask for a file.
        /// </summary>
        Stream device;
        Stream source;
        /// <summary>
        /// Reusable 512-byte buffer for the identity block. ReadDeviceID fills it from the device
        /// and WriteDeviceID rebuilds it.
        /// </summary>
        byte[] DevIDRawData;
        /// <summary>
        /// Text copies of the fields read from the device, keyed by field name. It stays empty
        /// until a read finds a valid block.
        /// </summary>
        public Dictionary<string, string> DeviceID;
        /// <summary>
        /// Maps type names to numbers. The combo box lists the names in insertion order, and
        /// ReadDeviceID matches the device's TypeId against the numbers.
        /// </summary>
        private Dictionary<String, int> DeviceTypes;
        /// <summary>
        /// Expected profile from the caller. Its TypeId decides compatibility, and its fields are
        /// what WriteDeviceID stores.
        /// </summary>
        BootloaderableDeviceDetails details;
        /// <summary>
        /// Set once by the constructor. When it is false, writethread copies nothing.
        /// </summary>
        bool isTargetValid;
        /// <summary>
        /// Talks to the device during construction, on the calling thread. It fills the type list,
        /// reads and possibly writes the identity block, and fills DetailList through ReadDeviceID
        /// before comparing TypeIds.
        /// </summary>
        public TellBootloaderableListItem(string name, Stream Devicestr, Stream Sourcestr, BootloaderableDeviceDetails det)
        {
            this.InitializeComponent();
            details = det;
            device = Devicestr;
            source = Sourcestr;
            devName.Text = name;
            // The progress bar's range starts as the device length in bytes; readthread and
            // writethread each reset it for their own transfer.
            devSize.Text = "Size = " + device.Length.ToString() + " bytes";
            progress.Minimum = 0;
            progress.Maximum = device.Length;
            progress.Value = 0;
            DevIDRawData = new byte[512];
            DeviceID = new Dictionary<string, string>();
            DeviceTypes = new Dictionary<string, int>();
            DeviceTypes.Add("Unknown", 0);
            DeviceTypes.Add("GSM Ecoline", 1);
            DeviceTypes.Add("Ecoline_SIA", 3);
            DeviceTypes.Add("TELL SIA FIRE", 4);
            DeviceTypes.Add("Adapter_3G", 7);
            DeviceTypes.Add("Adapter_3G_PRO", 9);
            DeviceTypes.Add("Pager4", 10);
            DeviceTypes.Add("Pager4_PRO", 11);
            DeviceTypes.Add("Adapter_W", 12);
            DeviceTypes.Add("Adapter_W_PRO", 13);
            DeviceTypes.Add("Pager4_W", 14);
            DeviceTypes.Add("Pager4_W_PRO", 15);
            foreach (string key in DeviceTypes.Keys)
                cbType.Items.Add(key);

            // The combo list follows the order in which the names were added, so the TypeId's
            // position among the values is its index; a TypeId that isn't listed selects nothing.
            cbType.SelectedIndex = new List<int>(DeviceTypes.Values).IndexOf((int)details.TypeId);
            // After a failed read, newdetails has TypeId 0, so it is rejected unless det also has
            // TypeId 0. When the device's block was replaced, ReadDeviceID returns det itself and
            // the check passes.
            BootloaderableDeviceDetails newdetails = ReadDeviceID();
            if (newdetails.TypeId != details.TypeId)
            {
                MessageBox.Show("Incompatible device connected(" + newdetails.devString_0 + ")");
                isTargetValid = false;
            }
            else
                isTargetValid = true;
        }

        /// <summary>
        /// A null source makes writethread ask for a firmware file with an open dialog.
        /// </summary>
        public TellBootloaderableListItem(string name, Stream Devicestr, BootloaderableDeviceDetails det)
            : this(name, Devicestr, (Stream)null, det)
        {
        }

        /// <summary>
        /// The file is opened at construction, and its stream stays open until writethread closes
        /// it.
        /// </summary>
        public TellBootloaderableListItem(string name, Stream Devicestr, string filename, BootloaderableDeviceDetails det)
            : this(name, Devicestr, new StreamReader(filename).BaseStream, det)
        {
        }

        public Stream GetStream()
        {
            return device;
        }

        public void SetPos(int pos)
        {
            progress.Value = pos;
        }

        public string GetName()
        {
            return devName.Text;
        }


        /// <summary>
        /// Saves the device's content to a file the user picks; the dialog runs on this worker
        /// thread. UI values are touched only inside Dispatcher.Invoke, and since Invoke waits, cnt
        /// is updated before the next pass reads it.
        /// </summary>
        void readthread()
        {
            FileStream fw = null;
            // One read or write at a time: they share the device's position.
            lock (device)
            try
            {
                Microsoft.Win32.SaveFileDialog file = new SaveFileDialog();
                if (file.ShowDialog() == true)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        progress.Value = 0;
                        progress.Maximum = GetStream().Length;
                    }));
                    // Reads use the whole 16384-byte buffer while at least that much remains by
                    // the length count, then drop to 512-byte reads. For a 20000-byte device that
                    // is one 16384-byte read, then 512-byte reads for the remaining 3616 until
                    // Read returns 0.
                    byte[] buffer = new byte[2048 * 8];
                    fw = new FileStream(file.FileName, FileMode.Create);
                    int cnt = 0;
                    // Leaves the device position at 0, so the copy starts at the beginning of the
                    // device.
                    PerformUnlockSequence();
                    while (true)
                    {

                        int len;
                        if (GetStream().Length - cnt >= 2048 * 8)
                            len = 2048 * 8;
                        else
                            len = 512;

                        len = GetStream().Read(buffer, 0, len);
                        if (len <= 0)
                            break;

                        fw.Write(buffer, 0, len);

                        Dispatcher.Invoke(
                       new Action(() =>
                       {
                           cnt += len;
                           progress.Value = cnt;
                       }));
                    }
                    // On an exception the catch closes a partly written file and shows the
                    // exception's message.
                    fw.Close();
                }
            }
            catch (Exception e)
            {
                if (fw != null)
                    fw.Close();
                MessageBox.Show(e.Message);
            }

        }

        /// <summary>
        /// Runs the read off the UI thread so the window keeps responding during the copy.
        /// </summary>
        private void btRead_Click(object sender, RoutedEventArgs e)
        {

            Thread rd = new Thread(readthread);
            // The file dialogs need a single-threaded apartment.
            rd.SetApartmentState(ApartmentState.STA);
            rd.Start();
        }

        /// <summary>
        /// Copies a firmware file to the device, then sends the config line and a reset. When the
        /// target was marked incompatible at construction, it closes the source, reports, and
        /// removes this row from its ListBox without touching the device.
        /// </summary>
        void writethread()
        {
            Stream written = source;
            if (!isTargetValid)
            {
                if (written != null)
                    written.Close();
                MessageBox.Show("Download stopped at start point");
                Dispatcher.Invoke(new Action(() =>
                {
                    (this.Parent as ListBox).Items.Remove(this);
                }));
            }
            else
            {
                lock (device)
                try
                {
                    Thread.Sleep(500);

                    if (written == null)
                    {
                        OpenFileDialog FwFile = new OpenFileDialog();
                        if (FwFile.ShowDialog() == true)
                            written = new StreamReader(FwFile.FileName).BaseStream;
                    }
                    // No source was given and the dialog was cancelled.
                    if (written == null)
                        return;

                    // Starts the copy from the beginning of the source, whatever its current
                    // position.
                    written.Seek(0, SeekOrigin.Begin);

                    // The source may be up to 20480 bytes longer than the device stream: for a
                    // 1,000,000-byte device, files up to 1,020,480 bytes are accepted.
                    if (written.Length <= GetStream().Length + 20480)
                    {
                        if (written != null)
                        {
                            byte[] buffer = new byte[2048 * 8];
                            int cnt = 0;
                            Dispatcher.Invoke(
                             new Action(() =>
                             {
                                 progress.Value = 0;
                                 progress.Maximum = written.Length;
                             }));
                            PerformUnlockSequence();
                            while (true)
                            {
                                int len;
                                // Chunks are 4096 bytes while at least 4096 remain, then 512. cnt
                                // counts bytes sent, padding included.
                                if (written.Length - cnt >= 4096)
                                    len = 4096;
                                else
                                    len = 512;

                                len = written.Read(buffer, 0, len);
                                if (len <= 0)
                                    break;
                                // A short read is padded with 0xFF to 512 bytes, so no single
                                // write sends fewer than 512. For example, a 300-byte tail gets
                                // bytes 300 to 511 set to 0xFF and goes out as one 512-byte write.
                                if (len < 512)
                                {
                                    for (int i = len; i < 512; i++)
                                        buffer[i] = 0xff;

                                    len = 512;
                                }
                                GetStream().Write(buffer, 0, len);

                                Dispatcher.Invoke(
                               new Action(() =>
                               {
                                   cnt += len;
                                   progress.Value = cnt;
                               }));
                            }

                            // The config and reset run on the UI thread, because DeviceReset
                            // removes this control from its parent ListBox. The config is sent
                            // before the reset.
                            written.Close();
                            Dispatcher.Invoke(
                                new Action(() =>
                                {
                                    DeviceWrCfg();
                                }));
                            Dispatcher.Invoke(
                                new Action(() =>
                                {
                                    DeviceReset();
                                }));
                        }
                    }
                    else
                        MessageBox.Show("File too long");

                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
                finally
                {
                    // The source is closed however the transfer ends.
                    if (written != null)
                        written.Close();
                }
            }

        }

        /// <summary>
        /// Writes two fixed 10-byte ASCII strings, each at offset 0, then rewinds. Every device
        /// command in this class is preceded by this call, and callers rely on the position being 0
        /// afterwards.
        /// </summary>
        void PerformUnlockSequence()
        {
            GetStream().Seek(0, SeekOrigin.Begin);
            GetStream().Write(Encoding.ASCII.GetBytes("TELL Boot1"), 0, 10);
            GetStream().Seek(0, SeekOrigin.Begin);
            GetStream().Write(Encoding.ASCII.GetBytes("TELL Boot2"), 0, 10);
            GetStream().Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// Tries up to four times: unlock, write the two 6-byte ID commands at offset 0, rewind and
        /// read 512 bytes. A block is accepted only when its first word equals the BaseKey
        /// constant. Each field is then decoded at its fixed offset and copied into DeviceID, and
        /// the loop stops.
        /// </summary>
        BootloaderableDeviceDetails ReadDeviceID()
        {
            BootloaderableDeviceDetails details = null;
            for (int i = 0; i < 4; i++)
            {
                // Built with an empty type, so no profile branch runs. Only BaseKey, AssemblerID
                // and DateTime get values, and the bytes read overwrite BaseKey right away.
                details = new BootloaderableDeviceDetails(null, "");

                PerformUnlockSequence();
                GetStream().Seek(0, SeekOrigin.Begin);
                GetStream().Write(Encoding.ASCII.GetBytes("Devid1"), 0, 6);
                GetStream().Seek(0, SeekOrigin.Begin);
                GetStream().Write(Encoding.ASCII.GetBytes("Devid2"), 0, 6);
                GetStream().Seek(0, SeekOrigin.Begin);
                GetStream().Read(DevIDRawData, 0, 512);
                // Little-endian decode: the bytes 78 56 34 12 at offset 0 give 0x12345678.
                details.BaseKey = rawToUInt32(DevIDRawData, 0);
                if (details.BaseKey == 0x12345678)
                {
                    details.HWId = rawToUInt32(DevIDRawData, 4);
                    details.TypeId = rawToUInt32(DevIDRawData, 8);
                    details.descriptorId = rawToUInt32(DevIDRawData, 12);
                    details.Version = rawToUInt32(DevIDRawData, 16);
                    details.AssemblerID = rawToString(DevIDRawData, 20);
                    details.DateTime = rawToString(DevIDRawData, 0x54);
                    details.devString_0 = rawToString(DevIDRawData, 0x74);
                    details.devString_1 = rawToString(DevIDRawData, 0xB4);
                    details.devString_2 = rawToString(DevIDRawData, 0xF4);
                    details.devString_3 = rawToString(DevIDRawData, 0x134);
                    details.Compat_FWID = rawToUInt32(DevIDRawData, 0x174);
                    details.dev_PushKeyPort = rawToUInt32(DevIDRawData, 0x178);
                    details.dev_PushKeyBit = rawToUInt32(DevIDRawData, 0x17C);
                    details.dev_PushKeyPol = rawToUInt32(DevIDRawData, 0x180);
                    details.devcomment = rawToString(DevIDRawData, 0x184);

                    // Dictionary.Add throws on a repeated key. Each key is added only once because
                    // the break below ends the loop after the first good block, and only the
                    // constructor calls this method.
                    DeviceID.Add("BaseKey", details.BaseKey.ToString());
                    DeviceID.Add("HWId", details.HWId.ToString());
                    DeviceID.Add("TypeId", details.TypeId.ToString());
                    DeviceID.Add("descriptorId", details.descriptorId.ToString());
                    DeviceID.Add("Version", details.Version.ToString());
                    DeviceID.Add("AssemblerID", details.AssemblerID);
                    DeviceID.Add("DateTime", details.DateTime);
                    DeviceID.Add("devString_0", details.devString_0);
                    DeviceID.Add("devString_1", details.devString_1);
                    DeviceID.Add("devString_2", details.devString_2);
                    DeviceID.Add("devString_3", details.devString_3);
                    DeviceID.Add("Compat_FWID", details.Compat_FWID.ToString());
                    DeviceID.Add("dev_PushKeyPort", details.dev_PushKeyPort.ToString());
                    DeviceID.Add("dev_PushKeyBit", details.dev_PushKeyBit.ToString());
                    DeviceID.Add("dev_PushKeyPol", details.dev_PushKeyPol.ToString());
                    DeviceID.Add("devcomment", details.devcomment);
                    break;

                }
            }
            if (details != null && details.BaseKey == 0x12345678)
            {
                // An all-ones TypeId makes the caller's profile get written to the device, and on
                // success that profile replaces the decoded one; the type combo stays enabled so a
                // type can be chosen. Any other TypeId locks the combo.
                if (details.TypeId == 0xFFFFFFFF)
                {
                    if (WriteDeviceID())
                        details = this.details;
                }
                else
                    cbType.IsEnabled = false;

                // Shows the name whose number equals the TypeId. With no match, the combo text is
                // left as it was.
                foreach (string key in DeviceTypes.Keys)
                {
                    if (DeviceTypes[key] == details.TypeId)
                    {
                        cbType.Text = key;
                        break;
                    }
                }

                // DetailList gets one row per DeviceID entry; after a failed read DeviceID is
                // empty and no rows are added.
                ShowDeviceID(DetailList);
            }

            return details;
        }

        /// <summary>
        /// Zeroes the block and requires a chosen type. It then packs the caller's profile at the
        /// same offsets ReadDeviceID decodes and sends the ID commands followed by the 512 bytes.
        /// It returns false when no type is chosen or a stream call throws.
        /// </summary>
        bool WriteDeviceID()
        {
            int i;
            for (i = 0; i < DevIDRawData.Length; i++)
                DevIDRawData[i] = 0;
            if (UpdateDeviceID())
            {

                UInt32ToRaw(DevIDRawData, 0, details.BaseKey);
                UInt32ToRaw(DevIDRawData, 4, details.HWId);
                UInt32ToRaw(DevIDRawData, 8, details.TypeId);
                UInt32ToRaw(DevIDRawData, 12, details.descriptorId);
                UInt32ToRaw(DevIDRawData, 16, details.Version);
                // Because the block was zeroed, each string keeps a zero terminator. Text of
                // maxlen bytes or more is cut to maxlen - 1: a 70-character AssemblerID stores 63
                // bytes, and byte 83 stays 0.
                StringToRaw(DevIDRawData, 20, details.AssemblerID, 64);
                StringToRaw(DevIDRawData, 0x54, details.DateTime, 32);
                StringToRaw(DevIDRawData, 0x74, details.devString_0, 64);
                StringToRaw(DevIDRawData, 0xB4, details.devString_1, 64);
                StringToRaw(DevIDRawData, 0xF4, details.devString_2, 64);
                StringToRaw(DevIDRawData, 0x134, details.devString_3, 64);
                UInt32ToRaw(DevIDRawData, 0x174, details.Compat_FWID);
                UInt32ToRaw(DevIDRawData, 0x178, details.dev_PushKeyPort);
                UInt32ToRaw(DevIDRawData, 0x17C, details.dev_PushKeyBit);
                UInt32ToRaw(DevIDRawData, 0x180, details.dev_PushKeyPol);
                // The last field ends at 0x184 + 124 = 512, so the fields fill the block exactly.
                StringToRaw(DevIDRawData, 0x184, details.devcomment, 124);
                try
                {
                    PerformUnlockSequence();
                    GetStream().Seek(0, SeekOrigin.Begin);
                    GetStream().Write(Encoding.ASCII.GetBytes("Devid1"), 0, 6);
                    GetStream().Seek(0, SeekOrigin.Begin);
                    GetStream().Write(Encoding.ASCII.GetBytes("Devid2"), 0, 6);
                    GetStream().Seek(0, SeekOrigin.Begin);
                    GetStream().Write(DevIDRawData, 0, 512);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the 10-byte reset command, nine characters plus a NUL, then removes this control
        /// from its parent. It must run on the UI thread, and the parent must be a ListBox, or the
        /// cast yields null.
        /// </summary>
        public void DeviceReset()
        {
            PerformUnlockSequence();
            GetStream().Seek(0, SeekOrigin.Begin);
            GetStream().Write(Encoding.ASCII.GetBytes("Reset1234" + '\0'), 0, 10);
            (this.Parent as ListBox).Items.Remove(this);
        }

        /// <summary>
        /// Sends the first line of cfg.txt from the application's base directory as one
        /// NUL-terminated UTF-8 command with the CFGX prefix; a line abc becomes the 10 bytes
        /// "CFGX: abc" plus NUL. Any exception, such as a missing file, is swallowed, so after the
        /// unlock nothing more is written.
        /// </summary>
        public void DeviceWrCfg()
        {
            PerformUnlockSequence();
            GetStream().Seek(0, SeekOrigin.Begin);
            try
            {

                StreamReader rd = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "cfg.txt");
                String str = "CFGX: " + rd.ReadLine() + '\0';
                rd.Close();

                Byte[] buf = Encoding.UTF8.GetBytes(str);
                GetStream().Write(buf, 0, buf.Length);
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Gate for WriteDeviceID: it shows a message and returns false while the combo shows the
        /// Unknown entry.
        /// </summary>
        bool UpdateDeviceID()
        {
            if (cbType.Text.Equals("Unknown"))
            {
                MessageBox.Show("Nincs kiválasztva a modul típusa!");
                return false;
            }
            return true;
        }

        public void ShowDeviceID(ComboBox listbox)
        {
            if (listbox != null)
            {
                foreach (string key in DeviceID.Keys)
                    listbox.Items.Add(new DevDetListItem(key, DeviceID[key]));
            }
        }

        /// <summary>
        /// Changes only keys already read from the device and returns whether it did. It alters the
        /// dictionary only, not the device or the shown rows. value must not be null, since
        /// ToString is called on it.
        /// </summary>
        public bool setDeviceID(string key, object value)
        {
            if (DeviceID.ContainsKey(key))
            {
                DeviceID[key] = value.ToString();
                return true;
            }

            return false;
        }



        /// <summary>
        /// Assembles four bytes least significant first; for example 01 00 00 00 gives 1.
        /// </summary>
        private uint rawToUInt32(byte[] raw, int pos)
        {
            uint res = 0;
            if (raw.Length >= pos + 3)
            {
                res = raw[pos + 3];
                res <<= 8;
                res |= raw[pos + 2];
                res <<= 8;
                res |= raw[pos + 1];
                res <<= 8;
                res |= raw[pos + 0];
            }
            return res;
        }

        /// <summary>
        /// Inverse of rawToUInt32: stores data least significant byte first.
        /// </summary>
        private void UInt32ToRaw(byte[] raw, int pos, uint data)
        {
            if (raw.Length >= pos + 3)
            {
                raw[pos + 0] = (byte)(data & 0xFF);
                raw[pos + 1] = (byte)((data >> 8) & 0xFF);
                raw[pos + 2] = (byte)((data >> 16) & 0xFF);
                raw[pos + 3] = (byte)((data >> 24) & 0xFF);
            }
        }

        /// <summary>
        /// Parses str as a decimal uint and leaves the bytes untouched when parsing fails.
        /// </summary>
        private void UInt32ToRaw(byte[] raw, int pos, string str)
        {
            uint data;
            if (UInt32.TryParse(str, out data) == true)
                UInt32ToRaw(raw, pos, data);

        }

        /// <summary>
        /// Copies only when maxlen bytes fit at pos. It never writes a terminator itself and relies
        /// on the buffer already holding zeros.
        /// </summary>
        private void StringToRaw(byte[] raw, int pos, string data, int maxlen)
        {
            if (raw.Length >= pos + maxlen)
            {
                byte[] conv = Encoding.ASCII.GetBytes(data);
                if (conv != null)
                    Array.Copy(conv, 0, raw, pos, conv.Length < maxlen ? conv.Length : maxlen - 1);
            }
        }

        /// <summary>
        /// Returns empty when the first byte is 0xFF, or when no zero byte follows before the end
        /// of the buffer. Otherwise it returns the ASCII text up to the first zero.
        /// </summary>
        private string rawToString(byte[] raw, int pos)
        {
            string res = string.Empty;

            if (raw[pos] != 0xFF)
                for (int i = pos; i < raw.Length; i++)
                    if (raw[i] == 0)
                    {
                        res = Encoding.ASCII.GetString(raw, pos, i - pos);
                        break;
                    }
            return res;
        }

        /// <summary>
        /// Public entry that does the same as the Write button, for callers without a click.
        /// </summary>
        public void DownloadFile()
        {
            if (ValidateDeviceID())
            {
                Thread th = new Thread(writethread);
                th.SetApartmentState(ApartmentState.STA);
                th.Start();
            }
            else
            {
                MessageBox.Show("A csatlakoztatott eszköz nem kompatibilis...");
                (this.Parent as ListBox).Items.Remove(this);
            }
        }

        /// <summary>
        /// Starts writethread on an STA thread so its open dialog can run.
        /// </summary>
        private void btWrite_Click(object sender, RoutedEventArgs e)
        {
            if (ValidateDeviceID())
            {
                Thread th = new Thread(writethread);
                th.SetApartmentState(ApartmentState.STA);
                th.Start();
            }
            else
            {
                MessageBox.Show("A csatlakoztatott eszköz nem kompatibilis...");
                (this.Parent as ListBox).Items.Remove(this);
            }
        }

        /// <summary>
        /// Returns true, so both callers start writethread. The compatibility decision is the
        /// constructor's isTargetValid, which writethread checks.
        /// </summary>
        bool ValidateDeviceID()
        {
            return true;
        }

    }
}
