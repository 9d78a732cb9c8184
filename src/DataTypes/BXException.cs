/*
 * Turns negative SDK return codes into exceptions that carry both the raw number and a readable
 * message. CheckError is the single gate every native call goes through: zero and positive codes
 * are returned unchanged, and negative ones are thrown. Messages come from a private decorator
 * table built once from the ExceptionCause values. A code missing from the table still produces an
 * exception, marked as an unknown error but keeping its original number.
 */
using System;
using System.Collections.Generic;

namespace RenneMex.DataTypes
{
    /// <summary>
    /// Represents any exception raised by the SDK
    /// </summary>
    public class BXException : ApplicationException
    {

        /// <summary>
        /// Represents the reason why an BXException was thrown
        /// </summary>
        public enum ExceptionCause
        {
            /// <summary>
            /// Zero is success and every failure is negative, which is exactly the sign CheckError
            /// tests.
            /// </summary>
            SUCCESS = 0,
            INTERNAL_ERROR = -1,
            INVALID_ARGUMENT = -2,
            ALREADY_STARTED = -3,
            NOT_STARTED = -4,
            TIMEOUT = -5,
            UNSUPPORTED_OPERATION = -6,
            UNSUPPORTED_FORMAT = -7,
            INVALID_TEMPLATE = -8,
            ERROR_NOT_LICENSED = -9,
            INVALID_LICENSE = -10,
            INSUFFICIENT_MEMORY = -11,
            ERROR_FILE_OPEN = -12,
            INVALID_READER_NAME = -13,
            NESTED_CALL = -14,
            IMAGE_CONVERTER_SAME_FORMAT = -15,
            IMAGE_CONVERTER_INVALID_FORMAT = -16,
            BX_IMAGE_CONVERTER_FAIL = -17,
            BX_EXTRACT_FAIL = -18,
            /// <summary>
            /// Mapped like the others, with the same text, Unknown Error, that every unmapped code
            /// also receives.
            /// </summary>
            Unknown = -999
        }

        /// <summary>
        /// Decorator for this code; for an unmapped code it is a fresh instance that still carries
        /// the original number.
        /// </summary>
        private ExceptionCauseDecorator errorCause;
        private Int32 errorNumber;

        /// <summary>
        /// Both internal constructors resolve a decorator and pass the number on, and the private
        /// one builds the message; for example -5 gives "Time out on synchronous capture (Error
        /// #-5)".
        /// </summary>
        internal BXException(Int32 errorNumber) : this(ExceptionCauseDecorator.getByErrorNumber(errorNumber), errorNumber)
        {
        }

        internal BXException(ExceptionCause cause) : this(ExceptionCauseDecorator.getByErrorNumber((Int32)cause), (Int32)cause)
        {
        }

        private BXException(ExceptionCauseDecorator cause, Int32 errorNumber) : base(cause.GetMessage() + " (Error #" + errorNumber + ")")
        {
            errorCause = cause;
            this.errorNumber = errorNumber;
        }

        /// <summary>
        /// Gets the error number
        /// </summary>
        public Int32 GetErrorNumber()
        {
            // Returns the number exactly as the SDK reported it, including codes that
            // ExceptionCause does not name.
            return errorNumber;
        }

        /// <summary>
        /// Gets the error cause
        /// </summary>
        public ExceptionCause GetErrorCause()
        {
            // Casts the stored number back to the enum, so a code outside the table, such as -42,
            // comes back as an unnamed ExceptionCause value rather than Unknown; GetErrorNumber
            // gives the raw code.
            return (ExceptionCause)errorCause.GetErrorNumber();
        }

        internal static Int32 CheckError(Int32 errorNumber)
        {
            // Only negative values count as errors: 0 or 3 pass through to the caller, while -9
            // throws with the not-licensed message.
            if (errorNumber < 0)
            {
                throw new BXException(errorNumber);
            }
            return errorNumber;
        }

        /// <summary>
        /// Pairs each error number with its message; instances are never changed after
        /// construction, and the static constructor fills the shared table once, before first use.
        /// </summary>
        private class ExceptionCauseDecorator
        {

            /// <summary>
            /// Keyed by the numeric enum value; Add throws on a repeated key, so every enum member
            /// needs a distinct number.
            /// </summary>
            private static Dictionary<Int32, ExceptionCauseDecorator> causeByNumber;
            private Int32 errorNumber;
            private string errorMessage;

            static ExceptionCauseDecorator()
            {
                causeByNumber = new Dictionary<Int32, ExceptionCauseDecorator>();

                // Walks every declared cause. Unknown is handled before the switch, and each
                // remaining member needs its own case there, otherwise it is left out of the table
                // and falls back to the unknown-error path.
                foreach (ExceptionCause c in Enum.GetValues(typeof(ExceptionCause)))
                {
                    if (c == ExceptionCause.Unknown)
                    {
                        causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "Unknown Error"));
                        continue;
                    }

                    switch (c)
                    {
                        case ExceptionCause.SUCCESS:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "Success"));
                            break;
                        case ExceptionCause.INTERNAL_ERROR:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "Operation failed due to an internal error"));
                            break;
                        case ExceptionCause.INVALID_ARGUMENT:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "An invalid argument was supplied"));
                            break;
                        case ExceptionCause.ALREADY_STARTED:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "The SDK was initialized twice"));
                            break;
                        case ExceptionCause.NOT_STARTED:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "The SDK was not initialized"));
                            break;
                        case ExceptionCause.TIMEOUT:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "Time out on synchronous capture"));
                            break;
                        case ExceptionCause.UNSUPPORTED_OPERATION:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "Operation not supported"));
                            break;
                        case ExceptionCause.UNSUPPORTED_FORMAT:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "Invalid template format"));
                            break;
                        case ExceptionCause.INVALID_TEMPLATE:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "The supplied template is invalid or corrupted"));
                            break;
                        case ExceptionCause.ERROR_NOT_LICENSED:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "The SDK was not licensed yet"));
                            break;
                        case ExceptionCause.INVALID_LICENSE:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "An invalid Key was supplied"));
                            break;
                        case ExceptionCause.INSUFFICIENT_MEMORY:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "Insufficient memory"));
                            break;
                        case ExceptionCause.ERROR_FILE_OPEN:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "The file could not be open. This may be due a wrong name or permissions"));
                            break;
                        case ExceptionCause.INVALID_READER_NAME:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "An invalid reader ID was supplied"));
                            break;
                        case ExceptionCause.NESTED_CALL:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "Methods called on the same thread"));
                            break;
                        case ExceptionCause.IMAGE_CONVERTER_SAME_FORMAT:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "The image to be converted and the output image are on the same format"));
                            break;
                        case ExceptionCause.IMAGE_CONVERTER_INVALID_FORMAT:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "An invalid image format was supplied"));
                            break;
                        case ExceptionCause.BX_IMAGE_CONVERTER_FAIL:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "Internal error while converting image"));
                            break;
                        case ExceptionCause.BX_EXTRACT_FAIL:
                            causeByNumber.Add((Int32)c, new ExceptionCauseDecorator((Int32)c, "Failed to extract features. The supplied image may have a low quality"));
                            break;
                    }
                }

            }

            public static ExceptionCauseDecorator getByErrorNumber(Int32 errorNumber)
            {
                // An unmapped number gets a new decorator instead of the shared Unknown entry, so
                // the caller's original number is kept in both the message and the exception.
                if (!causeByNumber.ContainsKey(errorNumber))
                {
                    return new ExceptionCauseDecorator(errorNumber, "Unknown Error");
                }
                ExceptionCauseDecorator value;
                // The key was checked just above, so TryGetValue always finds it here.
                causeByNumber.TryGetValue(errorNumber, out value);
                return value;
            }

            private ExceptionCauseDecorator(Int32 errorNumber, string errorMessage)
            {
                this.errorNumber = errorNumber;
                this.errorMessage = errorMessage;
            }

            public Int32 GetErrorNumber()
            {
                return errorNumber;
            }

            public string GetMessage()
            {
                return errorMessage;
            }
        }
    }
}
