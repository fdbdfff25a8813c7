/*
 * Hands out ConnectionStub objects, which ignore their parameters and return canned data;
 * disposing releases nothing.
 */
using ZalreNix.Contracts;

namespace ZalreNix
{
    internal class CommunicatorStub : ICommunicator
    {
        public IConnection EstablishConnection( ConnectionParameters connectionParams )
        {
            return new ConnectionStub( connectionParams );
        }

        public void Dispose()
        {
        }
    }
}
