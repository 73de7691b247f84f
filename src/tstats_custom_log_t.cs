/*
 * Sequential struct that hands tstats_api_create a log callback and an opaque context pointer by
 * reference.
 */
using System;
using System.Runtime.InteropServices;

namespace JalvoNia
{
        [StructLayout(LayoutKind.Sequential)]
        public struct tstats_custom_log_t
        {
            public Interop.tstats_log_func_t log_func;
            public IntPtr log_context;
        };
}
