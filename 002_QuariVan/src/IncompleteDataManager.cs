using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace QuariVan
{
    /// <summary>
    /// Holds the leftover bytes of a partial packet until the next read can complete it.
    /// </summary>
    public class IncompleteDataManager
    {
        private List<byte> _data;
        private DateTime? _dateSet;

        public IncompleteDataManager()
        {
        }

        /// <summary>
        /// Add data to combine with incomplete message
        /// </summary>
        /// <param name="data"></param>
        public void SetData(byte[] data)
        {
            // Starts a new buffer and timestamp each call. Earlier data is replaced, not appended
            // to.
            _dateSet = DateTime.Now;
            _data = new List<byte>();
            _data.AddRange(data);
            if (_data.Count > 4000)
            {
                _data.Clear();
                _data.AddRange(data);
            }
        }

        /// <summary>
        /// Replace current data with specified array. Will not change date.
        /// </summary>
        /// <param name="data"></param>
        public void ReplaceData(byte[] data)
        {
            // Needs a SetData since the last ClearData, because _data is null otherwise.
            _data.Clear();
            _data.AddRange(data);
        }

        public void ClearData()
        {
            _dateSet = null;
            _data = null;
        }

        /// <summary>
        /// Get data to combine with current new data
        /// </summary>
        /// <returns></returns>
        public byte[] GetData()
        {
            if (_data == null)
            {
                // Never returns null. With no data this is an empty array.
                return new byte[0];
            }
            return _data.ToArray();
        }

        /// <summary>
        /// Time the data was set
        /// </summary>
        public DateTime? DateSet
        {
            get
            {
                return _dateSet;
            }
        }

        /// <summary>
        /// True if there is any data to combine with new data
        /// </summary>
        public bool HasData {
            get {
                // An empty buffer counts as no data.
                return _data != null && _data.Count > 0;
            }
        }
    }
}
