/*
 * Declares a callback for reporting an operation's outcome as a success flag, a status string and
 * a free-text message.
 */
using System.ComponentModel.Design;
using System.IO.Compression;
using System.IO.Ports;
using System.Management;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.Devices;
using Microsoft.VisualBasic.FileIO;
using Microsoft.VisualBasic.MyServices;

namespace App.Maintenance
{
    /// <summary>
    /// When passed to unmanaged code, status is marshaled as a null-terminated ANSI string, while
    /// message keeps default string marshaling.
    /// </summary>
    internal delegate void StatusCallback(bool success, [MarshalAs(UnmanagedType.LPStr)] string status, string message);
}
