using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Tordadex.MsiEditor.FileOperations
{
    /// <summary>
    /// Writes a cabinet of files through the FCI functions of cabinet.dll. The file callbacks
    /// that FCI requires work on <see cref="FileStream"/>s kept in a table under integer handles.
    /// </summary>
    internal class CabinetBuilder
    {
        /// <summary>
        /// Compression type values that FCIAddFile takes.
        /// </summary>
        private const ushort TcompTypeNone = 0;
        private const ushort TcompTypeMszip = 1;
        /// <summary>
        /// The status type under which FCI reports a finished cabinet and asks for its size.
        /// </summary>
        private const uint StatusCabinet = 2;

        // Windows C runtime open flags that FCI passes to the open callback.
        private const int OWronly = 0x0001;
        private const int ORdwr = 0x0002;
        private const int OCreat = 0x0100;
        private const int OTrunc = 0x0200;
        private const int OExcl = 0x0400;

        // The file attributes a cabinet keeps: read-only, hidden, system, archive.
        private const FileAttributes CabinetAttributes = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive;

        /// <summary>
        /// Indexed by the ERF's Oper, so the order of these texts must follow FCI's error numbers.
        /// </summary>
        private static readonly string[] FciErrors =
        {
            "no error", "cannot open a source file", "cannot read a source file", "out of memory", "cannot create a temporary file",
            "unknown compression type", "cannot create the cabinet file", "aborted", "compression failed", "cabinet format limits exceeded",
        };

        /// <summary>
        /// Handles count up from 1, so they never equal the -1 that the open callbacks return on
        /// failure.
        /// </summary>
        private readonly Dictionary<int, FileStream> streams = new Dictionary<int, FileStream>();
        private int lastHandle;

        // The callbacks stay referenced by this instance while FCI may call them.
        private readonly FnFilePlaced filePlaced;
        /// <summary>
        /// FCI holds native pointers to these delegates. Keeping them in fields, together with
        /// GC.KeepAlive at the end of Build, stops the collector from freeing them while
        /// cabinet.dll can still call back.
        /// </summary>
        private readonly FnAlloc alloc;
        private readonly FnFree free;
        private readonly FnOpen open;
        private readonly FnReadWrite read;
        private readonly FnReadWrite write;
        private readonly FnClose close;
        private readonly FnSeek seek;
        private readonly FnDelete delete;
        private readonly FnGetTempFile getTempFile;
        private readonly FnGetNextCabinet getNextCabinet;
        private readonly FnStatus status;
        private readonly FnGetOpenInfo getOpenInfo;

        private CabinetBuilder()
        {
            // Returning 0 lets FCI go on after each file is placed.
            this.filePlaced = (pccab, file, size, continuation, pv) => 0;
            this.alloc = this.Alloc;
            // Frees with the same allocator that Alloc uses.
            this.free = Marshal.FreeHGlobal;
            this.open = this.Open;
            this.read = this.Read;
            this.write = this.Write;
            this.close = this.Close;
            this.seek = this.Seek;
            this.delete = this.Delete;
            this.getTempFile = this.GetTempFile;
            // Returning false refuses a next cabinet. The size limits of int.MaxValue in Build
            // keep everything in one cabinet.
            this.getNextCabinet = (pccab, previousSize, pv) => false;
            // For a finished cabinet, cb2 is the size FCI proposes, and returning it accepts that
            // size. Returning 0 for any other status lets FCI continue.
            this.status = (typeStatus, cb1, cb2, pv) => typeStatus == StatusCabinet ? (int)cb2 : 0;
            this.getOpenInfo = this.GetOpenInfo;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int FnFilePlaced(IntPtr pccab, string file, int size, bool continuation, IntPtr pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr FnAlloc(uint size);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void FnFree(IntPtr memory);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate IntPtr FnOpen(string file, int flags, int mode, ref int err, IntPtr pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint FnReadWrite(IntPtr hf, IntPtr memory, uint size, ref int err, IntPtr pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FnClose(IntPtr hf, ref int err, IntPtr pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FnSeek(IntPtr hf, int distance, int origin, ref int err, IntPtr pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int FnDelete(string file, ref int err, IntPtr pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool FnGetTempFile(IntPtr tempName, int size, IntPtr pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool FnGetNextCabinet(IntPtr pccab, uint previousSize, IntPtr pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FnStatus(uint typeStatus, uint cb1, uint cb2, IntPtr pv);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate IntPtr FnGetOpenInfo(string name, out ushort date, out ushort time, out ushort attributes, ref int err, IntPtr pv);

        /// <summary>
        /// Writes the cabinet <paramref name="cabinetPath"/> holding <paramref name="files"/>: each
        /// pair is a source file path and the file's name in the cabinet (its File table key).
        /// MSZIP compression when <paramref name="compress"/> is set, none otherwise.
        /// </summary>
        public static void Create(string cabinetPath, IList<KeyValuePair<string, string>> files, bool compress)
        {
            // A full path is needed because Build splits it into the cabinet's name and its
            // folder.
            new CabinetBuilder().Build(Path.GetFullPath(cabinetPath), files, compress ? TcompTypeMszip : TcompTypeNone);
        }

        [DllImport("cabinet.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern IntPtr FCICreate(
            IntPtr perf, FnFilePlaced pfnfcifp, FnAlloc pfna, FnFree pfnf, FnOpen pfnopen, FnReadWrite pfnread, FnReadWrite pfnwrite,
            FnClose pfnclose, FnSeek pfnseek, FnDelete pfndelete, FnGetTempFile pfnfcigtf, ref Ccab pccab, IntPtr pv);

        [DllImport("cabinet.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern bool FCIAddFile(
            IntPtr hfci, string pszSourceFile, string pszFileName, bool fExecute, FnGetNextCabinet pfnfcignc, FnStatus pfnfcis,
            FnGetOpenInfo pfnfcigoi, ushort typeCompress);

        [DllImport("cabinet.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern bool FCIFlushCabinet(IntPtr hfci, bool fGetNextCab, FnGetNextCabinet pfnfcignc, FnStatus pfnfcis);

        [DllImport("cabinet.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern bool FCIDestroy(IntPtr hfci);

        /// <summary>
        /// Only the low word of the HResult goes back to FCI. For an HResult made from a Win32
        /// error, that word is the system error code.
        /// </summary>
        private static int ErrorCode(Exception exception)
        {
            return exception.HResult & 0xFFFF;
        }

        private void Build(string cabinetPath, IList<KeyValuePair<string, string>> files, ushort typeCompress)
        {
            // The size and folder limits are set to the largest value so that FCI never starts a
            // second cabinet or folder. CabPath ends with a separator because FCI joins CabPath
            // and Cab directly.
            var ccab = new Ccab
            {
                Cb = int.MaxValue,
                CbFolderThresh = int.MaxValue,
                Disk = string.Empty,
                Cab = Path.GetFileName(cabinetPath),
                CabPath = Path.GetDirectoryName(cabinetPath) + Path.DirectorySeparatorChar,
            };

            // FCI writes into the ERF for as long as the context lives: it must not move.
            IntPtr erf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Erf)));
            IntPtr hfci = IntPtr.Zero;
            try
            {
                // The ERF starts zeroed, so Failure reads only what FCI wrote into it.
                Marshal.StructureToPtr(default(Erf), erf, false);
                hfci = FCICreate(
                    erf, this.filePlaced, this.alloc, this.free, this.open, this.read, this.write, this.close, this.seek, this.delete,
                    this.getTempFile, ref ccab, IntPtr.Zero);
                if (hfci == IntPtr.Zero)
                {
                    throw Failure("FCICreate", cabinetPath, erf);
                }

                foreach (KeyValuePair<string, string> file in files)
                {
                    // The key is the source path and the value is the name in the cabinet. False
                    // means no file is marked to run on extraction.
                    if (!FCIAddFile(hfci, file.Key, file.Value, false, this.getNextCabinet, this.status, this.getOpenInfo, typeCompress))
                    {
                        throw Failure("FCIAddFile", file.Key, erf);
                    }
                }

                // False for fGetNextCab: this flush closes the only cabinet.
                if (!FCIFlushCabinet(hfci, false, this.getNextCabinet, this.status))
                {
                    throw Failure("FCIFlushCabinet", cabinetPath, erf);
                }
            }
            finally
            {
                // FCIDestroy may still close and delete its temporary files through the callbacks,
                // so it runs before the stream table is emptied. Streams still open after a
                // failure are then disposed here.
                if (hfci != IntPtr.Zero)
                {
                    FCIDestroy(hfci);
                }

                foreach (FileStream stream in this.streams.Values)
                {
                    stream.Dispose();
                }

                this.streams.Clear();
                Marshal.FreeHGlobal(erf);
                GC.KeepAlive(this);
            }
        }

        private static IOException Failure(string function, string path, IntPtr erf)
        {
            var error = (Erf)Marshal.PtrToStructure(erf, typeof(Erf));
            // An Oper outside the table gives "unknown error" rather than an index fault.
            string text = error.Oper >= 0 && error.Oper < FciErrors.Length ? FciErrors[error.Oper] : "unknown error";
            return new IOException(string.Format(
                "{0} failed for '{1}': FCI error {2} ({3}), system error {4}.", function, path, error.Oper, text, error.Type));
        }

        private IntPtr Alloc(uint size)
        {
            try
            {
                // Returning zero tells FCI the allocation failed, instead of letting the exception
                // cross into native code.
                return Marshal.AllocHGlobal((int)size);
            }
            catch (OutOfMemoryException)
            {
                return IntPtr.Zero;
            }
        }

        private IntPtr AddStream(FileStream stream)
        {
            this.lastHandle++;
            this.streams.Add(this.lastHandle, stream);
            return new IntPtr(this.lastHandle);
        }

        private IntPtr Open(string file, int flags, int mode, ref int err, IntPtr pv)
        {
            // Maps C runtime open flags to a FileMode. Without O_CREAT the mode is Open; with
            // O_EXCL it is CreateNew; with O_TRUNC it is Create; with O_CREAT alone it is
            // OpenOrCreate. For example, 0x0302 (O_RDWR|O_CREAT|O_TRUNC) gives Create with
            // ReadWrite.
            FileMode fileMode = (flags & OCreat) == 0 ? FileMode.Open
                : (flags & OExcl) != 0 ? FileMode.CreateNew
                : (flags & OTrunc) != 0 ? FileMode.Create
                : FileMode.OpenOrCreate;
            // O_RDWR wins over O_WRONLY. With neither set the access is Read, since O_RDONLY is 0.
            FileAccess access = (flags & ORdwr) != 0 ? FileAccess.ReadWrite : (flags & OWronly) != 0 ? FileAccess.Write : FileAccess.Read;
            try
            {
                return this.AddStream(new FileStream(file, fileMode, access, FileShare.Read));
            }
            catch (Exception exception)
            {
                err = ErrorCode(exception);
                // -1 is the failed handle that FCI checks for.
                return new IntPtr(-1);
            }
        }

        /// <summary>
        /// Opens a source file for FCI and reports its time stamp in MS-DOS format. Attributes go
        /// back in the same call.
        /// </summary>
        private IntPtr GetOpenInfo(string name, out ushort date, out ushort time, out ushort attributes, ref int err, IntPtr pv)
        {
            date = 0;
            time = 0;
            attributes = 0;
            try
            {
                var info = new FileInfo(name);
                FileStream stream = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
                DateTime written = info.LastWriteTime;
                // The date holds years since 1980 in bits 9-15, the month in bits 5-8 and the day
                // in bits 0-4.
                date = (ushort)(((written.Year - 1980) << 9) | (written.Month << 5) | written.Day);
                // Seconds are stored halved, so 14:30:47 gives (14<<11)|(30<<5)|23 = 29655, and
                // odd seconds round down.
                time = (ushort)((written.Hour << 11) | (written.Minute << 5) | (written.Second / 2));
                // Only read-only, hidden, system and archive are kept. Their values all fit in a
                // ushort.
                attributes = (ushort)(info.Attributes & CabinetAttributes);
                return this.AddStream(stream);
            }
            catch (Exception exception)
            {
                err = ErrorCode(exception);
                return new IntPtr(-1);
            }
        }

        private uint Read(IntPtr hf, IntPtr memory, uint size, ref int err, IntPtr pv)
        {
            try
            {
                var buffer = new byte[size];
                int count = this.streams[hf.ToInt32()].Read(buffer, 0, buffer.Length);
                // Copies only the bytes actually read. A count of 0 marks end of file for FCI.
                Marshal.Copy(buffer, 0, memory, count);
                return (uint)count;
            }
            catch (Exception exception)
            {
                err = ErrorCode(exception);
                // uint.MaxValue is the C runtime's -1, meaning failure.
                return uint.MaxValue;
            }
        }

        private uint Write(IntPtr hf, IntPtr memory, uint size, ref int err, IntPtr pv)
        {
            try
            {
                var buffer = new byte[size];
                Marshal.Copy(memory, buffer, 0, buffer.Length);
                this.streams[hf.ToInt32()].Write(buffer, 0, buffer.Length);
                // A successful write reports the whole request as written.
                return size;
            }
            catch (Exception exception)
            {
                err = ErrorCode(exception);
                return uint.MaxValue;
            }
        }

        private int Close(IntPtr hf, ref int err, IntPtr pv)
        {
            try
            {
                FileStream stream = this.streams[hf.ToInt32()];
                // Removing the handle keeps the cleanup in Build from disposing this stream a
                // second time.
                this.streams.Remove(hf.ToInt32());
                stream.Dispose();
                return 0;
            }
            catch (Exception exception)
            {
                err = ErrorCode(exception);
                return -1;
            }
        }

        private int Seek(IntPtr hf, int distance, int origin, ref int err, IntPtr pv)
        {
            try
            {
                // SeekOrigin's Begin, Current and End are 0, 1 and 2, the same values as SEEK_SET,
                // SEEK_CUR and SEEK_END.
                return (int)this.streams[hf.ToInt32()].Seek(distance, (SeekOrigin)origin);
            }
            catch (Exception exception)
            {
                err = ErrorCode(exception);
                return -1;
            }
        }

        private int Delete(string file, ref int err, IntPtr pv)
        {
            try
            {
                File.Delete(file);
                return 0;
            }
            catch (Exception exception)
            {
                err = ErrorCode(exception);
                return -1;
            }
        }

        private bool GetTempFile(IntPtr tempName, int size, IntPtr pv)
        {
            // The name is NUL-terminated and ANSI-encoded to match the callbacks' CharSet. The
            // file itself is created later, when FCI opens it through Open.
            byte[] name = Encoding.Default.GetBytes(Path.Combine(Path.GetTempPath(), "cab" + Guid.NewGuid().ToString("N") + ".tmp") + "\0");
            // Refuses rather than overrun FCI's buffer. The size includes the terminator.
            if (name.Length > size)
            {
                return false;
            }

            Marshal.Copy(name, 0, tempName, name.Length);
            return true;
        }

        /// <summary>
        /// FCI's ERF: the error of the last failed call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Erf
        {
            /// <summary>
            /// The field order follows the native ERF, so Marshal.PtrToStructure reads the right
            /// values.
            /// </summary>
            public int Oper;
            public int Type;
            public int Error;
        }

        /// <summary>
        /// FCI's CCAB: where and how the cabinet is written.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct Ccab
        {
            /// <summary>
            /// The field order and the 256-character buffers follow the native CCAB layout, so
            /// neither may change.
            /// </summary>
            public uint Cb;
            public uint CbFolderThresh;
            public uint CbReserveCFHeader;
            public uint CbReserveCFFolder;
            public uint CbReserveCFData;
            public int ICab;
            public int IDisk;
            public int FailOnIncompressible;
            public ushort SetId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Disk;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Cab;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string CabPath;
        }
    }
}
