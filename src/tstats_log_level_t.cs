namespace JalvoNia
{
        /// \~english
        /// \brief Log levels.
        public enum tstats_log_level_t
        {
            /// Used for unrecoverable errors.
            ERROR = 0,

            /// Failures that can be recovered.
            WARN = 1,

            /// Informal messages indicating milestone progress.
            INFO = 2,

            /// Debug info.
            DEBUG = 3,

            /// Extensive trace information.
            TRACE = 4
        };
}
