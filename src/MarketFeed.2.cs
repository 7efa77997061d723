using System.Collections.Generic;

namespace EvdeRex
{
    /// <summary>
    /// A feed pushes into the dispatcher it is given, so attach before start.
    /// </summary>
    public interface MarketFeed
    {
        void attachDispatcher(Dispatcher dispatcher);
        List<string> getContracts();
        void start();
        void stop();
    }
}
