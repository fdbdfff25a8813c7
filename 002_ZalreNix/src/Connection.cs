/*
 * Represents one host, database and SI-number target on a shared communicator and turns each typed
 * query into a request/response round trip. Each public query passes two delegates to
 * ExecuteRequest: one builds the request text with RequestFactory, the other parses the reply with
 * ResponseParser. ExecuteRequest reads the communicator from a weak reference under a lock and
 * fails with ConnectionClosed if it is gone. Otherwise it sends through
 * Communicator.ExecuteRequest, which takes host, port and database from this object's fields.
 * Close clears the reference, after which every query fails.
 */
namespace ZalreNix
{
    using System;
    using ZalreNix.Contracts;

    internal sealed class Connection : IConnection
    {
        internal Connection(Communicator communicator, ConnectionParameters connectionParams, Logger logger)
        {
            // Held weakly so an open connection does not keep a disposed communicator and its WCF
            // client alive; once it is collected, requests fail with ConnectionClosed.
            _communicatorRef = new WeakReference<Communicator>(communicator);
            // Separate lock object that guards only reads and writes of the weak reference; it is
            // never held during a service call.
            _communicatorGuard = new object();
            _logger = logger ?? new Logger();
            _requestFactory = new RequestFactory();
            _responseParser = new ResponseParser(_logger);

            // Copied at construction, so later changes to the parameters object do not move an
            // open connection. EstablishConnection has already rejected a null or empty host,
            // database and SI number.
            HostName = connectionParams.HostName;
            PortNumber = connectionParams.PortNumber;
            DBName = connectionParams.DBName;
            SINumber = connectionParams.SINumber;
        }

        public MachineInfo GetMachineBasicInfo()
        {
            _logger.Info("Querying machine basic info");

            return
                ExecuteRequest<MachineInfo>(
                    delegate ()
                    {
                        // Machine-level queries use the SI number fixed at construction; the job
                        // queries instead take an ID on each call.
                        return _requestFactory.MakeGetMachineStatusRequest(SINumber);
                    } ,
                    delegate (string response)
                    {
                        return _responseParser.ParseMachineStatusResponse(response);
                    } );
        }

        public MachineInfo GetMachineExtendedInfo()
        {
            _logger.Info("Querying machine extended info");

            return
                ExecuteRequest<MachineInfo>(
                    delegate ()
                    {
                        return _requestFactory.MakeGetMachineInfoRequest(SINumber);
                    } ,
                    delegate (string response)
                    {
                        return _responseParser.ParseMachineInfoResponse(response);
                    } );
        }

        public IdMapping GetCurrentJobIdMapping()
        {
            _logger.Info("Querying current job ID mapping");

            return
                ExecuteRequest<IdMapping>(
                    delegate ()
                    {
                        return _requestFactory.MakeGetCurrentJobPartNamesRequest(SINumber);
                    } ,
                    delegate (string response)
                    {
                        return _responseParser.ParseCurrentJobPartNamesResponse(response);
                    } );
        }

        public JobCompletionState GetJobCompletionState(string brirariaId)
        {
            // Logged before the null check, so a null ID still writes this entry before the
            // exception is thrown.
            _logger.Info("Querying job #{0} events and degree of completion", brirariaId);
            if (brirariaId == null)
            {
                throw new ArgumentNullException("brirariaId");
            }

            return
                ExecuteRequest<JobCompletionState>(
                    delegate ()
                    {
                        return _requestFactory.MakeGetJobEventLogRequest(brirariaId);
                    } ,
                    delegate (string response)
                    {
                        return _responseParser.ParseJobEventLogResponse(response);
                    } );
        }

        public JobLog GetJobLog(string brirariaId)
        {
            _logger.Info("Querying job #{0} detailed log", brirariaId);
            if (brirariaId == null)
            {
                throw new ArgumentNullException("brirariaId");
            }

            return
                ExecuteRequest<JobLog>(
                    delegate ()
                    {
                        return _requestFactory.MakeGetJobDetailedLogRequest(brirariaId);
                    } ,
                    delegate (string response)
                    {
                        return _responseParser.ParseJobDetailedLogResponse(response);
                    } );
        }


        /// <summary>
        /// Idempotent and thread-safe: the lock ensures only one caller detaches the communicator,
        /// so CloseConnection runs at most once. Later requests throw ConnectionClosed.
        /// </summary>
        public void Close()
        {
            Communicator communicator = null;
            lock (_communicatorGuard)
            {
                // TryGetTarget fails both after an earlier Close and after the communicator has
                // been collected; in either case nothing is logged and Close returns quietly.
                if (_communicatorRef.TryGetTarget(out communicator))
                {
                    _communicatorRef.SetTarget(null);
                }
            }

            // Called outside the lock, so logging does not hold up concurrent requests.
            if (communicator != null)
            {
                communicator.CloseConnection(this);
            }
        }

        internal readonly string HostName;
        internal readonly int PortNumber;
        internal readonly string DBName;
        internal readonly string SINumber;

        private delegate string RequestCreator();
        private delegate T ResponseParser<out T>(string response);

        private T ExecuteRequest<T>(
            RequestCreator requestCreator,
            ResponseParser<T> responseParser)
        {
            Communicator communicator = null;

            lock (_communicatorGuard)
            {
                // A strong local reference is taken under the lock and used after it. A Close
                // during the call therefore does not stop a request already running, and the lock
                // is not held across the network call.
                _communicatorRef.TryGetTarget(out communicator);
            }

            if (communicator == null)
            {
                throw new CommunicatorException(CommunicatorErrorCode.ConnectionClosed);
            }

            // The request is built only after the closed check. A transport or status failure from
            // the communicator propagates before parsing starts.
            string request = requestCreator();
            string response = communicator.ExecuteRequest(this, request);

            return responseParser(response);
        }

        private readonly WeakReference<Communicator> _communicatorRef;
        private readonly object _communicatorGuard;

        private readonly Logger _logger;
        private readonly RequestFactory _requestFactory;
        private readonly ResponseParser _responseParser;
    }
}
