namespace BraroRen
{
    // ==== 라이선스 서명 공개키 (NIST P-256) ====
    // 개인키는 패키지에는 없음.
    internal static class LicensePub
    {
        /// <summary>
        /// Each P-256 coordinate must be exactly 32 big-endian bytes for ECParameters.
        /// </summary>
        public static readonly byte[] Qx = new byte[32];
        public static readonly byte[] Qy = new byte[32];
    }
}
