/*
 * Public entry point that hides the internal Communicator and its builder. The create methods
 * return a communicator whose endpoint has already been found, so metadata failures show up here.
 * The availability check builds one, makes a single service round trip, disposes it and throws if
 * either step fails.
 */
using System;
using ZalreNix.Contracts;

namespace ZalreNix
{
    public static class CommunicatorFactory
    {
        /// <exception cref="CommunicatorException"></exception>
        /// <exception cref="FatalException"></exception>
        public static ICommunicator CreateCommunicator(string queryServiceName, TimeSpan timeout)
        {
            return CreateCommunicator(queryServiceName, timeout, logger: null);
        }

        /// <exception cref="CommunicatorException"></exception>
        /// <exception cref="FatalException"></exception>
        public static ICommunicator CreateCommunicator(string queryServiceName, TimeSpan timeout, Logger logger)
        {
            return CommunicatorBuilder.BuildCommunicator(queryServiceName, logger, timeout);
        }

        public static ICommunicator CreateCommunicatorStub()
        {
            return new CommunicatorStub();
        }

        /// <exception cref="CommunicatorException"></exception>
        /// <exception cref="FatalException"></exception>
        public static void CheckServiceAvailability(string queryServiceName)
        {
            CheckServiceAvailability(queryServiceName, DefaultTimeout);
        }

        /// <exception cref="CommunicatorException"></exception>
        /// <exception cref="FatalException"></exception>
        public static void CheckServiceAvailability(string queryServiceName, TimeSpan timeout)
        {
            // The cast holds because CreateCommunicator returns the builder's Communicator. The
            // using block releases the client even when the ping throws.
            using (ICommunicator communicator = CreateCommunicator(queryServiceName, timeout))
            {
                ((Communicator)communicator).PingService();
            }
        }

        /// <summary>
        /// Used only by the single-argument CheckServiceAvailability; the create methods always
        /// take an explicit timeout.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);
    }
}
