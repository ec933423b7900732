/*
 * Exception that carries an integer code alongside its message.
 */
using System;

namespace MoriaModLauncher
{
    public class SyncException : Exception
    {
        public int Code;
        public SyncException(int code, string msg) : base(msg) { Code = code; }
    }
}
