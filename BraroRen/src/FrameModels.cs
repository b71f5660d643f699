using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BraroRen
{
    /// <summary>블록 좌표계 기준 창 사각형.</summary>
    public class Win
    {
        /// <summary>
        /// Corners may come in any order. Readers take min/max, so X1 &gt; X2 is valid.
        /// </summary>
        public double X1, Y1, X2, Y2;
    }

    /// <summary>프레임 정의(블록 좌표계 기준 사각형 + 블록명).</summary>
    public class FrameGeom
    {
        public double X1, Y1, X2, Y2;        // 블록 좌표계 기준 사각형
        public string Kind = "Block";        // "Block" | "Attr" | "Xref"
        public string BlockName = "";        // 실제 블록 정의명
        public string SourceFile = "";

        /// <summary>표시용 종류 문구.</summary>
        public string KindText { get { return Kind == "Attr" ? "속성 블록" : "외부참조/블록"; } }

        /// <summary>
        /// A shallow copy is enough because every field is a number or a string.
        /// </summary>
        public FrameGeom Copy() { return (FrameGeom)MemberwiseClone(); }
    }

    /// <summary>도면명/번호 조립 규칙(폼 탭).</summary>
    public class NameSpec
    {
        public string Mode = "";             // Text | FrameAttr | AttrBlock — 비어있으면 이름 생성 안 함
        public List<Win> Wins = new List<Win>();          // Text: 읽을 창(블록 좌표계 사각형)
        public double AX, AY;                // AttrBlock: 근접 판정 기준점(블록 좌표계)
        public List<string> Tags = new List<string>();    // FrameAttr/AttrBlock: 읽을 태그
        public string TagSep = "";           // FrameAttr/AttrBlock: 태그값 연결자
        public string AttrBlock = "";        // AttrBlock: 블록명
        public bool SortWins = false;        // Text: 창 읽기 순서 정렬(기본 끔=지정 순서 그대로)
        public bool LeftToRight = true;      // SortWins 켜짐일 때: true=왼쪽→오른쪽(x 오름차순), false=위→아래(y 내림차순)
        public string Header = "";
        public string Footer = "";
        public string Sep = "";              // 창 문자열 연결자
        public bool NoSpace = false;

        /// <summary>
        /// A null or empty Mode means no name is built, and Eval returns "".
        /// </summary>
        public bool IsSet { get { return !string.IsNullOrEmpty(Mode); } }

        public NameSpec Copy()
        {
            // MemberwiseClone would share Wins and Tags with the original, so both are rebuilt.
            // Each Win is copied, so editing the copy leaves the source spec unchanged.
            var n = (NameSpec)MemberwiseClone();
            n.Wins = Wins.Select(w => new Win { X1 = w.X1, Y1 = w.Y1, X2 = w.X2, Y2 = w.Y2 }).ToList();
            n.Tags = new List<string>(Tags);
            return n;
        }
    }

    /// <summary>도면 1개 프레임(블록 삽입).</summary>
    public class FrameInst
    {
        public FrameGeom Geom;
        public string Space;         // "" = Model, 아니면 배치작업명
        public bool IsModel;
        public ObjectId RefId;        // 프레임 블록 삽입 엔티티
        public string BlockName;     // 실제 블록 정의명

        // WCS 기준 사각형 꼭짓점(회전 반영), 경계
        public Point3d P1, P2, P3, P4;       // (minX,minY),(maxX,minY),(maxX,maxY),(minX,maxY) 순서
        public double MinX, MinY, MaxX, MaxY;
        public double RotDeg;                // P1→P2 방향각(deg)
        public double W, H;                  // WCS 너비·높이
        public Matrix3d X;                    // 블록의 WCS 변환
        public Point3d Ins;                   // 삽입점(WCS)

        /// <summary>
        /// Set by Frames.Number after sorting. The first frame is 1.
        /// </summary>
        public int Index;                    // 정렬된 리스트의 1-base 위치
        public string Name = "";             // 도면명
        public string No = "";               // 도면번호
        public bool Selected;
        public object Tag;                   // UI 행 참조

        /// <summary>
        /// IEEERemainder folds the angle into [-180, 180], so 360 and -360 count as unrotated. For
        /// example 359.995 becomes -0.005, which is within the 0.01 tolerance.
        /// </summary>
        public bool Rotated { get { return Math.Abs(Math.IEEERemainder(RotDeg, 360)) > 0.01; } }

        /// <summary>정렬 기준점(WCS).</summary>
        public Point3d KeyPoint(int basis)
        {
            // Bases 0–3 use corners of the axis-aligned WCS bounds, not the frame's own corners,
            // so a rotated frame sorts by its box. Any other value uses the insertion point.
            switch (basis)
            {
                case 0: return new Point3d(MinX, MinY, 0);
                case 1: return new Point3d(MinX, MaxY, 0);
                case 2: return new Point3d(MaxX, MinY, 0);
                case 3: return new Point3d(MaxX, MaxY, 0);
                default: return new Point3d(Ins.X, Ins.Y, 0);
            }
        }
    }
}
