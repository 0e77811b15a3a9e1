/*
 * Server-side remoting object whose single call reports the server's local time.
 */
using System;

namespace velnoLio
{
    public class PubIO : System.MarshalByRefObject
    {
        public PubIO()
        {
        }

        public DateTime GetSvrDateTime()
        {
            return DateTime.Now;
        }
    }
}
