/*
 * Keeps secret bytes in unmanaged memory, XORed with a block of random pad bytes of the same size,
 * so the plain bytes exist only while a method runs. Each method that touches the contents follows
 * one pattern: Unmask, work on the plain bytes, then Mask again in a finally block so the buffer
 * is masked again even when an exception escapes. Storage grows in 256-byte steps through Expand,
 * which also replaces the pad, and each block is overwritten with random bytes before it is freed.
 * One static generator serves all instances.
 */
using GARDELIX.Forms;
using S = GARDELIX.S;

using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography;
using static GARDELIX.CryptoProviders.Common.Utils;

namespace GARDELIX.Passwords
{
    public class MaskedBuffer: IDisposable
    {
        private IntPtr data = IntPtr.Zero; //защищаемые данные
        private int dataLength = 0; //длина защищаемых данных
        private int dataSize = PAD_SIZE; //размер массива под данные
        private IntPtr pad = IntPtr.Zero; //случайные биты
        private static readonly int PAD_SIZE = 256;
        private bool disposed;

        private static RandomNumberGenerator rng = RandomNumberGenerator.Create ();

        // заполняет случайными байтами выделенную память; при завершении процесса, когда
        // генератор уже финализирован, - нулями
        private static void FillRandom(IntPtr where, int size)
        {
            Byte[] randoms = new Byte[size];
            try { rng.GetBytes (randoms); } catch (CryptographicException) { }
            for (int i = 0; i < size; i++) {
                Marshal.WriteByte (where, i, randoms [i]);
            }
        }

        public bool IsTrivial()
        {
            var sha256 = new SHA256Managed ();
            byte[] buf = Encoding.UTF8.GetBytes (this.CopyText ());
            // The password is matched by its SHA-256 digest as rendered by ByteArrayToString, so
            // TRIVIAL_PASSWORDS entries must be in that same hex form.
            string buf_hashed_hex = ByteArrayToString (sha256.ComputeHash (buf));
            var rand = new Random ();
            // Once the hash is taken, the UTF-8 copy of the password is overwritten with
            // pseudo-random bytes; the lookup uses only the digest.
            rand.NextBytes (buf);
            return S.LIST.TRIVIAL_PASSWORDS.Contains (buf_hashed_hex);
        }

        /// <summary>
        /// The XOR runs over the whole dataSize, not just dataLength. Applying it twice restores
        /// the original bytes, which is why Unmask only calls it. An unpaired call leaves the
        /// buffer in the opposite state and spoils every later read.
        /// </summary>
        public void Mask()
        {
            for (int i = 0; i < dataSize; i++) {
                Marshal.WriteByte (data, i, (Byte)(Marshal.ReadByte (data, i) ^ Marshal.ReadByte (pad, i)));
            }
        }

        public void Unmask()
        {
            Mask ();
        }

        /// <summary>
        /// Precondition: the buffer must be unmasked. The plain bytes are copied into a fresh
        /// random block and a new pad replaces the old one, and the caller's later Mask uses that
        /// new pad.
        /// </summary>
        private void Expand(int len)
        {
            // Example: dataLength 250 and len 10 need 260 bytes, and (260 + 255) / 256 = 2 gives
            // newSize 512. When the bytes already fit, nothing changes.
            if (dataLength + len > dataSize) {
                //дополняем длину требуемого блока до кратного PAD_SIZE
                int newSize = ((dataLength + len + PAD_SIZE - 1) / PAD_SIZE) * PAD_SIZE;

                //выделяем паддинг случайных байтов
                IntPtr newData = Marshal.AllocHGlobal (newSize);
                FillRandom (newData, newSize);

                //копируем содержимое в настоящий буфер
                for (int i = 0; i < dataLength; i++) {
                    Marshal.WriteByte (newData, i, Marshal.ReadByte (data, i));
                }

                //затираем старый блок случайными байтами
                FillRandom (data, dataSize);
                Marshal.FreeHGlobal (data);

                IntPtr newPad = Marshal.AllocHGlobal (newSize);
                FillRandom (newPad, newSize);
                FillRandom (pad, dataSize);
                Marshal.FreeHGlobal (pad);
                pad = newPad;

                //заменяем на новый блок памяти
                data = newData;
                dataSize = newSize;
            }
        }

        public void Append(byte b)
        {
            Unmask ();
            try {
                Expand (1);
                Marshal.WriteByte (data, dataLength, b);
                dataLength++;
            } finally {
                Mask ();
            }
        }

        public void Append(MaskedBuffer other, int MaxLength)
        {
            Unmask ();
            try {
                other.Unmask ();
                try {
                    // Copies the smaller of MaxLength and other's length. For example, other holds
                    // 10 bytes: MaxLength 4 copies 4, and MaxLength 20 copies 10.
                    int copylen = (MaxLength > other.dataLength) ? other.dataLength : MaxLength;
                    Expand (copylen);

                    //копируем содержимое
                    for (int i = 0; i < copylen; i++) {
                        Marshal.WriteByte (data, dataLength, Marshal.ReadByte (other.data, i));
                        dataLength++;
                    }
                } finally {
                    other.Mask ();
                }
            } finally {
                Mask ();
            }
        }

        /// <summary>
        /// Data and pad each start as one 256-byte block filled with random bytes, so even the
        /// unused bytes are random.
        /// </summary>
        public MaskedBuffer()
        {
            pad = Marshal.AllocHGlobal (dataSize);
            data = Marshal.AllocHGlobal (dataSize);
            FillRandom (pad, PAD_SIZE);
            FillRandom (data, PAD_SIZE);
        }

        /// <summary>
        /// Reads a zero-terminated byte string and does not store the terminator. Expand(1) runs
        /// before each read, so there is always room at index dataLength. Example: bytes 'a', 'b',
        /// 0 give dataLength 2.
        /// </summary>
        public MaskedBuffer(IntPtr buf)
            : this()
        {
            Unmask ();
            try {
                int i = 0;
                while (true) {
                    Expand (1);
                    Byte b = Marshal.ReadByte (buf, i);
                    if (b == 0)
                        break;
                    Marshal.WriteByte (data, dataLength, b);
                    i++;
                    dataLength++;
                }
            } finally {
                Mask ();
            }
        }

        public MaskedBuffer(IntPtr buf, int len)
            : this()
        {
            Unmask ();
            try {
                Expand (len);

                for (int i = 0; i < len; i++) {
                    Marshal.WriteByte (data, dataLength + i, Marshal.ReadByte (buf, i));
                }
                dataLength += len;
            } finally {
                Mask ();
            }
        }

        public void Dispose()
        {
            Dispose (true);
        }

        /// <summary>
        /// Both blocks are overwritten with random bytes, freed, and their pointers nulled. The
        /// disposed flag makes any repeat call do nothing, including the one from the finalizer.
        /// The disposing argument is not consulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed) {
                FillRandom (pad, dataSize);  
                Marshal.FreeHGlobal (pad);

                FillRandom (data, dataSize);  
                Marshal.FreeHGlobal (data);

                pad = IntPtr.Zero;
                data = IntPtr.Zero;

                disposed = true;
            }
        }

        ~MaskedBuffer()
        {
            Dispose (false);
        }

        // Obliterates count bytes from the end.
        // If count equals to zero, all bytes of input data are dropped.
        public void Remove(int count = 0)
        {
            if (count > dataLength)
                throw new Exception ("invalid data length");

            if (count == 0)
                count = dataLength;

            // Example: with dataLength 5, Remove(2) overwrites bytes 3 and 4 with random values
            // and leaves dataLength 3, while Remove() clears all 5. A negative count passes every
            // check and changes nothing.
            if (count > 0) {
                Unmask ();
                try {
                    var randoms = new byte[count];
                    rng.GetBytes (randoms);
                    for (int i = 0; i < count; i++) {
                        Marshal.WriteByte (data, dataLength - count + i, randoms [i]);
                    }
                    dataLength -= count;
                } finally {
                    Mask ();
                }
            }
        }

        public bool isEmpty
        {
            get {
                return dataLength == 0;
            }
        }

        /// <summary>
        /// A null argument or a length mismatch returns false without unmasking. A byte mismatch
        /// returns from inside the loop, and both finally blocks still mask the two buffers again.
        /// </summary>
        public bool Compare(MaskedBuffer other)
        {
            if ((other == null) || (dataLength != other.dataLength))
                return false;

            Unmask ();
            try {
                other.Unmask ();
                try {
                    for (int i = 0; i < dataLength; i++) {
                        if (Marshal.ReadByte (data, i) != Marshal.ReadByte (other.data, i)) {
                            return false;
                        }
                    }
                } finally {
                    other.Mask ();
                }
            } finally {
                Mask ();
            }

            return true;
        }

        /// <summary>
        /// The copy is built from this buffer's plain bytes and gets its own random pad, so the two
        /// share no memory.
        /// </summary>
        public MaskedBuffer Copy()
        {
            MaskedBuffer other = null;
            Unmask ();
            try {
                other = new MaskedBuffer (data, dataLength);
            } finally {
                Mask ();
            }
            return other;
        }

        /// <summary>
        /// Each byte becomes one char with the same value (0–255), so only single-byte text comes
        /// back intact. A multi-byte UTF-8 sequence turns into several chars.
        /// </summary>
        public string CopyText()
        {
            //unsafe plain view!!!
            StringBuilder sb = new StringBuilder ();
            Unmask ();
            try {
                for (int i = 0; i < dataLength; i++) {
                    sb.Append ((char)Marshal.ReadByte (data, i));
                }
            } finally {
                Mask ();
            }
            return sb.ToString ();
        }

        /// <summary>
        /// Writes min(destSize, dataLength) bytes and adds no terminator, so the caller needs
        /// Length() to know how much is valid.
        /// </summary>
        public void CopyTo(IntPtr dest, int destSize)
        {
            Unmask ();
            try {
                for (int i = 0; i < Math.Min (destSize, dataLength); i++) {
                    Marshal.WriteByte (dest, i, Marshal.ReadByte (data, i));
                }
            } finally {
                Mask ();
            }
        }

        public int Length()
        {
            return dataLength;
        }

        /// <summary>
        /// Returns null when the clipboard cannot be opened or holds no CF_TEXT. The text is copied
        /// as a zero-terminated string, and then, while the memory is still locked, the copied
        /// bytes in the clipboard's own memory are overwritten with random bytes; the terminator
        /// stays.
        /// </summary>
        public static MaskedBuffer CaptureClipboard()
        {
            IntPtr hText = IntPtr.Zero;
            MaskedBuffer buf = null;

            if (WindowsAPI.OpenClipboard (IntPtr.Zero)) {
                if (WindowsAPI.IsClipboardFormatAvailable (WindowsAPI.CF_TEXT)) {
                    hText = WindowsAPI.GetClipboardData (WindowsAPI.CF_TEXT);
                    if (hText != IntPtr.Zero) {
                        IntPtr text = WindowsAPI.GlobalLock (hText);
                        buf = new MaskedBuffer (text);
                        FillRandom (text, buf.dataLength);
                        WindowsAPI.GlobalUnlock (hText);
                    }
                }
                WindowsAPI.CloseClipboard ();
            }

            return buf;
        }

        public static void Destroy(IntPtr pointer, int size)
        {
            FillRandom (pointer, size);
            Marshal.FreeHGlobal (pointer);
        }
    }
}
