/*
 * Enumerations for where saved files go and how exported files are named.
 */
using System.IO.Compression;
using System.Text.Json;
using JallaVo.Core;

namespace JallaVo
{
    internal enum SaveLocationMode { Ask = 1, DefaultPath = 2, OriginalLocation = 3 }
    internal enum ExportNamingMode { OriginalWithSuffix = 0, Timestamp = 1 }
}
