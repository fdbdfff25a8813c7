/*
 * Builds a Communicator by finding the query service's endpoint from its published metadata at run
 * time. It appends a WSDL query to the given service URI and fetches the metadata over HTTP GET
 * within the caller's timeout. It then imports all endpoints and picks the one whose contract
 * matches a fixed name and namespace. The same timeout becomes the binding's send timeout, so it
 * also bounds each later request. A bad URI is reported as MalformedServiceURL, a metadata timeout
 * as OperationTimeout and any other failure to find the service as ServiceDoesNotExist.
 */
namespace ZalreNix
{
    using System;
    using System.ServiceModel.Description;
    using ZalreNix.Contracts;
    using ZalreNix.BrirariaEverywhere;

    internal sealed class CommunicatorBuilder
    {
        internal static Communicator BuildCommunicator(string queryServiceName, Logger logger, TimeSpan timeout)
        {
            CommunicatorBuilder builder = new CommunicatorBuilder(queryServiceName, logger);
            return builder.BuildCommunicator(timeout);
        }

        private CommunicatorBuilder(string queryServiceName, Logger logger)
        {
            _queryServiceName = queryServiceName;
            _logger = logger ?? new Logger();
        }

        private Communicator BuildCommunicator(TimeSpan timeout)
        {
            _logger.Trace("Creating client of service: '{0}'", _queryServiceName);

            ServiceEndpoint endpoint = ObtainServiceEndpoint(timeout);
            // Set on the imported binding before the client is created. With a 60-second timeout,
            // each later Execute call gives up after 60 seconds with a TimeoutException, which
            // InvokeService maps to OperationTimeout.
            endpoint.Binding.SendTimeout = timeout;
            return new Communicator(new QueryServiceClient(endpoint.Binding, endpoint.Address), _logger);
        }

        private ServiceEndpoint ObtainServiceEndpoint(TimeSpan timeout)
        {
            // Called outside the try below, so its already-mapped exceptions pass through
            // unchanged and are not rewrapped as ServiceDoesNotExist.
            MetadataSet metadataSet = QueryServiceMetadataSet(timeout);

            _logger.Trace("Translating service metadata");
            try
            {

                WsdlImporter importer = new WsdlImporter(metadataSet);

                // Find matches on the contract's qualified name, so both the contract name and the
                // namespace must agree; if several endpoints match, the first is used.
                ServiceEndpoint result = importer.ImportAllEndpoints().Find(
                    new System.Xml.XmlQualifiedName(_contractName, _serviceNamespace));
                if (result == null)
                {
                    throw new Exception(string.Format(
                        "Service '{0}:{1}' does not exist at: '{2}'", _serviceNamespace, _contractName, _queryServiceName));
                }

                return result;
            }
            catch (Exception exception)
            {
                LogBuildingError(exception);
                throw new FatalException(FatalErrorCode.ServiceDoesNotExist, exception);
            }
        }

        private MetadataSet QueryServiceMetadataSet(TimeSpan timeout)
        {
            // Outside the try, so a MalformedServiceURL FatalException from building the URI
            // reaches the caller unchanged.
            Uri serviceMexUri = ComposeMexUri();
            _logger.Trace("Querying service metadata from: '{0}'", serviceMexUri);

            try
            {
                return QueryServiceMetadataSet(serviceMexUri, timeout);
            }
            catch (TimeoutException exception)
            {
                LogBuildingError(exception);
                throw new CommunicatorException(CommunicatorErrorCode.OperationTimeout, exception);
            }
            catch (Exception exception)
            {
                LogBuildingError(exception);
                throw new FatalException(FatalErrorCode.ServiceDoesNotExist, exception);
            }

        }

        /// <summary>
        /// The metadata task made from BeginGetMetadata/EndGetMetadata has no timeout of its own,
        /// so it is waited on with one.
        /// </summary>
        private MetadataSet QueryServiceMetadataSet(Uri serviceMexUri, TimeSpan timeout)
        {
            Exception exception = null;
            try
            {
                MetadataExchangeClientMode exchangeMode = MetadataExchangeClientMode.HttpGet;

                MetadataExchangeClient client =
                    new MetadataExchangeClient(serviceMexUri, exchangeMode)
                    {
                        ResolveMetadataReferences = true
                    };

                System.Threading.Tasks.Task<MetadataSet> task = System.Threading.Tasks.Task<MetadataSet>.Factory.FromAsync(client.BeginGetMetadata, client.EndGetMetadata, null);
                using (System.Threading.CancellationTokenSource tokenSource = new System.Threading.CancellationTokenSource())
                {
                    // The timeout is cut to whole milliseconds, e.g. 1.5 seconds waits 1500 ms. If
                    // the task faults, Wait throws an AggregateException, which the catch below
                    // collects.
                    if (!task.Wait((int)timeout.TotalMilliseconds, tokenSource.Token))
                    {
                        tokenSource.Cancel();
                        // The metadata request takes no token and cannot be cancelled: it is left
                        // to end on its own rather than waited on past the timeout.
                        exception = new TimeoutException("Querying service metadata is timed out");
                    }
                    else if (task.Status != System.Threading.Tasks.TaskStatus.RanToCompletion)
                    {
                        exception = task.Exception;
                    }
                    else
                    {
                        return task.Result;
                    }
                }
            }
            catch (Exception e)
            {
                exception = e;
            }

            if (exception != null)
            {
                // Other exceptions, including the TimeoutException built above, are rethrown as
                // they are. An AggregateException is replaced by its first inner exception, so the
                // caller can match on the real type, such as TimeoutException.
                if (!(exception is AggregateException))
                {
                    throw exception;
                }

                if (((AggregateException)exception).InnerExceptions.Count > 0)
                {
                    throw exception.InnerException;
                }
            }

            // Reached when the collected AggregateException holds no inner exceptions, so the
            // caller still gets a failure that names the queried URI.
            throw new Exception(string.Format("Fail to query metadata from: '{0}'", serviceMexUri));
        }

        private Uri ComposeMexUri()
        {
            try
            {
                // Checked explicitly because concatenation would turn null into just the suffix.
                // The ArgumentNullException names the real problem and, like any parsing failure,
                // is mapped to MalformedServiceURL.
                if (_queryServiceName == null)
                {
                    throw new ArgumentNullException("queryServiceName");
                }

                // The suffix is appended with no separator handling, so the name must already be
                // an absolute URI; a relative one makes the Uri constructor throw.
                return new Uri(_queryServiceName + _wsdlQuerySuffix);
            }
            catch (Exception exception)
            {
                LogBuildingError(exception);
                throw new FatalException(FatalErrorCode.MalformedServiceURL, exception);
            }
        }

        private void LogBuildingError(Exception exception)
        {
            _logger.Error("Fail to create communicator with exception: '{0}' message: '{1}'", exception.GetType(), exception.Message);
        }

        private const string _contractName = "IQueryService";
        private const string _serviceNamespace = "www.briraria.info/QueryService";
        private const string _wsdlQuerySuffix = @"?wsdl";
        private readonly string _queryServiceName;
        private readonly Logger _logger;
    }
}
