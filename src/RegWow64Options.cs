/*
 * Flag values that select the 64-bit or 32-bit registry view; None selects neither.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace LordeVan.XStream.Library
{
    internal enum RegWow64Options
    {
        None = 0,
        KEY_WOW64_64KEY = 0x0100,
        KEY_WOW64_32KEY = 0x0200
    }
}
