/*
 * Declares Cdecl P/Invoke entry points into the native jalvonia library. As UsageStatistics uses
 * them, a config is filled with defaults and an api handle is created from it. A context is then
 * created from that api and passed to the record, upload and flag calls, and the context is
 * destroyed before the api. Most calls report outcomes as tstats_result_t codes rather than
 * exceptions.
 */
using System;
using System.Runtime.InteropServices;


namespace JalvoNia
{
    public class Interop
    {
        /// <summary>
        /// The runtime resolves this bare name to the platform's usual file name, such as
        /// jalvonia.dll on Windows or libjalvonia on other systems.
        /// </summary>
        public const string dll = "jalvonia";


        /// <summary>
        /// Fills config with the library defaults. UsageStatistics then overrides only
        /// database_encrypted and database_path before calling tstats_api_create.
        /// </summary>
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_config_get_default")]
        public static extern void tstats_config_get_default(out tstats_config_t config);

        /// <summary>
        /// custom_log carries the log callback delegate, which must stay reachable for as long as
        /// native code may call it. UsageStatistics keeps the struct in a field for this.
        /// </summary>
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_api_create")]
        public static extern tstats_result_t tstats_api_create(out IntPtr api,
            ref tstats_custom_log_t custom_log,
            ref tstats_config_t config);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_api_destroy")]
        public static extern tstats_result_t tstats_api_destroy(IntPtr api);

        /// <summary>
        /// Needs an api handle from tstats_api_create. UsageStatistics keeps the returned context
        /// and passes it to each later per-context call.
        /// </summary>
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_context_create")]
        public static extern tstats_result_t tstats_context_create(
            out IntPtr context,
            IntPtr api,
            string app_name,
            string app_version);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_context_destroy")]
        public static extern tstats_result_t tstats_context_destroy(IntPtr context);

        /// <summary>
        /// unix_timestamp is in milliseconds, as UsageStatistics passes ToUnixTimeMilliseconds().
        /// For example, one second after the epoch gives 1000.
        /// </summary>
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_record_with_specified_time")]
        public static extern tstats_result_t tstats_record_with_specified_time(
            IntPtr context,
            long unix_timestamp,
            string key,
            string arguments);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_record")]
        public static extern tstats_result_t tstats_record(
            IntPtr context,
            string key,
            string arguments);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_upload")]
        public static extern tstats_result_t tstats_upload(IntPtr context);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_get_allow_record")]
        public static extern tstats_result_t tstats_get_allow_record(IntPtr context, out bool allow_record);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_set_allow_record")]
        public static extern tstats_result_t tstats_set_allow_record(IntPtr context, bool allow_record);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_get_allow_upload")]
        public static extern tstats_result_t tstats_get_allow_upload(IntPtr context, out bool allow_upload);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_set_allow_upload")]
        public static extern tstats_result_t tstats_set_allow_upload(IntPtr context, bool allow_upload);

        /// <summary>
        /// UsageStatistics passes id.Length, which is the count of UTF-16 chars in the managed
        /// string.
        /// </summary>
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_set_tracker_id")]
        public static extern tstats_result_t tstats_set_tracker_id(
            IntPtr context,
            string tracker_id, int tracker_id_length);

        /// <summary>
        /// Returns a plain count instead of a result code. UsageStatistics calls it only on
        /// Windows.
        /// </summary>
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "platform_get_display_count")]
        public static extern int platform_get_display_count();

        /// <summary>
        /// This pair takes no context or api handle, so it does not depend on any instance's
        /// handles.
        /// </summary>
        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_set_allow_statistics")]
        public static extern tstats_result_t tstats_set_allow_statistics(bool allow_statistics,
            string api_key);

        [DllImport(dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tstats_get_allow_statistics")]
        public static extern tstats_result_t tstats_get_allow_statistics(out bool allow_statistics);

        /// <summary>
        /// UsageStatistics.OnLog matches this signature and maps each level to an ILogger method.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void tstats_log_func_t(IntPtr log_context, tstats_log_level_t level,
            String text);
    }
}
