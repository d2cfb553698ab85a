// Stand-in for IBM's Informix provider's data reader (IBM.Data.Informix), not served here: own code,
// a reader over the SQLite results of the voice-mail server stand-in.
using System.Data.Common;

namespace IBM.Data.Informix
{
    public class IfxDataReader
    {
        private readonly DbDataReader _reader;

        internal IfxDataReader(DbDataReader pReader)
        {
            _reader = pReader;
        }

        public object this[int pIndex]
        {
            get { return _reader[pIndex]; }
        }

        public bool Read()
        {
            return _reader.Read();
        }

        public void Close()
        {
            _reader.Dispose();
        }
    }
}
