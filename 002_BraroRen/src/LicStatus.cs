using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
namespace BraroRen
{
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
