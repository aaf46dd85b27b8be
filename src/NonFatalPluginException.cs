/*
 * Exception built from a message, or wrapping another exception and reusing its message.
 */
using System;

namespace LordeVan.XStream.Library
{
    public class nonFatalPluginException : System.Exception
    {
        public nonFatalPluginException(string message) : base(message) { }
        public nonFatalPluginException(Exception ex) : base(ex.Message, ex) { }
    }
}
