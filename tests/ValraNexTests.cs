/*
 * xUnit tests that build one data log per test over a fresh temp folder and record every array
 * handed to its callback. A Forms timer clicks through the modal dialogs the log shows. The tests
 * check header sizing, field decoding, the CRC, and the save, save-as and open flows with their
 * error dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Jalbevel_Crc;
using Jalbevel_Setup_Data;
using Xunit;

namespace ValraNex.Tests
{
    public class ValraNexTests : IDisposable
    {
        /// <summary>
        /// A unique path that the constructor does not create; Dispose removes it whether it ends
        /// up a folder or, in FileErrorsAreShown, a file.
        /// </summary>
        private String folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Each array is cloned so later changes to the log cannot alter entries already recorded.
        /// </summary>
        private List<Byte[]> parsed = new List<Byte[]>();
        private ValraNex log;

        public ValraNexTests()
        {
            this.log = new ValraNex(new JalbevelSetupHeader(0x1000, 0x1008), new ValraNexHeader("Log", 0x2000, 0x2028), this.folder, "vnx", arr => this.parsed.Add((Byte[])arr.Clone()));
        }

        public void Dispose()
        {
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
            File.Delete(this.folder);
        }

        // Runs the call, answering each dialog it shows with its default button (or Cancel / No),
        // typing fileName over the proposed file name when given; returns the dialogs' captions.
        private static List<String> Answer(Action call, Boolean accept = true, String fileName = null)
        {
            List<String> captions = new List<String>();
            // A Forms timer ticks only while a message loop runs, so it fires inside the modal
            // loop of a dialog that call shows; a call that shows none returns with no captions.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += (sender, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.AcceptButton != null && f.Visible);
                if (form != null)
                {
                    captions.Add(form.Text);
                    // Only controls whose exact type is ComboBox and that already hold text get
                    // the name.
                    foreach (ComboBox box in form.Controls.OfType<ComboBox>().Where(c => fileName != null && c.GetType() == typeof(ComboBox) && c.Text != ""))
                    {
                        box.Text = fileName;
                    }
                    // BeginInvoke posts the click so it runs after this tick handler returns.
                    form.BeginInvoke((Action)(accept ? form.AcceptButton : form.CancelButton).PerformClick);
                }
            };
            timer.Start();
            call();
            timer.Stop();
            return captions;
        }

        private static Byte[] Pattern(Int32 length, Byte first)
        {
            // Consecutive byte values from first; Pattern(40, 100) gives 100 to 139.
            return Enumerable.Range(first, length).Select(i => (Byte)i).ToArray();
        }

        [Fact]
        public void HeaderKeepsIdInTwentyBytesAndSizesTheLog()
        {
            ValraNexHeader header = new ValraNexHeader("Log", 0x2000, 0x2028);
            Assert.Equal(Encoding.ASCII.GetBytes("Log").Concat(new Byte[17]), header.StringId);
            Assert.Equal(40u, header.GetDataLogArraySize());
            // Ids longer than 20 bytes keep only their first 20; shorter ones are zero-padded, as
            // with "Log" plus 17 zeros above.
            Assert.Equal(Encoding.ASCII.GetBytes("ABCDEFGHIJKLMNOPQRST"), new ValraNexHeader("ABCDEFGHIJKLMNOPQRSTUVWXYZ", 0, 0).StringId);
        }

        [Fact]
        public void NewLogIsSizedFromBothHeadersUntitledAndUnchanged()
        {
            Assert.Equal(8, this.log.ByteArraySetup.Length);
            Assert.Equal(40, this.log.ByteArrayDataLog.Length);
            Assert.Equal("Untitled.vnx", this.log.Filename);
            // A new, unchanged log is expected to hold the CRC of its 40 zero bytes with seed
            // 0xffff.
            Assert.Equal(new JalbevelCrc().FastCrc16(0xffff, new Byte[40], 40), this.log.Checksum);
        }

        [Fact]
        public void DecodesFieldsLittleEndianFromDataStart()
        {
            // The bytes land at offset 28: a 32-bit id, then 16-bit CRC, count, rate and size. The
            // size reads 0xFFFF as -1 because it is signed.
            new Byte[] { 0x78, 0x56, 0x34, 0x12, 0xCD, 0xAB, 0x02, 0x01, 0x0A, 0x00, 0xFF, 0xFF }.CopyTo(this.log.ByteArrayDataLog, 28);
            Assert.Equal(0x12345678u, this.log.GetControllerVersionId());
            Assert.Equal(0xABCD, this.log.GetSetupCrcFromDataLog());
            Assert.Equal(0x0102, this.log.GetDataCountFromDataLog());
            Assert.Equal(10, this.log.GetSampleRateFromDataLog());
            Assert.Equal(-1, this.log.GetDataStructSizeFromDataLog());
        }

        [Fact]
        public void Crc16CcittFalseUsesSeedAndLength()
        {
            JalbevelCrc crc = new JalbevelCrc();
            Byte[] digits = Encoding.ASCII.GetBytes("1234567890");
            // Length 9 stops before the trailing '0', so only "123456789" is hashed; changing just
            // the seed moves the result from 0x29B1 to 0x31C3.
            Assert.Equal(0x29B1, crc.FastCrc16(0xffff, digits, 9));
            Assert.Equal(0x31C3, crc.FastCrc16(0, digits, 9));
        }

        [Fact]
        public void OnlyAChangedLogAsksToSaveAndYesSavesIt()
        {
            Assert.Empty(Answer(this.log.CheckForDataLogSave));
            this.log.ByteArrayDataLog[30] = 1;
            Assert.Equal(new[] { "Data log save." }, Answer(this.log.CheckForDataLogSave, false));
            // Answering No must neither save nor create the folder.
            Assert.False(Directory.Exists(this.folder));
            Assert.Equal(new[] { "Data log save.", "Save As" }, Answer(this.log.CheckForDataLogSave));
            Assert.True(File.Exists(Path.Combine(this.folder, "Untitled.vnx")));
            // After the save the log counts as unchanged, so no dialog appears.
            Assert.Empty(Answer(this.log.CheckForDataLogSave));
        }

        [Fact]
        public void SaveAsCreatesFolderAndWritesSetupThenDataLog()
        {
            Pattern(8, 1).CopyTo(this.log.ByteArraySetup, 0);
            Pattern(40, 100).CopyTo(this.log.ByteArrayDataLog, 0);
            Assert.Equal(new[] { "Save As" }, Answer(() => this.log.SaveDataLogFileAs(false)));
            Assert.Equal(Pattern(8, 1).Concat(Pattern(40, 100)), File.ReadAllBytes(Path.Combine(this.folder, "Untitled.vnx")));
            Answer(() => this.log.SaveDataLogFileAs(true));
            Assert.Single(Directory.GetFiles(this.folder, "Data *.vnx"));
        }

        [Fact]
        public void OpenAsksFirstThenReadsSetupAndDataLogAndParsesThem()
        {
            this.log.ByteArrayDataLog[30] = 1;
            Assert.Equal(new[] { "Data log save.", "Save As", "Open" }, Answer(this.log.LoadDataLogFromFile));
            // The single callback call must still see byte 30 set after the save and open.
            Assert.Equal(1, this.parsed.Single()[30]);

            File.WriteAllBytes(Path.Combine(this.folder, "Other.vnx"), Pattern(48, 1));
            Assert.Equal(new[] { "Open" }, Answer(this.log.LoadDataLogFromFile, true, "Other.vnx"));
            Assert.Equal("Other.vnx", this.log.Filename);
            Assert.Equal(Pattern(8, 1), this.log.ByteArraySetup);
            // The 48-byte file splits into its first 8 bytes (1 to 8) for setup and the next 40 (9
            // to 48) for the log.
            Assert.Equal(Pattern(40, 9), this.parsed.Last());
            Assert.Equal(this.log.CalcChecksum(), this.log.Checksum);

            File.WriteAllBytes(Path.Combine(this.folder, "Short.vnx"), Pattern(20, 200));
            // A 20-byte file is shorter than the 48 needed, so an error is shown and the name,
            // setup and parse count stay as before.
            Assert.Equal(new[] { "Open", "File I/O Error" }, Answer(this.log.LoadDataLogFromFile, true, "Short.vnx"));
            Assert.Equal("Other.vnx", this.log.Filename);
            Assert.Equal(Pattern(8, 1), this.log.ByteArraySetup);
            Assert.Equal(2, this.parsed.Count);
        }

        [Fact]
        public void FileErrorsAreShown()
        {
            // A file at the folder path makes both save and open end in the error dialog.
            File.WriteAllText(this.folder, "not a folder");
            Assert.Equal(new[] { "File I/O Error" }, Answer(() => this.log.SaveDataLogFileAs(false)));
            Assert.Equal(new[] { "File I/O Error" }, Answer(this.log.LoadDataLogFromFile));
        }
    }
}
