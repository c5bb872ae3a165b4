/*
 * Holds one pending byte buffer along with the local time it was set. SetData replaces the buffer
 * and stamps the time, ReplaceData swaps the contents and keeps the stamp, ClearData drops both,
 * and GetData returns a copy or an empty array.
 */
using System;
using System.Collections.Generic;

namespace QuariVan
{
    public class IncompleteDataManager
    {
        List<byte> _data;
        DateTime? _dateSet;

        public IncompleteDataManager()
        {
        }

        public void SetData(byte[] data)
        {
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
        /// Requires a prior SetData: after construction or ClearData, _data is null.
        /// </summary>
        public void ReplaceData(byte[] data)
        {
            _data.Clear();
            _data.AddRange(data);
        }

        public void ClearData()
        {
            _dateSet = null;
            _data = null;
        }

        public byte[] GetData()
        {
            return _data == null ? new byte[] { } : _data.ToArray();
        }

        public DateTime? DateSet
        {
            get { return _dateSet; }
        }

        public bool HasData
        {
            get { return _data != null && _data.Count > 0; }
        }
    }
}
