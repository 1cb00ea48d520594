using System;
using System.Collections.Generic;

namespace Ultimate.COMM.JY
{
    /// <summary>
    /// Keeps the exceptions raised on worker threads so that the caller's thread can rethrow them.
    /// </summary>
    public class JYDriverThreadExceptionManager
    {
        private readonly List<Exception> _exceptions = new List<Exception>();

        public void AppendThreadException(Exception ex)
        {
            lock (_exceptions)
                _exceptions.Add(ex);
        }

        /// <summary>
        /// Throws the first stored exception, once: the store is emptied before it is thrown.
        /// </summary>
        public void ReportThreadExceptions()
        {
            Exception first;
            lock (_exceptions)
            {
                if (_exceptions.Count == 0)
                    return;
                first = _exceptions[0];
                _exceptions.Clear();
            }
            throw first;
        }

        public void ClearThreadExceptions()
        {
            lock (_exceptions)
                _exceptions.Clear();
        }
    }
}
