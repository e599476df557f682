/*
 * Builds one in-memory device identity record from a type string. The constructor picks one of the
 * hard-coded profiles by exact string match, fills the base fields and, when given a ListBox,
 * mirrors each field into it as a name/value row. The fields follow the order and sizes of the
 * 512-byte identity block that TellBootloaderableListItem reads from and writes to the device, and
 * that class compares a profile's TypeId with the one it reads back. refreshDateTime needs an
 * instance built with a non-null ListBox, because only then does the constructor create the date
 * row.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace BootMan
{
    /// <summary>
    /// A plain holder with public fields. A type string that matches no branch, such as the empty
    /// string ReadDeviceID passes, leaves every profile-specific field at its default: 0 for
    /// numbers and null for strings.
    /// </summary>
    public class BootloaderableDeviceDetails
    {
        /// <summary>
        /// BaseKey marks a valid identity block. ReadDeviceID accepts a block only when its first
        /// little-endian word equals the constant assigned in the constructor, and WriteDeviceID
        /// stores it at offset 0.
        /// </summary>
        public uint BaseKey;
        /// <summary>
        /// HWId, TypeId, descriptorId and Version sit at block offsets 4, 8, 12 and 16. TypeId is
        /// the value compared with the connected device's before a write may start.
        /// </summary>
        public uint HWId;
        public uint TypeId;
        public uint descriptorId;
        public uint Version;
        /// <summary>
        /// Takes 64 bytes at offset 20 and is stored as ASCII. Longer text is cut to 63 bytes so a
        /// zero terminator remains.
        /// </summary>
        public string AssemblerID;
        /// <summary>
        /// This field hides the System.DateTime type inside the class, so the time is reached
        /// through the full name System.DateTime.Now. It gets 32 bytes at 0x54 in the block, so a
        /// formatted time longer than 31 ASCII bytes is cut when written.
        /// </summary>
        public string DateTime;
        /// <summary>
        /// The four devString fields take 64 bytes each, at 0x74, 0xB4, 0xF4 and 0x134.
        /// </summary>
        public string devString_0;
        public string devString_1;
        public string devString_2;
        public string devString_3;
        /// <summary>
        /// Compat_FWID and the three dev_PushKey words follow at 0x174, 0x178, 0x17C and 0x180.
        /// </summary>
        public uint Compat_FWID;
        public uint dev_PushKeyPort;
        public uint dev_PushKeyBit;
        public uint dev_PushKeyPol;
        /// <summary>
        /// Fills the last 124 bytes, starting at 0x184, so the block ends exactly at 512 bytes.
        /// </summary>
        public string devcomment;

        /// <summary>
        /// Row for DateTime, kept so refreshDateTime can update its text later. It stays null when
        /// the constructor got no ListBox.
        /// </summary>
        DevDetListItem datetimeListItem;
        /// <summary>
        /// type must not be null, because type.Equals is called on it. The ListBox is optional;
        /// when one is given it is cleared and refilled.
        /// </summary>
        public BootloaderableDeviceDetails(ListBox lb, string type)
        {
            // These base fields are set for every type string, including strings that no branch
            // matches.
            BaseKey = 0x12345678;
            AssemblerID = "Test1";
            // The local time is formatted with the current culture, so its text and length depend
            // on the machine's settings.
            DateTime = System.DateTime.Now.ToString();

            // string.Equals compares ordinally and is case-sensitive, so the type text must match
            // exactly. The first matching branch wins and the rest are skipped.
            if (type.Equals("GSM Ecoline"))
            {
                HWId = 0x00000001;
                TypeId = 0x00000001;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "GSM Ecoline";
                devString_1 = "V1";
                devString_2 = "Group GPRS GSM F";
                devString_3 = "V1";
                Compat_FWID = 1;
                dev_PushKeyPort = 0xbf8860d0;
                dev_PushKeyBit = 0x00000000;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }
            else if (type.Equals("Ecoline_SIA"))
            {
                HWId = 0x00000001;
                TypeId = 0x0000000A;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "Ecoline_SIA";
                devString_1 = "V2";
                devString_2 = "Group GPRS GSM F";
                devString_3 = "V2";
                Compat_FWID = 0x0000000A;
                dev_PushKeyPort = 0xbf8860d0;
                dev_PushKeyBit = 0x00000000;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }
            else if (type.Equals("Adapter_3G"))
            {
                HWId = 0x00000005;
                TypeId = 0x0000000B;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "Adapter_3G";
                devString_1 = "V1";
                devString_2 = "Group ADAPTER";
                devString_3 = "V1";
                Compat_FWID = 0x0000000B;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x00000002;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }
            else if (type.Equals("Adapter_3G_PRO"))
            {
                HWId = 0x00000005;
                TypeId = 0x00000011;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "Adapter_3G_PRO";
                devString_1 = "V1";
                devString_2 = "Group ADAPTER";
                devString_3 = "V1";
                Compat_FWID = 0x0000000B;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x00000002;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }

            else if (type.Equals("Adapter_W"))
            {
                HWId = 0x00000005;
                TypeId = 0x0000000B;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "Adapter_W";
                devString_1 = "V1";
                devString_2 = "Group ADAPTER";
                devString_3 = "V1";
                Compat_FWID = 0x0000003D;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x00000002;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }
            else if (type.Equals("Adapter_W_PRO"))
            {
                HWId = 0x00000005;
                TypeId = 0x00000011;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "Adapter_W_PRO";
                devString_1 = "V1";
                devString_2 = "Group ADAPTER";
                devString_3 = "V1";
                Compat_FWID = 0x0000003D;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x00000002;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }
            else if (type.Equals("Pager4"))
            {
                HWId = 0x00000032;
                TypeId = 0x00000032;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "Pager4";
                devString_1 = "V1";
                devString_2 = "Group PAGER7";
                devString_3 = "V1";
                Compat_FWID = 0x00000032;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x00000003;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }
            else if (type.Equals("Pager4_PRO"))
            {
                HWId = 0x00000032;
                TypeId = 0x00000032;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "Pager4_PRO";
                devString_1 = "V1";
                devString_2 = "Group PAGER7";
                devString_3 = "V1";
                Compat_FWID = 0x00000032;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x00000003;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }
            else if (type.Equals("Pager4_W"))
            {
                HWId = 0x00000032;
                TypeId = 0x00000032;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "Pager4_W";
                devString_1 = "V1";
                devString_2 = "Group PAGER7";
                devString_3 = "V1";
                Compat_FWID = 0x00000033;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x00000003;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }
            else if (type.Equals("Pager4_W_PRO"))
            {
                HWId = 0x00000032;
                TypeId = 0x00000032;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "Pager4_W_PRO";
                devString_1 = "V1";
                devString_2 = "Group PAGER7";
                devString_3 = "V1";
                Compat_FWID = 0x00000033;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x00000003;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }
            else if (type.Equals("COMPACT GSM2"))
            {
                HWId = 0x00000002;
                TypeId = 0x00000007;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "COMPACT GSM2";
                devString_1 = "V1";
                devString_2 = "Group COMPACT";
                devString_3 = "V1";
                Compat_FWID = 0x00000003;
                dev_PushKeyPort = 0xbf8860d0;
                dev_PushKeyBit = 0x00000000;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }

            else if (type.Equals("DualCom"))
            {
                HWId = 0x00000003;
                TypeId = 0x00000009;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "DualCom";
                devString_1 = "V1";
                // These profiles set devString_2 to an empty string. WriteDeviceID then copies no
                // bytes there, so the 64 zeroed bytes read back as an empty string.
                devString_2 = "";
                devString_3 = "V1";
                Compat_FWID = 0x00000009;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x0000000f;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }

            else if (type.Equals("GC1000"))
            {
                HWId = 0x00000004;
                TypeId = 0x00000009;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "GC1000";
                devString_1 = "V1";
                devString_2 = "";
                devString_3 = "V1";
                Compat_FWID = 0xA;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x00000003;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }

            else if (type.Equals("GC1000_W"))
            {
                HWId = 0x00000004;
                TypeId = 0x00000009;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "GC1000_W";
                devString_1 = "V1";
                devString_2 = "";
                devString_3 = "V1";
                Compat_FWID = 0x46;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x00000003;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }

            else if (type.Equals("GC20"))
            {
                HWId = 0x00000004;
                TypeId = 0x0000000C;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "GC20";
                devString_1 = "V1";
                devString_2 = "";
                devString_3 = "V1";
                Compat_FWID = 0x0D;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x00000003;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }
            else if (type.Equals("GC1000BASE"))
            {
                HWId = 0x00000004;
                TypeId = 0x0000000f;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "GC1000BASE";
                devString_1 = "V1";
                devString_2 = "";
                devString_3 = "V1";
                Compat_FWID = 0xA;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x00000003;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }

            else if (type.Equals("GC20BASE"))
            {
                HWId = 0x00000004;
                TypeId = 0x00000010;
                descriptorId = 0x00000001;
                Version = 0x000;
                devString_0 = "GC20BASE";
                devString_1 = "V1";
                devString_2 = "";
                devString_3 = "V1";
                Compat_FWID = 0x0D;
                dev_PushKeyPort = 0xbf886050;
                dev_PushKeyBit = 0x00000003;
                dev_PushKeyPol = 1;
                devcomment = "No";
            }


            // Skipped when ReadDeviceID builds a scratch instance with a null list.
            if (lb != null)
            {
                // Clearing first keeps a single set of rows when the same ListBox is reused for
                // another type.
                lb.Items.Clear();
                // Numbers are shown with uint.ToString, which prints decimal: a TypeId of
                // 0x0000000A appears as 10.
                lb.Items.Add(new DevDetListItem("BaseKey", BaseKey.ToString()));
                lb.Items.Add(new DevDetListItem("HWId", HWId.ToString()));
                lb.Items.Add(new DevDetListItem("TypeId", TypeId.ToString()));
                lb.Items.Add(new DevDetListItem("descriptorId", descriptorId.ToString()));
                lb.Items.Add(new DevDetListItem("Version", Version.ToString()));
                lb.Items.Add(new DevDetListItem("AssemblerID", AssemblerID));
                // Unlike the other rows, this one is kept in a field, because it is the only row
                // refreshed later.
                datetimeListItem = new DevDetListItem("DateTime", DateTime);
                lb.Items.Add(datetimeListItem);
                lb.Items.Add(new DevDetListItem("devString_0", devString_0));
                lb.Items.Add(new DevDetListItem("devString_1", devString_1));
                lb.Items.Add(new DevDetListItem("devString_2", devString_2));
                lb.Items.Add(new DevDetListItem("devString_3", devString_3));
                lb.Items.Add(new DevDetListItem("Compat_FWID", Compat_FWID.ToString()));
                lb.Items.Add(new DevDetListItem("dev_PushKeyPort", dev_PushKeyPort.ToString()));
                lb.Items.Add(new DevDetListItem("dev_PushKeyBit", dev_PushKeyBit.ToString()));
                lb.Items.Add(new DevDetListItem("dev_PushKeyPol", dev_PushKeyPol.ToString()));
                lb.Items.Add(new DevDetListItem("devcomment", devcomment));
            }
        }

        /// <summary>
        /// Takes a new local time and pushes it into the displayed row; the device block is not
        /// rewritten here. It throws NullReferenceException if the constructor got a null ListBox,
        /// since datetimeListItem is then unset.
        /// </summary>
        public void refreshDateTime()
        {
            DateTime = System.DateTime.Now.ToString();
            datetimeListItem.setValueString(DateTime);
        }
    }

}
