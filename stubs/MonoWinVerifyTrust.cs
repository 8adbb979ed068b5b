// Stand-in for Windows' WinVerifyTrust (wintrust.dll), which mono does not have. Compiled into the
// download helper in place of src/WinVerifyTrust.cs when not building on Windows. It checks the
// file's Authenticode signature with mono's own Mono.Security: the signed hash must match the file
// and the signer's chain must be trusted by mono's certificate store (see cert-sync).
using System;
using Mono.Security.Authenticode;

namespace Lanlemex.DownloadHelper
{
    static class WinVerifyTrust
    {
        public static bool Verify(string path)
        {
            try { return new AuthenticodeDeformatter(path).IsTrusted(); }
            catch (Exception) { return false; }
        }
    }
}
