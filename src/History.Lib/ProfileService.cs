using System;
using System.Collections.Generic;

namespace History.Lib
{
    // Placeholder until the trade-date issue lands.
    public class DBProfileSupport
    {
        public DBProfileSupport(string futureDb, string stockDb)
        {
        }

        public void InitProductProfile(Dictionary<string, ProductData> productData)
        {
            throw new NotImplementedException();
        }
    }

    public class ProductData
    {
        public string ExchangeID;
    }

    public class ProfileService
    {
        public static ProfileService Instance = new ProfileService();

        public void Start(DBProfileSupport support, bool loadAll)
        {
            throw new NotImplementedException();
        }

        public void Stop()
        {
            throw new NotImplementedException();
        }

        public List<string> GetTCommoditySummerStrings(bool all)
        {
            throw new NotImplementedException();
        }

        public List<string> GetTMainContractStrings(string filter)
        {
            throw new NotImplementedException();
        }
    }
}
