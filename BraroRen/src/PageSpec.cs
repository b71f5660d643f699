using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BraroRen
{
    // 배치 한 장(뷰포트+논리뷰)의 출력 명세
    public class PageSpec
    {
        public DwgSession Sess;          // 어느 도면인지(여러 개 열 수 있음)
        public string DwgPath;
        public string Space;                 // 작업공간 이름
        public bool IsModel;
        public ObjectId LayoutId;
        /// <summary>
        /// Frame may be null; code reading it has to handle that.
        /// </summary>
        public FrameInst Frame;              // null = 블록 프레임 없음(넓게 찍힘)
        public Extents2d Win;            // 출력 창(월드)
        public double W;                     // 배치 후 창 너비
        public double H;                     // 배치 후 창 높이
        public double Twist;                 // 뷰 회전(rad)
        public bool Rotated;                 // 90도 돌려 찍힘
        public int Seq;                     // 같은 도면 안 순서(1,2,3...)
        public PlotSettings Ps;
        public string ViewName;
        public string OutFile;

        /// <summary>
        /// Name, No and Style start as empty strings, never null, until assigned.
        /// </summary>
        public string Name = "";             // 시트 이름(파일명[탭])
        public string No = "";
        public string Style = "";
    }
}
