/*
 * Holds a setup buffer and a data-log buffer and saves them to, or loads them from, a binary file
 * through Windows Forms dialogs. ValraNexHeader fixes the byte offsets of a header layout and
 * derives the log buffer size from two memory addresses, and ValraNex allocates its buffers from
 * that header and a setup header when it is constructed. A CRC-16 of the log buffer is stored
 * after construction, after each save and after each load; CheckForDataLogSave compares a fresh
 * CRC against it to decide whether to offer a save before a load overwrites the buffers. Files
 * hold the setup bytes followed directly by the log bytes and are read back in that order, after
 * which the caller's parse delegate receives the log buffer.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Jalbevel_Setup_Data;
using Jalbevel_Crc;

namespace ValraNex
{
    public class ValraNexHeader
    {
       /// <summary>
       /// Byte offsets of the header fields: the id fills bytes 0 to 19, the start address bytes 20
       /// to 23, the end address bytes 24 to 27, and data begins at 28.
       /// </summary>
       private const Int32 offsetStringId = 0;
       private const Int32 offsetMemoryStartAddress = 20;        
       private const Int32 offsetMemoryEndAddress = 24;
       private const Int32 offsetDataStart = 28;

       /// <summary>
       /// The id field's length equals the start address offset, so this buffer is always 20 bytes.
       /// </summary>
       private Byte[] stringId = new Byte[offsetMemoryStartAddress];
       private UInt32 memoryStartAddress;
       private UInt32 memoryEndAddress;

       /// <summary>
       /// The id is encoded with the system default encoding, then zero-padded or truncated to 20
       /// bytes, so a 5-byte id gets 15 trailing zeros and a 30-byte id keeps only its first 20
       /// bytes.
       /// </summary>
       public ValraNexHeader(String id, UInt32 memStart, UInt32 memEnd)
       {
            Byte[] myByteArray = System.Text.Encoding.Default.GetBytes(id);
       
            //Resize array to the size of the id field
            Array.Resize(ref myByteArray, offsetMemoryStartAddress);

            //Copy to byte array
            Array.Copy(myByteArray, 0, this.stringId, 0, offsetMemoryStartAddress);

            this.memoryStartAddress = memStart;
            this.memoryEndAddress = memEnd;
       }

       public Byte[] StringId
        {
            get { return stringId; }
        }

       public Int32 OffsetStringId
        {
            get { return offsetStringId; }
        }

       public UInt32 MemoryStartAddress
        {
            get { return memoryStartAddress; }
        }

       public Int32 OffsetMemoryStartAddress
        {
            get { return offsetMemoryStartAddress; }
        }

       public UInt32 MemoryEndAddress
        {
            get { return memoryEndAddress; }
        }

       public Int32 OffsetMemoryEndAddress
        {
            get { return offsetMemoryEndAddress; }
        }

       public Int32 OffsetDataStart
        {
            get { return offsetDataStart; }
        }

       /// <summary>
       /// Size is the plain difference of the two addresses, so start 0x1000 and end 0x1800 give
       /// 0x800, that is 2048 bytes; the arithmetic is unsigned.
       /// </summary>
       public UInt32 GetDataLogArraySize()
        {
            return this.memoryEndAddress - this.memoryStartAddress;
        }
    }

    public class ValraNex
    {
        /// <summary>
        /// Called with the log buffer after a file has been loaded into it.
        /// </summary>
        public delegate void parseDataLogDelegate(Byte[] arr);

        private JalbevelSetupHeader setupHeader;
        private Byte[] byteArraySetup;
        private ValraNexHeader dataLogHeader;
        private Byte[] byteArrayDataLog;
        /// <summary>
        /// Allocated at the same size as the log buffer.
        /// </summary>
        private Byte[] byteTempArrayDataLog;

        private JalbevelCrc crcCalc = new JalbevelCrc();
        private String stringFilename;
        private String stringFilenameExstension;
        private String pathDataLog;

        private UInt32 dataLogSize;
        
        /// <summary>
        /// CRC of the log buffer at the last construction, save or load, used as the baseline for
        /// detecting unsaved changes.
        /// </summary>
        private UInt16 dataChecksum;
        /// <summary>
        /// Kept as a field so the catch blocks in the save and load methods can close whatever
        /// stream was opened.
        /// </summary>
        private Stream myStream;
        private parseDataLogDelegate parseDataLog;

        public ValraNex(
            JalbevelSetupHeader sHeader,
            ValraNexHeader dHeader,
            String path,
            String fileExstension,
            parseDataLogDelegate pdl
            )
        {
            this.setupHeader = sHeader;
            this.dataLogHeader = dHeader;
            this.pathDataLog = path;
            this.stringFilenameExstension = fileExstension;
            // Default name offered in the dialogs until a load replaces it with the loaded file's
            // name.
            this.stringFilename = "Untitled." + this.stringFilenameExstension;
            this.dataLogSize = this.dataLogHeader.GetDataLogArraySize();

            // The setup buffer is sized by its own header, while both log buffers use the size
            // derived from the addresses.
            this.byteArraySetup = new Byte[this.setupHeader.GetSetupArraySize()];
            this.byteArrayDataLog = new Byte[this.dataLogSize];            
            this.byteTempArrayDataLog = new Byte[this.dataLogSize];
            this.parseDataLog = pdl;
            
            // Taken over the freshly allocated all-zero buffer, so a new instance reports no
            // unsaved changes until the log bytes change.
            InitializeChecksum();
        }

        public String Filename
        {
            get { return this.stringFilename; }
        }

        public Byte[] ByteArraySetup
        {
            get { return this.byteArraySetup; }
        }

        public Byte[] ByteArrayDataLog
        {
            get { return this.byteArrayDataLog; }
        }

        public Byte[] ByteTempArrayDataLog
        {
            get { return this.byteTempArrayDataLog; }
        }

        public ValraNexHeader DataLogHeader
        {
            get { return this.dataLogHeader; }
        }

        public UInt32 DataLogSize
        {
            get { return this.dataLogSize; }
        }

        public UInt16 Checksum
        {
            get { return dataChecksum; }
        }

        public parseDataLogDelegate ParseDataLog
        {
            get { return this.parseDataLog; }
        }

        /// <summary>
        /// Returns true in every case, so the no-data branch in SaveDataLogFileAs is never taken.
        /// </summary>
        public Boolean GetDataValid()
        {
            Boolean result;

            result = true;
            return result;
        }        

        public UInt32 GetControllerVersionId()
        {            
            // BitConverter reads in machine byte order; this reads bytes 28 to 31, and a log
            // buffer shorter than 32 bytes makes the call throw.
            return BitConverter.ToUInt32(this.byteArrayDataLog, this.dataLogHeader.OffsetDataStart);
        }

        public UInt16 GetSetupCrcFromDataLog()
        {
            // The setup CRC follows the 4-byte version id, at bytes 32 and 33.
            return BitConverter.ToUInt16(this.byteArrayDataLog, this.dataLogHeader.OffsetDataStart + 4);
        }

        public Int16 GetDataCountFromDataLog()
        {
            // Data count sits at bytes 34 and 35.
            return BitConverter.ToInt16(this.byteArrayDataLog, this.dataLogHeader.OffsetDataStart + 6);
        }

        public Int16 GetSampleRateFromDataLog()
        {
            // Sample rate sits at bytes 36 and 37.
            return BitConverter.ToInt16(this.byteArrayDataLog, this.dataLogHeader.OffsetDataStart + 8);
        }

        public Int16 GetDataStructSizeFromDataLog()
        {
            // Structure size sits at bytes 38 and 39, so every getter here needs a log buffer of
            // at least 40 bytes.
            return BitConverter.ToInt16(this.byteArrayDataLog, this.dataLogHeader.OffsetDataStart + 10);
        }

        /// <summary>
        /// Same seed and range as InitializeChecksum, but returns the CRC without storing it, so it
        /// can be compared against the baseline.
        /// </summary>
        public UInt16 CalcChecksum()
        {
            return this.crcCalc.FastCrc16(0xffff, this.byteArrayDataLog, this.byteArrayDataLog.Length);
        }

        public void InitializeChecksum()
        {            
            this.dataChecksum = this.crcCalc.FastCrc16(0xffff, this.byteArrayDataLog, this.byteArrayDataLog.Length);
        }

        public void SaveDataLogFileAs(Boolean saveWithDateTime)
        {
            try
            {               
                if (GetDataValid() == false)
                {
                    String message = "No valid Data to Save!\r\n\r\nYou must download a Data Log from the controller or\r\nOpen a previously saved Data Log file before saving.";
                    System.Windows.Forms.MessageBox.Show(message, "Error...", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }

                System.Windows.Forms.SaveFileDialog myFileDialog = new System.Windows.Forms.SaveFileDialog();
                
                String dataLogPath = this.pathDataLog;
                
                // Ensures the folder exists before it is used as the dialog's starting directory.
                if (!System.IO.Directory.Exists(dataLogPath))
                {
                    // Create data log directory
                    System.IO.Directory.CreateDirectory(dataLogPath);
                }

                String strFilter;
                // Description and pattern pairs separated by bars; an extension of dat gives
                // "(*.dat)|*.dat|All files (*.*)|*.*".
                strFilter = "(*." + this.stringFilenameExstension + ")|*." + this.stringFilenameExstension + "|All files (*.*)|*.*";

                if (saveWithDateTime == true)
                {
                    DateTime myDateTime = DateTime.Now;
                    // The full date and time pattern contains colons, which Windows file names
                    // cannot hold, so they are replaced with hyphens.
                    String myTime = myDateTime.ToString("F");
                    myTime = myTime.Replace(':', '-');
                    myFileDialog.FileName = "Data " + myTime;
                }
                else
                {
                    // Either the last loaded file name or the default untitled name.
                    myFileDialog.FileName = Filename;
                }
                
                myFileDialog.InitialDirectory = dataLogPath;
                myFileDialog.Filter = strFilter;
                myFileDialog.FilterIndex = 1;
                myFileDialog.RestoreDirectory = true;
                myFileDialog.AddExtension = true;
                // With AddExtension set, a name typed without an extension gets this one appended.
                myFileDialog.DefaultExt = this.stringFilenameExstension;
                

                if (myFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // BinaryWriter.Write of a byte array writes the raw bytes with no length
                    // prefix, so the file is exactly setup plus log bytes, which is what the load
                    // method expects.
                    if ((myStream = myFileDialog.OpenFile()) != null)
                    {
                        // Binary Writer to write the raw bytes
                        BinaryWriter writer = new BinaryWriter(myStream);

                        // Write setup file information first
                        writer.Write(this.byteArraySetup);

                        // Write data log information 
                        writer.Write(this.byteArrayDataLog);

                        myStream.Close();
                        
                        //our file is now saved, intialize our checksum
                        InitializeChecksum();
                    }
                }
            }

            catch
            {
                // Every exception in the save path, including directory creation failure, ends
                // here with a single message and is not rethrown.
                if (myStream != null)
                {
                    myStream.Close();
                }
                System.Windows.Forms.MessageBox.Show("Error Saving File", "File I/O Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        public void LoadDataLogFromFile()
        {
            try
            {
                // Runs first so changed log data can be saved before this load overwrites the
                // buffers; a Yes opens the save dialog before the open dialog appears.
                CheckForDataLogSave();

                System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog();
                
                String dataLogPath = this.pathDataLog;
                
                if (!System.IO.Directory.Exists(dataLogPath))
                {
                    // Create data log directory
                    System.IO.Directory.CreateDirectory(dataLogPath);
                }

                String strFilter;
                strFilter = "(*." + this.stringFilenameExstension + ")|*." + this.stringFilenameExstension + "|All files (*.*)|*.*";               

                fileDialog.InitialDirectory = dataLogPath;
                fileDialog.Filter = strFilter;
                fileDialog.FilterIndex = 1;
                fileDialog.RestoreDirectory = true;

                //Open to folder's most recently used file.
                fileDialog.FileName = this.stringFilename;

                if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if ((myStream = fileDialog.OpenFile()) != null)
                    {
                        // Create a new reader based on the stream
                        BinaryReader reader = new BinaryReader(myStream);
                        
                        //A file too short to fill both buffers is not a data log
                        if (myStream.Length < this.byteArraySetup.Length + this.byteArrayDataLog.Length)
                        {
                            // Thrown into the catch below, which closes the stream and reports the
                            // error; no bytes have been read yet, so both buffers keep their
                            // contents. If the setup size were 64 and the log size 2048, a file
                            // needs at least 2112 bytes, and any longer file is accepted with the
                            // extra bytes ignored.
                            throw new EndOfStreamException();
                        }
                        
                        //First read Setup file
                        reader.Read(this.byteArraySetup, 0, this.byteArraySetup.Length);

                        //Next read data log file
                        reader.Read(this.byteArrayDataLog, 0, this.byteArrayDataLog.Length);
                        
                        
                        // Bytes are read in the same order the save method writes them.
                        myStream.Close();

                        //open our file, store as filename, initialize checksum
                        this.stringFilename = fileDialog.FileName;
                        // Only the name part is kept, so it can be offered again as the default in
                        // later open and save dialogs.
                        this.stringFilename = Path.GetFileName(this.stringFilename);

                        // The baseline is taken from the bytes just read, before the parser runs;
                        // an exception from the parser lands in the catch below even though the
                        // buffers are already loaded.
                        InitializeChecksum();

                        //call our parser
                        ParseDataLog(this.byteArrayDataLog);
                    }
                }
            }

            catch
            {
                // Shows the same message whether the dialog, the length check, the read or the
                // parser failed.
                if (myStream != null)
                {
                    myStream.Close();
                }
                System.Windows.Forms.MessageBox.Show("Error Opening File", "File I/O Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        public void CheckForDataLogSave()
        {
            //Check for save
            if (CalcChecksum() != Checksum)
            {
                // Reached only when the log buffer's CRC differs from the baseline; the setup
                // buffer is not covered by this check, and answering No leaves the data unsaved.
                DialogResult saveMessage = System.Windows.Forms.MessageBox.Show("Save active data log to file? (Data that is currently being viewed)", "Data log save.", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (saveMessage == DialogResult.Yes)
                {
                    SaveDataLogFileAs(false);
                }
            }
        }
    }
}
