/*
 * Defines a feed as something that is given a Dispatcher and then started and stopped. There are
 * two implementations. RJOMarketFeed forwards raw data under an empty contract name and has empty
 * start and stop methods. TestMarketFeed generates random prices for three fixed contracts on its
 * own thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EvdeRex;
using System.Threading;
using System.Collections.Concurrent;

namespace EvdeRex
{
    public interface MarketFeed
    {
        void attachDispatcher(Dispatcher dispatcher);
        List<string> getContracts();
        void start();
        void stop();
    }

    class RJOMarketFeed : MarketFeed
    {
        private Dispatcher dispatcher;

        public void attachDispatcher(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public void onMarketData(byte[] data)
        {
            // attachDispatcher must run first; the data is sent under an empty contract name.
            string contract = "";
            dispatcher.dispatchMarket(contract, data);
        }

        public List<string> getContracts()
        {
            return null;
        }

        public void start()
        {
        }

        public void stop()
        {
        }
    }

    class TestMarketFeed : MarketFeed
    {
        private Dispatcher dispatcher;
        private Thread dataFeedThread;
        private volatile bool stopFlag = true;
        private List<String> contracts;
        private string priceBase = "----20.";
        private Random randGen;

        public TestMarketFeed()
        {
            contracts = new List<string>();
            contracts.Add("GOLD-MAR12");
            contracts.Add("GOLD-APR12");
            contracts.Add("GOLD-MAY12");
            // The seed is the low 16 bits of the tick count.
            randGen = new Random(((int)DateTime.Now.Ticks) & 0x0000FFFF);
        }

        public void attachDispatcher(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public void onMarketData()
        {
            try
            {
                // The loop also ends when a later start has replaced dataFeedThread, so an older
                // thread exits instead of running alongside the new one.
                while (!stopFlag && dataFeedThread == Thread.CurrentThread)
                {
                    // With no dispatcher or no clients it idles in 5-second steps without
                    // generating data.
                    if (dispatcher == null || dispatcher.isNoClient())
                    {
                        Thread.Sleep(5000);
                        continue;
                    }

                    
                        string lastPrice = null;
                        for (int j = 0; j < contracts.Count; j++)
                        {
                            // Example: Next(20) returning 7 gives "----20.7" (8 bytes); the four
                            // dashes are then overwritten with BitConverter's bytes of the int 4,
                            // the length of the text after them.
                            lastPrice = priceBase + randGen.Next(20);
                            byte[] temp = System.Text.Encoding.ASCII.GetBytes(lastPrice);
                            Array.Copy(BitConverter.GetBytes(lastPrice.Length - 4), temp, 4);
                            dispatcher.dispatchMarket(contracts[j], temp);
                        }
                        Thread.Sleep(1000);
                    
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        public List<string> getContracts()
        {
            return contracts;
        }

        public void start()
        {
            stopFlag = false;
            // A Thread can only be started once, so each start() makes a new one.
            dataFeedThread = new Thread(onMarketData);
            dataFeedThread.Start();
        }

        public void stop()
        {
            // This only sets the flag; the thread sees it after its current sleep, up to 5 seconds
            // later.
            stopFlag = true;
        }
    }
}
