using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace JallaVo.Core
{
    /// <summary>Licensed / Unlicensed detection status.</summary>
    internal enum LicenseStatusKind { Unknown, Unlicensed, Trial, Active }
}
