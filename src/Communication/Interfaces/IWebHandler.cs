/*
 * Web handler identified by a settable path prefix string.
 */
using System;

namespace Communication.Interfaces
{
    public interface IWebHandler
    {
        String Prefix { get; set; }
    }
}
