namespace JalvoNia
{
        /// \~english
        /// \brief Error codes.
        public enum tstats_result_t
        {
            /// Success.
            /// The operation succeeded.
            OK = 0, // Already defined as TOBII_API_RESULT_OK in tobii_types.h

            /// Unknown internal error.
            INTERNAL_ERROR = 1,

            /// Connecting to device failed.
            CONNECTION_FAILED = 2,

            /// Request timed out.
            TIMED_OUT = 3,

            /// Operation failed due to memory allocation problems.
            ALLOCATION_FAILED = 4,

            /// A buffer were too small for the operation at hand. The operation has been aborted.
            /// \note Additional information on the buffer required size is given in an out parameter.
            TSTATS_RESULT_INSUFFICIENT_BUFFER = 5,

            /// Supplied parameter does not fulfill the requirements. The operation has been aborted.
            INVALID_PARAMETER = 6,

            /// Operation failed.
            OPERATION_FAILED = 7,
            
            /// API callback is in the process of executing. Threads can be halted on sdk-blocking function calls.
            CALLBACK_IN_PROGRESS = 8
        }
}
