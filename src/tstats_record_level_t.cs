namespace JalvoNia
{
        /// \~english
        /// \brief Event types.
        /// \ingroup Record
        public enum tstats_record_level_t
        {
            /// Event type NONE.
            NONE = 0,

            /// Event type GENERALSTATS.
            GENERALSTATS = 1000,

            /// Event type TOBIIUSAGE.
            TOBIIUSAGE = 2000,

            /// Event type DESKTOPINTERACTION.
            DESKTOPINTERACTION = 3000,

            /// Event type USERCONTENT.
            USERCONTENT = 4000,

            /// Event type BIOMETRIC.
            BIOMETRIC = 5000,

            /// Event type ALL.
            ALL = 65000
        }
}
