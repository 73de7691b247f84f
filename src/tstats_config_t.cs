using System;
using System.Runtime.InteropServices;

namespace JalvoNia
{
        /// <summary>
        /// Layout must match the native config struct exactly. The bools are marshaled as single
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct tstats_config_t
        {
            /// \~english
            /// Internal flag, don't touch!!!
            [MarshalAs(UnmanagedType.I1)]
            public bool internal_flag;

            /// \~english
            /// Flag enabling/disabling encryption of database (default: true)
            [MarshalAs(UnmanagedType.I1)]
            public bool database_encrypted;

            /// \~english
            /// Path to database file (`NULL` for default)
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string database_path;

            /// \~english
            /// Server URL (`NULL` for default)
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string server_url;

            /// \~english
            /// Max length of entries (use `0` to disable)
            public Int64 entries_max_length;

            /// \~english
            /// Max number of entries (use `0` to disable)
            public Int64 entries_max_count;

            /// \~english
            /// Max number of entries per session (use `0` to disable)
            public Int64 entries_max_count_per_session;

            /// <summary>
            /// Left at the native default, since the constructor does not override it.
            /// </summary>
            public Int64 upload_periodicity;

        }
}
