/*
 * Turns one WCF query-service client into the transport for any number of Connection objects.
 * EstablishConnection checks the parameters and returns a Connection that points back here. Each
 * of its requests returns through ExecuteRequest, which sends it with the connection's host, port
 * and database and checks the status code. Every service call goes through InvokeService, which
 * turns WCF and timeout failures into FatalException or CommunicatorException. A non-zero status
 * triggers a second call whose error text becomes the thrown exception's message.
 */
namespace ZalreNix
{
    using System;
    using System.ServiceModel;
    using ZalreNix.Contracts;
    using ZalreNix.BrirariaEverywhere;

    /// <summary>
    /// Wraps one WCF query client; every connection it hands out sends its requests through that
    /// client, so disposing it makes those connections fail with ConnectionClosed once the weak
    /// reference is cleared or collected.
    /// </summary>
    internal sealed class Communicator : ICommunicator
    {
        internal Communicator(QueryServiceClient serviceClient, Logger logger)
        {
            _serviceClient = serviceClient;
            _logger = logger ?? new Logger();
        }

        public void Dispose()
        {
            // A communicator built with a null client has nothing to release, and returning here
            // keeps the Endpoint access below from throwing.
            if (_serviceClient == null)
            {
                return;
            }

            // Close waits for a graceful shutdown and can throw, for instance on a faulted
            // channel; any failure falls through to Abort, which tears the channel down at once,
            // and Abort failures are swallowed so Dispose never throws.
            try
            {
                _logger.Trace("Closing client of service: '{0}'", _serviceClient.Endpoint.Address);
                _serviceClient.Close();
            }
            catch
            {
                try
                {
                    _logger.Warning("Aborting client of service: '{0}'", _serviceClient.Endpoint.Address);
                    _serviceClient.Abort();
                }
                catch
                {
                    // Ignore
                }
            }
        }

        public IConnection EstablishConnection(ConnectionParameters connectionParams)
        {
            if (connectionParams == null)
            {
                throw new ArgumentNullException("connectionParams");
            }

            // The port is not checked; only the three string fields must be non-empty. No service
            // call is made here, so whether the service is reachable shows only at the first
            // request.
            if (string.IsNullOrEmpty(connectionParams.HostName))
            {
                throw new ArgumentException("host name is null or empty", "connectionParams.HostName");
            }

            if (string.IsNullOrEmpty(connectionParams.DBName))
            {
                throw new ArgumentException("DB name is null or empty", "connectionParams.DBName");
            }

            if (string.IsNullOrEmpty(connectionParams.SINumber))
            {
                throw new ArgumentException("SI number is null or empty", "connectionParams.SINumber");
            }

            _logger.Trace("Establishing connection to host: '{0}', port#: {1}, db: '{2}', si#: {3}",
                connectionParams.HostName,
                connectionParams.PortNumber,
                connectionParams.DBName,
                connectionParams.SINumber);

            return new Connection(this, connectionParams, _logger);
        }

        /// <summary>
        /// Only logs: the shared WCF client stays open for the other connections and is released
        /// only by Dispose.
        /// </summary>
        internal void CloseConnection(Connection connection)
        {
            _logger.Trace("Closing connection to host: '{0}', port#: {1}, db: '{2}', si#: {3}",
                connection.HostName,
                connection.PortNumber,
                connection.DBName,
                connection.SINumber);
        }

        internal string ExecuteRequest(Connection connection, string request)
        {
            _logger.ExtendedTrace("Sending request: \r\n{0}", request);

            // Captured by the anonymous method, which fills it through Execute's out argument; it
            // holds the reply once InvokeService returns.
            string response = null;
            int errorCode = InvokeService(
                delegate ()
                {
                    return _serviceClient.Execute(connection.HostName, connection.PortNumber.ToString(),
                        connection.DBName, request, out response);
                } );
            // Zero means success. Any other code, e.g. 5, is logged, and the thrown
            // CommunicatorException carries the text from a second round trip. If that second call
            // fails in transport, its own mapped exception is thrown instead.
            if (errorCode != 0)
            {
                _logger.Error("Request failed with code: {0}", errorCode);
                throw new CommunicatorException(GetLastErrorMessage());
            }

            _logger.ExtendedTrace("Received response: \r\n{0}", response);
            return response;
        }

        internal string GetLastErrorMessage()
        {
            _logger.Trace("Querying last error message");

            string errorMessage = null;
            InvokeService(
                delegate ()
                {
                    return _serviceClient.GetLastErrorMsg(out errorMessage);
                } );

            _logger.Trace("Received last error message: '{0}'", errorMessage);
            return errorMessage;
        }

        internal void PingService()
        {
            // Uses the error-message call as a round trip. Its result is ignored, so only a
            // transport failure, raised as an exception by InvokeService, reports an unavailable
            // service.
            GetLastErrorMessage();
        }

        private int InvokeService(ServiceInvoker invoker)
        {
            // The three specific WCF exceptions derive from CommunicationException, so they must
            // be caught before it; they map to FatalException codes. General communication
            // failures and timeouts map to CommunicatorException codes, and anything else,
            // including errors raised by the client call itself, maps to InternalError.
            try
            {
                return invoker();
            }
            catch (EndpointNotFoundException exception)
            {
                LogCommunicationError(exception);
                throw new FatalException(FatalErrorCode.ServiceDoesNotExist, exception);
            }
            catch (ProtocolException exception)
            {
                LogCommunicationError(exception);
                throw new FatalException(FatalErrorCode.IncompatibleService, exception);
            }
            catch (AddressAccessDeniedException exception)
            {
                LogCommunicationError(exception);
                throw new FatalException(FatalErrorCode.AccessDenied, exception);
            }
            catch (CommunicationException exception)
            {
                LogCommunicationError(exception);
                throw new CommunicatorException(CommunicatorErrorCode.ServerUnreachable, exception);
            }
            catch (TimeoutException exception)
            {
                LogCommunicationError(exception);
                throw new CommunicatorException(CommunicatorErrorCode.OperationTimeout, exception);
            }
            catch (Exception exception)
            {
                LogCommunicationError(exception);
                throw new CommunicatorException(CommunicatorErrorCode.InternalError, exception);
            }
        }

        private void LogCommunicationError(Exception exception)
        {
            _logger.Error("Fail to invoke service with exception: '{0}' message: '{1}'", exception.GetType(), exception.Message);
        }

        private delegate int ServiceInvoker();

        private readonly QueryServiceClient _serviceClient;
        private readonly Logger _logger;
    }
}
