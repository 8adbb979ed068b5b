using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lanlemex.DownloadHelper
{
    /// <summary>
    /// An installer or patch is ours when it carries a valid Authenticode signature by the same
    /// signer as this program: the rule of AutoUpdatePolicy.TrustedUpdaterSignature (Lanlemex.Membership).
    /// </summary>
    static class CodeSignature
    {
        /// <summary>The reason completes a sentence that starts with "安装包" or "补丁".</summary>
        public static bool IsOurs(string path, out string reason)
        {
            string self = Assembly.GetExecutingAssembly().Location;
            try
            {
                if (!WinVerifyTrust.Verify(path)) { reason = "没有有效的数字签名"; return false; }
                if (!WinVerifyTrust.Verify(self)) { reason = "无法核对：更新程序自身的签名无效"; return false; }
                using (var expected = new X509Certificate2(X509Certificate.CreateFromSignedFile(self)))
                using (var actual = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                {
                    if (!string.Equals(expected.Thumbprint, actual.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "的签名者不是本软件的发行方";
                        return false;
                    }
                }
                reason = null;
                return true;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is IOException || ex is UnauthorizedAccessException)
            {
                reason = "的签名无法读取";
                return false;
            }
        }
    }
}
