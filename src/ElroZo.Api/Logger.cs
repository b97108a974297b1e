/*
 * Logging contract: each overload takes a message plus nothing, one to three objects, an object
 * array, or an exception.
 */
using System;

namespace ElroZo.Api
{
    public interface Logger
    {
        void Message( String msg );
        void Message( String msg, Object arg0 );
        void Message( String msg, Object arg0, Object arg1 );
        void Message( String msg, Object arg0, Object arg1, Object arg2 );
        void Message( String msg, Object[] args );
        void Message( String msg, Exception ex );
    }
}
