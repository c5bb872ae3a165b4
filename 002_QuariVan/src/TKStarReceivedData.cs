using System.Collections.Generic;

using NLog;

namespace QuariVan
{
    /// <summary>
    /// Received data for TKStar
    /// </summary>
    public class TKStarReceivedData : TMClientReceivedData
    {
        public TKStarReceivedData(ITMClient client, byte[] data) : base(client, data) 
        {
        }

        public TKStarReceivedData(TMClientReceivedData tmClientReceivedData) : base(tmClientReceivedData)
        { 
        }

        /// <summary>
        /// Wraps the received data as a single TKStar message.
        /// </summary>
        /// <param name="args"> TMClientReceivedData</param>
        /// <returns>list of TKStarReceivedData transactions</returns>
        public static List<TKStarReceivedData> NormalizeData(TMClientReceivedData args)
        {
            // No splitting is done: the whole read becomes exactly one message, even when it holds
            // several frames or none.
            List<TKStarReceivedData> tkStarReceivedData = new List<TKStarReceivedData>();

            // The copy constructor shares the byte array of args rather than copying it.
            TKStarReceivedData obj = new TKStarReceivedData(args);

            tkStarReceivedData.Add(obj);

            return tkStarReceivedData;
        }


        private static List<byte[]> splitMultipleMessages(byte[] data)
        {
            return null;
        }


    }
}
