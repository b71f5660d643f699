using System;

namespace BraroRen
{
    public static partial class LicenseCore
    {
        public partial class Payload
        {
            /// <summary>사용 기간 만료일: Epoch 로부터 ExpiryDay 일째. 0 이면 기간 없음(영구).</summary>
            public DateTime? Expiry { get { return ExpiryDay == 0 ? (DateTime?)null : Epoch.AddDays(ExpiryDay); } }
        }
    }
}
