using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
namespace BraroRen
{
    /// <summary>라이선스 상태: 정식, 평가판, 만료(또는 기록 변조).</summary>
    public enum LicState { Trial, Licensed, Expired }

    /// <summary>평가판·라이선스 기록을 두는 곳. 칸 이름(reg:t, user:l ...)마다 문자열 하나.</summary>
    public interface ILicStore
    {
        string Read(string slot);
        void Write(string slot, string value);
    }

    /// <summary>라이선스 상태/만료일 요약.</summary>
    public class LicStatus
    {
        /// <summary>
        /// A plain holder. Nothing here computes or checks these values.
        /// </summary>
        public LicState State;
        public int DaysLeft;
        public DateTime? Expiry;
        public bool Tampered;
        public string Message = "";
    }
}
