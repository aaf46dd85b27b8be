/*
 * Name and integer offset pair returned by the postal-code time zone lookup.
 */
using System;

namespace LordeVan.XStream.Library
{
    public class TimeZoneInfo
    {
        public int timezoneoffset { get; set; }

        public string timezoneName { get; set; }
    }
}
