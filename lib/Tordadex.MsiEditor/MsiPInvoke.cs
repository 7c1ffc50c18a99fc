/*
 * Declares the msi.dll and user32 entry points the editor calls, with the return codes and flag
 * values passed to them, and helpers over them. The msi.dll calls return a Win32 error code and
 * hand back uint handles, mostly through out parameters. Check turns a non-zero code into an
 * MsiException, and Close releases a handle but skips 0. GetString and ReadStream read a record
 * field into managed text or bytes, sizing the buffer from what msi.dll reports.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Tordadex.MsiEditor.Exceptions;

namespace Tordadex.MsiEditor
{
    /// <summary>
    /// The native calls of the core: Windows Installer's msi.dll (the W entry points) and the one
    /// user32 call that brings a window of the program to the front.
    /// </summary>
    public static class MsiPInvoke
    {
        /// <summary>
        /// The installer's external user interface handler: context, message type, message.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        internal delegate int InstallUiHandler(IntPtr context, uint messageType, string message);

        /// <summary>
        /// Check treats any value other than this as a failure.
        /// </summary>
        internal const uint ErrorSuccess = 0;
        /// <summary>
        /// MsiRecordGetStringW returns this when the buffer is too small, and GetString then
        /// retries with the reported size.
        /// </summary>
        internal const uint ErrorMoreData = 234;
        internal const uint ErrorNoData = 232;
        internal const uint ErrorFunctionFailed = 1627;
        internal const uint ErrorFileInvalid = 1006;

        /// <summary>
        /// These are passed as the szPersist pointer of MsiOpenDatabaseW: they are predefined
        /// modes, not pointers to a path.
        /// </summary>
        internal static readonly IntPtr MsiDbOpenReadOnly = IntPtr.Zero;
        internal static readonly IntPtr MsiDbOpenTransact = new IntPtr(1);

        /// <summary>
        /// These are the values for the eColumnInfo argument of MsiViewGetColumnInfo, which returns
        /// a record of column names or of column type definitions.
        /// </summary>
        internal const int MsiColInfoNames = 0;
        internal const int MsiColInfoTypes = 1;

        // Summary information property types.
        internal const uint VtI2 = 2;
        internal const uint VtI4 = 3;
        internal const uint VtLpstr = 30;
        internal const uint VtFiletime = 64;

        /// <summary>
        /// Brings the window with this handle to the front; fAltTab marks the switch as one made by
        /// Alt+Tab.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        /// <summary>
        /// The handle returned in phDatabase must be released with MsiCloseHandle, as must the
        /// view, record and summary handles below.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiOpenDatabaseW(string szDatabasePath, IntPtr szPersist, out uint phDatabase);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiCloseHandle(uint hAny);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiDatabaseOpenViewW(uint hDatabase, string szQuery, out uint phView);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiViewExecute(uint hView, uint hRecord);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiViewFetch(uint hView, out uint phRecord);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiViewClose(uint hView);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiViewGetColumnInfo(uint hView, int eColumnInfo, out uint phRecord);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiDatabaseGetPrimaryKeysW(uint hDatabase, string szTableName, out uint phRecord);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiDatabaseCommit(uint hDatabase);

        /// <summary>
        /// Returns the record handle directly, or 0 when no record can be created. Fields are
        /// numbered from 1, and field 0 is the format field.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiCreateRecord(uint cParams);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiRecordSetInteger(uint hRecord, uint iField, int iValue);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiRecordSetStringW(uint hRecord, uint iField, string szValue);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiRecordSetStreamW(uint hRecord, uint iField, string szFilePath);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiRecordGetFieldCount(uint hRecord);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern bool MsiRecordIsNull(uint hRecord, uint iField);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern int MsiRecordGetInteger(uint hRecord, uint iField);

        /// <summary>
        /// pcchValueBuf goes in as the buffer's capacity in characters and comes back as the text's
        /// length, not counting the terminating null.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiRecordGetStringW(uint hRecord, uint iField, StringBuilder szValueBuf, ref uint pcchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiRecordReadStream(uint hRecord, uint iField, byte[] szDataBuf, ref uint pcbDataBuf);

        /// <summary>
        /// For a stream field this is its size in bytes, which ReadStream uses to size its buffer.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiRecordDataSize(uint hRecord, uint iField);

        /// <summary>
        /// A uiUpdateCount of 0 opens the summary information read-only, and a larger count allows
        /// that many property updates before MsiSummaryInfoPersist.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiGetSummaryInformationW(uint hDatabase, string szDatabasePath, uint uiUpdateCount, out uint phSummaryInfo);

        /// <summary>
        /// pftValue receives a FILETIME as a 64-bit value when the property type is VtFiletime. The
        /// text buffer follows the same length rule as MsiRecordGetStringW.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiSummaryInfoGetPropertyW(uint hSummaryInfo, uint uiProperty, out uint puiDataType, out int piValue, ref long pftValue, StringBuilder szValueBuf, ref uint pcchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiSummaryInfoSetPropertyW(uint hSummaryInfo, uint uiProperty, uint uiDataType, int iValue, ref long pftValue, string szValue);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiSummaryInfoPersist(uint hSummaryInfo);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiDatabaseApplyTransformW(uint hDatabase, string szTransformFile, int iErrorConditions);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiDatabaseGenerateTransformW(uint hDatabase, uint hDatabaseReference, string szTransformFile, int iReserved1, int iReserved2);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiCreateTransformSummaryInfoW(uint hDatabase, uint hDatabaseReference, string szTransformFile, int iErrorConditions, int iValidation);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiDatabaseMergeW(uint hDatabase, uint hDatabaseMerge, string szTableName);

        /// <summary>
        /// The version and language of a file's version resource; ERROR_FILE_INVALID for a file
        /// without one.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiGetFileVersionW(string szFilePath, StringBuilder lpVersionBuf, ref uint pcchVersionBuf, StringBuilder lpLangBuf, ref uint pcchLangBuf);

        /// <summary>
        /// The 128-bit hash of a file that the MsiFileHash table keeps.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiGetFileHashW(string szFilePath, uint dwOptions, ref MsiFileHashInfo pHash);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiOpenPackageW(string szPackagePath, out uint hProduct);

        /// <summary>
        /// Returns the handler that was set before. Native code keeps only a function pointer, so
        /// the caller must hold a reference to the delegate while it is set, or the delegate can be
        /// collected.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern InstallUiHandler MsiSetExternalUIW(InstallUiHandler puiHandler, uint dwMessageFilter, IntPtr pvContext);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern uint MsiDoActionW(uint hInstall, string szAction);

        /// <summary>
        /// MSIFILEHASHINFO: its own size (20) and the four parts of the hash.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct MsiFileHashInfo
        {
            /// <summary>
            /// This must be set to the size of the structure before MsiGetFileHashW is called: 20
            /// bytes for these five 4-byte fields.
            /// </summary>
            public uint dwFileHashInfoSize;
            public int dwData0;
            public int dwData1;
            public int dwData2;
            public int dwData3;
        }

        /// <summary>
        /// Throws an <see cref="MsiException"/> naming the call when msi.dll answers an error.
        /// </summary>
        internal static void Check(uint result, string call)
        {
            if (result != ErrorSuccess)
            {
                // Example: a result of 1627 from MsiRecordGetString gives the message
                // "MsiRecordGetString failed with error 1627."
                throw new MsiException(string.Format("{0} failed with error {1}.", call, result));
            }
        }

        internal static void Close(uint handle)
        {
            // 0 stands for no handle, so a handle that was never opened can be passed here and no
            // native call is made.
            if (handle != 0)
            {
                MsiCloseHandle(handle);
            }
        }

        /// <summary>
        /// A record field as text, grown to the length msi.dll asks for.
        /// </summary>
        internal static string GetString(uint record, uint field)
        {
            // The first try uses 256 characters, and longer text takes a second call.
            uint size = 256;
            var buffer = new StringBuilder((int)size);
            uint result = MsiRecordGetStringW(record, field, buffer, ref size);
            if (result == ErrorMoreData)
            {
                // On ERROR_MORE_DATA, size holds the text's length without the terminating null,
                // so one is added for it. For example, a text of 300 characters gets a buffer of
                // 301.
                size++;
                buffer = new StringBuilder((int)size);
                result = MsiRecordGetStringW(record, field, buffer, ref size);
            }

            Check(result, "MsiRecordGetString");
            return buffer.ToString();
        }

        /// <summary>
        /// The whole stream of a record field.
        /// </summary>
        internal static byte[] ReadStream(uint record, uint field)
        {
            uint size = MsiRecordDataSize(record, field);
            var data = new byte[size];
            uint read = size;
            // A field of size 0 gives an empty array and no read call is made.
            if (size > 0)
            {
                // read goes in as the buffer size and comes back as the number of bytes read.
                Check(MsiRecordReadStream(record, field, data, ref read), "MsiRecordReadStream");
            }

            return data;
        }
    }
}
