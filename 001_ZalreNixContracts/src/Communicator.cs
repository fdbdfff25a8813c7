using System;

namespace ZalreNix.Contracts
{
    /// <summary>
    /// A fatal exception signalizes that retrying the failed operation is futile.
    /// It should be handled by the caller with regard to the error code.
    /// </summary>
    public class FatalException : Exception
    {
        /// <summary>
        /// Callers branch on this code rather than on the message, because the message is only the
        /// enum name.
        /// </summary>
        public readonly FatalErrorCode ErrorCode;

        public FatalException(FatalErrorCode errorCode)
            : base(MessageForErrorCode(errorCode))
        {
            ErrorCode = errorCode;
        }

        public FatalException(FatalErrorCode errorCode, Exception innerException)
            : base(MessageForErrorCode(errorCode), innerException)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// The message is the enum member name, e.g. "AccessDenied", so renaming a member changes
        /// the message text.
        /// </summary>
        public static string MessageForErrorCode(FatalErrorCode errorCode)
        {
            return errorCode.ToString();
        }
    }

    /// <summary>
    /// Numbering starts at 1, so a default FatalErrorCode of 0 matches no member and can be told
    /// apart from a real code.
    /// </summary>
    public enum FatalErrorCode
    {
        /// <summary>
        /// The service url was entered by the user and was malformed.
        /// </summary>
        MalformedServiceURL = 1,

        /// <summary>
        /// The service on the specified url does not exist. 
        /// This may happen when the hostname specified by the user was not found in the DNS
        /// and therefore the error would be repeated in subsequent calls.
        /// </summary>
        ServiceDoesNotExist,

        /// <summary>
        /// The service is not compatible with the communicator - either the communicator is outdated
        /// and the service uses a newer unsupported protocol, or the service is outdated and does
        /// not support the current protocol.
        /// </summary>
        IncompatibleService,

        /// <summary>
        /// We are not granted permission to connect to the service.
        /// Basically any error during the CreateSession call might escalate into this state,
        /// because with the current version of the protocol any error in it means there is no session
        /// available for us.
        /// </summary>
        AccessDenied,

        /// <summary>
        /// Some unexpected result has been received from the service, indicating that the protocol
        /// server-side and client-side implementations might have missmatched versions or some
        /// unknown error occured.
        /// </summary>
        UnexpectedResponse,
    }

    /// <summary>
    /// Represents an error that happened in the Communicator that allows retrying an operation.
    /// Every error that can be solved by this means has its own exception type derived from 
    /// this class.
    /// </summary>
    public class CommunicatorException : Exception
    {
        public readonly CommunicatorErrorCode ErrorCode;

        /// <summary>
        /// Used for server error replies: the code is always ResponseError and the message is the
        /// server's own text.
        /// </summary>
        public CommunicatorException(string errorResponseMessage)
            : base(errorResponseMessage)
        {
            ErrorCode = CommunicatorErrorCode.ResponseError;
        }

        public CommunicatorException(CommunicatorErrorCode errorCode)
            : base(MessageForErrorCode(errorCode))
        {
            ErrorCode = errorCode;
        }

        public CommunicatorException(CommunicatorErrorCode errorCode, Exception innerException)
            : base(MessageForErrorCode(errorCode), innerException)
        {
            ErrorCode = errorCode;
        }

        public static string MessageForErrorCode(CommunicatorErrorCode errorCode)
        {
            return errorCode.ToString();
        }
    }

    /// <summary>
    /// Numbering starts at 1, so a default value of 0 is not a valid code.
    /// </summary>
    public enum CommunicatorErrorCode
    {
        /// <summary>
        /// Server cannot be reached - it may be down, or temporarily unreachable.
        /// </summary>
        ServerUnreachable = 1,

        /// <summary>
        /// When server is reachable, but does not respond in a certain period.
        /// </summary>
        OperationTimeout,

        /// <summary>
        /// Network connection has been closed.
        /// </summary>
        ConnectionClosed,

        /// <summary>
        /// An error response received from the server.
        /// The underlying implementation may treat some response errors as <see cref="FatalException"/>
        /// if it has knowledge of the response being unrecoverable.
        /// </summary>
        ResponseError,

        /// <summary>
        /// Temporary communicator internal state that prevents to communicate with the server.
        /// Retrying later might work.
        /// </summary>
        InternalError,
    }

    /// <summary>
    /// Callers should retry on CommunicatorException and stop on FatalException; both derive
    /// straight from Exception, so catching one never catches the other.
    /// </summary>
    public interface ICommunicator : IDisposable
    {
        /// <summary>
        /// Connects and prepares the session.
        /// </summary>
        /// <param name="connectionParams">Connection parameters read from the device responsible for the connection URL.</param>
        /// <exception cref="FatalException">Indicates there is a problem with the connection parameters or the device is incompatible.</exception>
        /// <exception cref="CommunicatorException">Temporary communication problem. Retrying later can fix it.</exception>
        IConnection EstablishConnection(ConnectionParameters connectionParams);
    }

    /// <summary>
    /// The members give no per-call exception contract; callers should expect the same two
    /// exception types as EstablishConnection.
    /// </summary>
    public interface IConnection
    {
        /// <summary>
        /// Returns basic information, but DOES NOT set the CurrentJobInfo item - that is in the Extended info.
        /// </summary>
        MachineInfo GetMachineBasicInfo();

        /// <summary>
        /// Returns extended (different procedure than basic) even with CurrentJobInfo.
        /// </summary>
        MachineInfo GetMachineExtendedInfo();

        /// <summary>
        /// Returns an IDMapping containing the current job's BRIRARIA-assigned guid and MatID.
        /// </summary>
        IdMapping GetCurrentJobIdMapping();


        /// <summary>
        /// Retrieves information about the completion state of the BRIRARIA job specified by the parameter.
        /// </summary>
        JobCompletionState GetJobCompletionState(string brirariaId);

        /// <summary>
        /// Retrieves information about the BRIRARIA job specified by the parameter (mostly parameters).
        /// </summary>
        JobLog GetJobLog(string brirariaId);

        /// <summary>
        /// Releases the connection on client side.
        /// </summary>
        void Close();
    }
}
