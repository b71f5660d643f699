/*
 * Adds one single-line text entity to a block table record inside the caller's transaction and can
 * turn it into a file-name field. The numbering code calls it for both the number text and the
 * file-name text.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BraroRen
{
    public static partial class AdnEngine
    {
        /// <summary>
        /// 한 줄 문자를 점 p 에 넣는다. 맞춤은 왼쪽/중심/오른쪽 + 세로 가운데, 각도는 도(°).
        /// 도면층·색·문자 스타일은 Parts 로 고르고, field 면 파일 이름 필드(FieldCode)로 넣는다.
        /// </summary>
        static void AddText(Transaction tr, Database db, BlockTableRecord btr, Point3d p, double rotDeg, string txt,
                            double h, double w, string just, string layer, string color, string style, bool field, AdnFrameDef d)
        {
            DBText t = new DBText();
            t.SetDatabaseDefaults(db);
            t.Height = h;
            t.WidthFactor = w;
            // Rotation is stored in radians, so 90 degrees becomes about 1.5708.
            t.Rotation = rotDeg * Math.PI / 180.0;
            t.Layer = Parts.LayerOrZero(db, tr, layer);
            t.Color = Parts.ColorOf(color);
            t.TextStyleId = Parts.StyleId(db, tr, style);
            t.TextString = txt;
            // Any value other than 왼쪽 or 오른쪽, including an empty or unknown one, centres the text.
            t.HorizontalMode = just == "왼쪽" ? TextHorizontalMode.TextLeft : just == "오른쪽" ? TextHorizontalMode.TextRight : TextHorizontalMode.TextCenter;
            t.VerticalMode = TextVerticalMode.TextVerticalMid;
            t.Position = p;
            // Both points get p. For these middle-aligned modes the alignment point anchors the
            // text, and AdjustAlignment at the end recomputes Position from it.
            t.AlignmentPoint = p;
            btr.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
            // Only the file-name call in Apply passes field as true with d set. The number text
            // passes false and null, so FieldCode never gets a null d.
            if (field)
            {
                Field f = new Field(FieldCode(d));
                t.SetField(f);
                tr.AddNewlyCreatedDBObject(f, true);
                f.Evaluate();
            }
            t.AdjustAlignment(db);
        }
    }
}
