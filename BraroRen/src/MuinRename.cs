using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BraroRen
{
    public static partial class MuinEngine
    {
        /// <summary>
        /// 블록으로 넣기 전에 원본(src)의 블록 정의와, 고른 경우 치수 스타일의 이름을 Pattern 으로 바꿔
        /// 지금 도면의 같은 이름과 겹치지 않게 한다. 배치 블록(*Model_Space 등), 익명 블록과
        /// BlockExclude(쉼표로 구분)에 적힌 블록은 그대로 둔다. 바꾼 이름이 원본이나 지금 도면에 이미
        /// 있으면 UniqueName 처럼 _2, _3 을 붙인다.
        /// </summary>
        static void RenameInSource(Database src, MuinSettings s, int seq, string baseName)
        {
            Database dest = Application.DocumentManager.MdiActiveDocument.Database;
            HashSet<string> keep = new HashSet<string>(
                (s.BlockExclude ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0),
                StringComparer.OrdinalIgnoreCase);

            using (Transaction dtr = dest.TransactionManager.StartTransaction())
            using (Transaction tr = src.TransactionManager.StartTransaction())
            {
                if (s.RenameBlocks)
                {
                    SymbolTable bt = (SymbolTable)tr.GetObject(src.BlockTableId, OpenMode.ForRead);
                    SymbolTable dbt = (SymbolTable)dtr.GetObject(dest.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in bt)
                    {
                        BlockTableRecord b = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (b.IsLayout || b.IsAnonymous || keep.Contains(b.Name)) continue;
                        string n = FreeName(bt, dbt, Pattern(s.BlockPattern, seq, b.Name, baseName));
                        b.UpgradeOpen();
                        b.Name = n;
                    }
                }
                if (s.RenameDims)
                {
                    SymbolTable dt = (SymbolTable)tr.GetObject(src.DimStyleTableId, OpenMode.ForRead);
                    SymbolTable ddt = (SymbolTable)dtr.GetObject(dest.DimStyleTableId, OpenMode.ForRead);
                    foreach (ObjectId id in dt)
                    {
                        DimStyleTableRecord d = (DimStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        string n = FreeName(dt, ddt, Pattern(s.DimPattern, seq, d.Name, baseName));
                        d.UpgradeOpen();
                        d.Name = n;
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>두 표 어디에도 없는 이름. 이미 있으면 _2, _3 … 을 붙인다.</summary>
        static string FreeName(SymbolTable a, SymbolTable b, string baseName)
        {
            string n = baseName;
            int i = 1;
            while (a.Has(n) || b.Has(n)) n = baseName + "_" + (++i);
            return n;
        }
    }
}
