/*
 * Represents one attached device that is reached through a stream, and moves data between that
 * device and files. On construction it writes an unlock sequence and an ID request to the device.
 * It then reads a 512-byte ID block, decodes numbers and strings at fixed offsets into a
 * name/value dictionary and lists them in a combo box. The read and write buttons start STA
 * background threads that lock on the device stream and copy between it and a file, or a source
 * stream given at construction, while posting progress to the UI thread through the Dispatcher.
 * After a completed write the device gets a reset command, and the control removes itself from its
 * parent ListBox.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace BootMan
{
    /// <summary>
    /// TellFlashLoaderListItem.xaml 的互動邏輯
    /// </summary>
    public partial class TellFlashLoaderListItem : UserControl
    {
        /// <summary>
        /// The device stream carries every command and all data, and the stream object is also the
        /// lock that the transfer threads take.
        /// </summary>
        Stream device;
        /// <summary>
        /// An optional image to write; when it is null, writethread asks for a file instead.
        /// </summary>
        Stream source;

        /// <summary>
        /// Filled once by ReadDeviceID; the field offsets are decoded there.
        /// </summary>
        byte[] DevIDRawData;
        /// <summary>
        /// Filled with Add, so the ID fields can only be decoded once per instance; a second pass
        /// would throw on keys that already exist.
        /// </summary>
        Dictionary<string, string> DeviceID;

        /// <summary>
        /// Maps each selectable type name to the numeric value that ReadDeviceID compares with
        /// TypeId.
        /// </summary>
        Dictionary<string, int> DeviceTypes;

        UInt32 BaseKey;
        UInt32 HWId;
        UInt32 TypeId;
        UInt32 descriptorId;
        UInt32 Version;
        String AssemblerID;
        String DateTime;
        String devString_0;
        String devString_1;
        String devString_2;
        String devString_3;
        UInt32 Compat_FWID;

        /// <summary>
        /// ReadDeviceID runs here on the UI thread before any transfer thread exists, so
        /// construction itself already writes to the device and moves its position.
        /// </summary>
        public TellFlashLoaderListItem(string name, Stream Devicestr, Stream Sourcestr)
        {
            InitializeComponent();

            device = Devicestr;
            source = Sourcestr;

            devName.Text = name;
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
            DeviceTypes.Add("OEM SIA FIRE", 5);

            foreach (string item in DeviceTypes.Keys)
            {
                cbType.Items.Add(item);
            }

            ReadDeviceID();

        }

        public TellFlashLoaderListItem(string name, Stream Devicestr)
            : this(name, Devicestr, (Stream)null)
        {
        }

        /// <summary>
        /// Only the reader's BaseStream is kept, and writethread closes it after use.
        /// </summary>
        public TellFlashLoaderListItem(string name, Stream Devicestr, string filename)
            : this(name, Devicestr, (new StreamReader(filename)).BaseStream)
        {
        }

        public Stream GetStream()
        {
            return device;
        }

        /// <summary>
        /// Touches a WPF control, so it must be called on the UI thread.
        /// </summary>
        public void SetPos(int pos)
        {
            progress.Value = pos;
        }

        public string GetName()
        {
            return devName.Text;
        }

        private void readthread()
        {
            FileStream s = null;
            // One read or write at a time: they share the device's position.
            lock (device)
            try
            {
                int cnt;
                // The dialog is shown on this worker thread, which is why the thread is created as
                // STA.
                SaveFileDialog dialog = new SaveFileDialog();
                if (dialog.ShowDialog() == true)
                {
                    // Invoke blocks until the UI thread has run the delegate, so the progress bar
                    // is reset before copying starts.
                    this.Dispatcher.Invoke(
                        new Action(delegate
                        {
                            progress.Value = 0;
                            progress.Maximum = GetStream().Length;
                        }));
                        byte[] buff = new byte[16384];
                        s = new FileStream(dialog.FileName, FileMode.Create);
                        cnt = 0;
                        // The unlock leaves the position at 0, so the dump starts at the device's
                        // first byte.
                        PerformUnlockSequence();
                    while (true)
                    {
                        int len;
                        // Reads in 16384-byte chunks while at least that much remains past cnt,
                        // then in 512-byte chunks. Example: with 20000 bytes, one 16384 read
                        // leaves 3616, which is then read in 512-byte pieces until Read returns 0.
                        if (GetStream().Length - cnt >= 16384)
                            len = 16384;
                        else
                            len = 512;

                        // Read may return fewer bytes than asked for, so only the returned count
                        // is written to the file.
                        len = GetStream().Read(buff, 0, len);
                        if (len <= 0) break;
                        s.Write(buff, 0, len);
                        this.Dispatcher.Invoke(
                            new Action(delegate
                            {
                                // cnt is changed on the UI thread, but Invoke is synchronous, so
                                // the next loop pass already sees the new total.
                                cnt += len;
                                progress.Value = cnt;
                            }));

                    };
                    s.Close();
                }
            }
            catch (Exception e)
            {
                if (s != null)
                    s.Close();
                // On failure the partial file is closed and the error is shown from the worker
                // thread.
                MessageBox.Show(e.Message);
            }
        }

        private void btRead_Click(object sender, RoutedEventArgs e)
        {
            Thread thread = new Thread(new ThreadStart(this.readthread));
            // The file dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private void writethread()
        {
            Stream str = source;
            lock (device)
            try
            {
                Thread.Sleep(500);
                if (str == null)
                {
                    OpenFileDialog dialog = new OpenFileDialog();
                    if (dialog.ShowDialog() == true)
                    {
                        str = (new StreamReader(dialog.FileName)).BaseStream;
                    }
                }
                if (str == null)
                    return;
                // An image longer than the device is refused, and nothing is written.
                if (str.Length <= GetStream().Length)
                {
                    if (str != null)
                    {
                        byte[] buff = new byte[16384];
                        int cnt = 0;

                        this.Dispatcher.Invoke(
                            new Action(
                                delegate
                                {
                                    progress.Value = 0;
                                    progress.Maximum = str.Length;
                                }));

                        PerformUnlockSequence();

                        while (true)
                        {
                            int len;

                            // Reads 4096 bytes while that much remains, then 512, so each device
                            // write is a multiple of 512. Example: a 5000-byte file gives reads of
                            // 4096, 512 and 392, and the last one is padded to 512, which brings
                            // cnt to 5120.
                            if ((str.Length - cnt) >= 4096)
                                len = 4096;
                            else
                                len = 512;

                            len = str.Read(buff, 0, len);
                            if (len <= 0) break;

                            bool notempty = false;

                            // A short final block is padded to a whole 512-byte block with 0xFF,
                            // and the padded length is what advances cnt.
                            if (len < 512)
                            {
                                //fill 512
                                for (int i = len; i < 512; i++)
                                    buff[i] = 0xFF;
                                len = 512;
                            }

                            // Looks for any byte other than 0xFF; finding one means the block must
                            // really be written.
                            for (int i = 0; i < len; i++)
                            {
                                if (buff[i] != 0xFF)
                                {
                                    notempty = true;
                                    break;
                                }
                            }

                            // Seeking past a skipped block keeps the device offset equal to the
                            // source offset, so later blocks still land at their matching
                            // addresses.
                            if (notempty)
                                GetStream().Write(buff, 0, len);
                            else
                            {
                                //ha ures ( teljesen 0xFF az adat ), akkor nem irja ugy az eszkozre, csak ugrik az offset.
                                GetStream().Seek(len, SeekOrigin.Current);
                            }

                            this.Dispatcher.Invoke(
                                new Action(
                                    delegate
                                    {
                                        cnt += len;
                                        progress.Value = cnt;
                                    }));
                        }
                        str.Close();

                        //reset
                        this.Dispatcher.Invoke(
                            new Action(
                                delegate
                                {
                                    // Runs on the UI thread because DeviceReset removes this
                                    // control from its ListBox.
                                    DeviceReset();
                                }));
                    }
                }
                else
                {
                    MessageBox.Show("File too long");
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            finally
            {
                // The source is closed however the transfer ends.
                if (str != null)
                    str.Close();
            }
        }

        //valami unlock msg
        void PerformUnlockSequence()
        {
            // Writes two 10-byte ASCII markers, one after the other, both at offset 0, and rewinds
            // after each. Every caller relies on the position being 0 when it returns.
            GetStream().Seek(0, SeekOrigin.Begin);
            GetStream().Write(System.Text.Encoding.ASCII.GetBytes("TELL Boot1"), 0, 10);
            GetStream().Seek(0, SeekOrigin.Begin);
            GetStream().Write(System.Text.Encoding.ASCII.GetBytes("TELL Boot2"), 0, 10);
            GetStream().Seek(0, SeekOrigin.Begin);
        }

        void ReadDeviceID()
        {
            // The ID request is the unlock, then two 6-byte markers at offset 0; the answer is
            // then read back from offset 0.
            PerformUnlockSequence();

            GetStream().Seek(0, SeekOrigin.Begin);
            GetStream().Write(System.Text.Encoding.ASCII.GetBytes("Devid1"), 0, 6);
            GetStream().Seek(0, SeekOrigin.Begin);
            GetStream().Write(System.Text.Encoding.ASCII.GetBytes("Devid2"), 0, 6);
            GetStream().Seek(0, SeekOrigin.Begin);
            // The count returned by Read is not checked, so whatever the buffer holds is decoded.
            GetStream().Read(DevIDRawData, 0, 512);
            // Layout: five little-endian UInt32 values at offsets 0 to 16, zero-terminated strings
            // at 20, 84, 100, 164, 228 and 292, and one more UInt32 at 356.
            BaseKey = rawToUInt32(DevIDRawData, 0);
            HWId = rawToUInt32(DevIDRawData, 4);
            TypeId = rawToUInt32(DevIDRawData, 8);
            descriptorId = rawToUInt32(DevIDRawData, 12);
            Version = rawToUInt32(DevIDRawData, 16);
            AssemblerID = rawToString(DevIDRawData, 20);
            DateTime = rawToString(DevIDRawData, 84);
            devString_0 = rawToString(DevIDRawData, 100);
            devString_1 = rawToString(DevIDRawData, 164);
            devString_2 = rawToString(DevIDRawData, 228);
            devString_3 = rawToString(DevIDRawData, 292);
            Compat_FWID = rawToUInt32(DevIDRawData, 356);
            DeviceID.Add("BaseKey", BaseKey.ToString());
            DeviceID.Add("HWId", HWId.ToString());
            DeviceID.Add("TypeId", TypeId.ToString());
            DeviceID.Add("descriptorId", descriptorId.ToString());
            DeviceID.Add("Version", Version.ToString());
            DeviceID.Add("AssemblerID", AssemblerID);
            DeviceID.Add("DateTime", DateTime);
            DeviceID.Add("devString_0", devString_0);
            DeviceID.Add("devString_1", devString_1);
            DeviceID.Add("devString_2", devString_2);
            DeviceID.Add("devString_3", devString_3);
            DeviceID.Add("Compat_FWID", Compat_FWID.ToString());

            // "Unknown" stays the text unless the loop below finds a matching type value.
            cbType.Text = "Unknown";

            // The type can only be picked by hand when the type field reads as four 0xFF bytes.
            if (TypeId == 0xFFFFFFFF)
                cbType.IsEnabled = true;
            else
                cbType.IsEnabled = false;

            foreach (string item in DeviceTypes.Keys)
            {
                // int and UInt32 are both widened to long for this comparison, so an all-ones
                // TypeId matches no entry and "Unknown" stays.
                if (DeviceTypes[item] == TypeId)
                {
                    cbType.Text = item;
                    break;
                }
            }

            // The entries are added to what DetailList already holds, without clearing it first.
            ShowDeviceID(DetailList);
        }

        /// <summary>
        /// Expects the control to sit directly in a ListBox; otherwise the "as" cast gives null and
        /// the Remove call throws.
        /// </summary>
        public void DeviceReset()
        {
            PerformUnlockSequence();
            GetStream().Seek(0, SeekOrigin.Begin);
            // The 10 bytes are the nine command characters plus the terminating NUL.
            GetStream().Write(System.Text.Encoding.ASCII.GetBytes("Reset1234\0"), 0, 10);
            (this.Parent as ListBox).Items.Remove(this);
        }

        /// <summary>
        /// Returns false and shows a message while the type is still "Unknown"; any other selection
        /// returns true.
        /// </summary>
        bool UpdateDeviceID()
        {
            if (cbType.Text.Equals("Unknown"))
            {
                // The message says that no module type has been selected.
                MessageBox.Show("Nincs kiválasztva a modul típusa!");
                return false;
            }
            return true;
        }

        public void ShowDeviceID(ComboBox listbox)
        {
            if (listbox != null)
            {
                foreach (string item in DeviceID.Keys)
                {
                    listbox.Items.Add(new DevDetListItem(item, DeviceID[item]));
                }
            }
        }

        /// <summary>
        /// Builds a little-endian value. Example: bytes 01 02 03 04 give 0x04030201. Returns 0 when
        /// the length check fails.
        /// </summary>
        UInt32 rawToUInt32(byte[] raw, int pos)
        {
            UInt32 tmp = 0;
            if (raw.Length >= (pos + 3))
            {
                tmp = raw[pos + 3];
                tmp <<= 8;
                tmp |= raw[pos + 2];
                tmp <<= 8;
                tmp |= raw[pos + 1];
                tmp <<= 8;
                tmp |= raw[pos + 0];
            }
            return tmp;
        }

        /// <summary>
        /// The inverse of rawToUInt32. Example: 0x04030201 is stored as 01 02 03 04.
        /// </summary>
        void UInt32ToRaw(byte[] raw, int pos, UInt32 data)
        {
            if (raw.Length >= (pos + 3))
            {
                raw[pos + 0] = (byte)((data & 0x000000FF) >> 0);
                raw[pos + 1] = (byte)((data & 0x0000FF00) >> 8);
                raw[pos + 2] = (byte)((data & 0x00FF0000) >> 16);
                raw[pos + 3] = (byte)((data & 0xFF000000) >> 24);
            }
        }

        /// <summary>
        /// Text that does not parse as UInt32 leaves the buffer unchanged.
        /// </summary>
        void UInt32ToRaw(byte[] raw, int pos, string str)
        {
            UInt32 data;
            if (UInt32.TryParse(str, out data))
            {
                UInt32ToRaw(raw, pos, data);
            }
        }

        void StringToRaw(byte[] raw, int pos, string data, int maxlen)
        {
            if (raw.Length >= (pos + maxlen))
            {
                byte[] tmp = System.Text.Encoding.ASCII.GetBytes(data);
                if (tmp != null)
                {
                    // Copies at most maxlen-1 bytes, so a long string always leaves room for a
                    // terminator. Example: with maxlen 64, a 70-character string copies 63 bytes.
                    // No terminator is written, so the bytes that follow stay as they were.
                    Array.Copy(tmp, 0, raw, pos, tmp.Length < maxlen ? tmp.Length : maxlen - 1);
                }
            }
        }

        string rawToString(byte[] raw, int pos)
        {
            string tmp = string.Empty;
            // A leading 0xFF byte means the string is empty; a string with no zero byte before the
            // buffer ends also comes back empty. Example: 'A' 'B' 00 gives "AB".
            if (raw[pos] != 0xFF)
            {
                for (int i = pos; i < raw.Length; i++)
                {
                    if (raw[i] == 0)
                    {
                        tmp = System.Text.Encoding.ASCII.GetString(raw, pos, i - pos);
                        break;
                    }
                }
            }
            return tmp;
        }

        /// <summary>
        /// Starts the same write thread as the Write button, for use from outside the control.
        /// </summary>
        public void DownloadFile()
        {
            Thread thread = new Thread(new ThreadStart(this.writethread));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private void btWrite_Click(object sender, RoutedEventArgs e)
        {
            Thread thread = new Thread(new ThreadStart(this.writethread));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
    }
}
