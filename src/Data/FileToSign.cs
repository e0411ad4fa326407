/*
 * Holds the content of a signing request. FileToSign wraps one attached file: it computes an
 * uppercase hex SHA-1 of the bytes and writes a temporary copy, from which an icon and a thumbnail
 * are made. DataToSign takes base64 text or raw bytes, strips carriage returns and parses "name:
 * value" lines into PreviewItems for display, while Data keeps the bytes that are actually signed.
 * When the input starts with a fixed prefix, the base64 payload after the file marker becomes
 * Data, and the preview instead shows that payload's size and checksum. Files are attached with
 * AppendFile, and their temporary copies are removed with RemoveTempFiles.
 */
using GARDELIX.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GARDELIX.Data {
    public class FileToSign {
        public string                   FileName { get; }
        public string                   SHA1 { get; }
        public byte[]                   FileData { get; }
        public int                      FileSize {
            get {
                return FileData?.Length ?? -1;
            }
        }
        public string                   Error { get; set; }
        public byte[]                   Signature { get; set; }
        public string                   TempFileName { get; }
        public string                   Icon { get; }
        /// <summary>
        /// Settable because it may be null after construction; DataToSign.AllThumbsReady reports
        /// false while any file's Thumbnail is null.
        /// </summary>
        public string                   Thumbnail { get; set; }
        public string                   Id { get; set; }
        public FileToSign(string strFileName, MemoryStream stream, string Id = null) {            
            // MemoryStream.ToArray copies the whole content regardless of Position, so the caller
            // need not rewind the stream.
            this.FileData = stream.ToArray();
            this.FileName = strFileName;
            SHA1Managed sha1 = new SHA1Managed();
            // Produces uppercase hex without separators: bytes 0xAB 0x01 become "AB-01" and then
            // "AB01". GetTempFileNameByHash compares against exactly this form.
            this.SHA1 = BitConverter.ToString(sha1.ComputeHash(this.FileData)).Replace("-", "");
            try {
                string tempName = Path.GetTempFileName();
                // The copy keeps the source extension, so a temp name like tmp1A.tmp with
                // "report.pdf" gives tmp1A.tmp.pdf.
                this.TempFileName = tempName + Path.GetExtension(strFileName);
                // the empty file that reserved the name goes; without an extension it is written anew
                File.Delete(tempName);
                File.WriteAllBytes(this.TempFileName, this.FileData);
                this.Icon = Icons.GetPNGDataForFile(this.TempFileName);
                this.Thumbnail = Icons.GetPNGThumbnailForFile(this.TempFileName);
            } catch (Exception ex) {
                // Failures are only logged and the object is still created. Icon and Thumbnail
                // then stay null, and TempFileName stays null if the name could not be obtained.
                Shared.Log(ex.ToString());
            }
            // Normalised so Id is never null after construction.
            this.Id = Id ?? "";
        }
        internal void Delete() {
            // File.Delete throws on a null path, which happens when temp-file creation failed.
            // RemoveTempFiles catches such exceptions per file.
            File.Delete(this.TempFileName);
        }
    }
    /// <summary>
    /// One signing request: Data is what gets signed, PreviewItems is what the user sees, and
    /// FilesToSign holds attached files.
    /// </summary>
    public class DataToSign {
        /// <summary>
        /// Stays null when the constructor received null; otherwise it is assigned once at the end
        /// of ParseData.
        /// </summary>
        byte[]              bRealDataToSign;
        public string        BatchID { get; set; }
        public string        ContextID { get; set; }
        public int           BatchCount { get; set; }
        public string        KeyId { get; set; }
        public byte[]        Signature { get; set; }
        public string        Error { get; set; }        
        public byte[]        Data {
            get {
                return bRealDataToSign;
            }
        }        
        public string       ContextId { get; set; }        
        public string       SubmitUrl { get; set; }
        public string       CancelUrl { get; set; }
        public string       PutUrl { get; set; }
        public string       GetUrl { get; set; }        
        public bool         ShowSignDialog { get; set; }        
        public DateTime     Deadline { get; set; }
        /// <summary>
        /// An empty array counts as no data. True only when there is also no attached file.
        /// </summary>
        public bool         Empty {
            get {
                return (this.Data == null || this.Data.Length == 0) && this.FilesToSign.Count == 0;
            }
        }
        public bool         HasContent {
            get {
                return this.Data != null && this.Data.Length > 0;
            }
        }
        public bool         HasFiles { get { 
                return FilesToSign.Count > 0;
            } 
        }
        /// <summary>
        /// Also true when no files are attached.
        /// </summary>
        public bool         AllThumbsReady {
            get {
                foreach (FileToSign fileToSign in FilesToSign) {
                    if (fileToSign.Thumbnail == null) {
                        return false;
                    }
                }
                return true;
            }
        }
        /// <summary>
        /// Linear search: with duplicate content the first file added wins, and null is returned
        /// when nothing matches.
        /// </summary>
        public string GetTempFileNameByHash(string hash) {
            foreach (FileToSign fileToSign in this.FilesToSign) {
                if (fileToSign.SHA1 == hash) {
                    return fileToSign.TempFileName;
                }
            }
            return null;
        }
        public List<KeyValuePair<string, string>>
                            PreviewItems {
            get;
        } = new List<KeyValuePair<string, string>>();

        public List<FileToSign>
                            FilesToSign { get; } = new List<FileToSign>();

        /// <summary>
        /// This static initialiser can use strFilePrefix declared below it because that is a
        /// compile-time constant.
        /// </summary>
        static byte[] bFilePrefix = Convert.FromBase64String(strFilePrefix);
        const string strFilePrefix = "0KLQuNC/INC00L7QutGD0LzQtdC90YLQsDog0KTQsNC50LsK";
        byte[] bFileMarker = Encoding.ASCII.GetBytes(strFileMarker);
        const string strFileMarker = "\n__FILE__: ";
        /// <summary>
        /// Convert.FromBase64String throws FormatException on malformed text. Null input leaves
        /// Data null and PreviewItems empty.
        /// </summary>
        public DataToSign(string base64EncodedData, string batchID = null, int batchCount=1) {
            this.BatchID = batchID;
            this.BatchCount = batchCount;
            if (base64EncodedData != null) {
                byte[] data = Convert.FromBase64String(base64EncodedData);
                ParseData(data);
            }
        }
        public DataToSign(byte[] rawData, string batchID = null, int batchCount = 1) {            
            this.BatchID = batchID;
            this.BatchCount= batchCount;
            if (rawData != null) {                
                ParseData(rawData);
            }            
        }
        public void AppendFile(string strFileName, MemoryStream sFileData, string Id = null) {
            this.FilesToSign.Add(new FileToSign(strFileName, sFileData, Id));
        }
        public void RemoveTempFiles() {
            foreach (var fileToSign in FilesToSign) {
                try {
                    fileToSign.Delete();
                } catch {
                }
            }
        }
        void ParseData(byte[] data) {
            // Carriage returns are removed only from the parsing copy, so CRLF and LF input split
            // into the same lines.
            byte[] strippedData = Array.FindAll(data, b => b != 0x0D);
            byte[] realDataToSign = null;
            // The prefix must sit at offset 0 of the stripped bytes; then the text after the file
            // marker is taken as the base64 body of a file.
            if (GARDELIX.CryptoProviders.Common.KPMatch.indexOf(strippedData, bFilePrefix) == 0) {
                int indexOfMarker = GARDELIX.CryptoProviders.Common.KPMatch.indexOf(strippedData, bFileMarker);
                // The base64 text runs from just past the 11-byte marker to the end of the buffer.
                // For example, a marker at offset 40 means the text starts at 51.
                var serializedRealDataToSign = Encoding.ASCII.GetString(strippedData, indexOfMarker + strFileMarker.Length, strippedData.Length - indexOfMarker - strFileMarker.Length);
                realDataToSign = Convert.FromBase64String(serializedRealDataToSign);
                SHA1Managed sha1 = new SHA1Managed();
                var sSHA1 = BitConverter.ToString(sha1.ComputeHash(realDataToSign)).Replace("-", "");
                var sFinalData = string.Format("\nРазмер файла: {0} байт\nКонтрольная сумма: {1}", 
                    realDataToSign.Length, sSHA1);
                byte[] sFinalDataBytes = Encoding.UTF8.GetBytes(sFinalData);
                // The buffer is cut at the marker and two summary lines are written in its place,
                // so the base64 text never reaches PreviewItems. Their leading newline makes each
                // one start a field of its own.
                Array.Resize(ref strippedData, indexOfMarker + sFinalDataBytes.Length);                
                Array.Copy(sFinalDataBytes, 0, strippedData, indexOfMarker, sFinalDataBytes.Length);
            }
            // parse fields
            int cur = 0;
            int end = strippedData.Length;
            string name = "";
            StringBuilder value = new StringBuilder();
            string line = "";
            while (cur < end) {
                int eol = Array.IndexOf(strippedData, (byte)0x0A, cur);
                if (eol > -1) {
                    line = Encoding.UTF8.GetString(strippedData, cur, eol - cur);
                    cur = eol + 1;
                } else {
                    line = Encoding.UTF8.GetString(strippedData, cur, end - cur);
                    cur = end;
                }
                // Continuation text is trimmed and joined with a newline: "Note: a" followed by "
                // b" gives the value " a\nb". If no field is open, the text is gathered but
                // dropped when the next field starts.
                if (line.Length == 0 || line.Substring(0,1) == " ") {
                    // it's continuation line
                    value.Append('\n').Append(line.Trim());
                } else {
                    // it's another field
                    if (name.Length > 0) {
                        // A field is stored only when the next field begins or input ends, so all
                        // of its continuation lines are included.
                        PreviewItems.Add(new KeyValuePair<string, string>(name, value.ToString()));
                    }
                    // The name ends at the first colon, so values may contain colons. The value
                    // keeps the space that follows the colon.
                    eol = line.IndexOf(':');
                    if (eol > -1) {
                        name = line.Substring(0, eol);
                        value = new StringBuilder(line.Substring(eol + 1));
                    } else {
                        name = ""; // invalid line ignored
                    }
                }
            }
            // Flushes the last open field, which no following line committed.
            if (name.Length > 0) {
                PreviewItems.Add(new KeyValuePair<string, string>(name, value.ToString()));
            }
            // Without the prefix, Data is the original input, so carriage returns removed for
            // parsing are still part of what gets signed.
            bRealDataToSign = realDataToSign == null ? data : realDataToSign;
        }
    }
}
