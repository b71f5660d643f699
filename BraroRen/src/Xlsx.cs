using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace BraroRen
{
    /// <summary>
    /// 엑셀 없이 .xlsx 를 쓰고 읽는다(시트 하나, 모든 칸은 글자).
    /// Write 의 widths 는 열 너비(글자 수, null 이면 내용에 맞춤), headRows 는 굵게 쓰고 고정할 머리 줄 수.
    /// Read 는 첫 시트를 줄마다 칸 목록으로 돌려준다(공유 문자열, 인라인 문자열, 숫자; 빠진 칸은 빈 글자).
    /// </summary>
    public static class Xlsx
    {
        static readonly XNamespace M = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";

        public static void Write(string file, string sheetName, List<List<string>> rows, double[] widths, int headRows)
        {
            int cols = rows.Count == 0 ? 0 : rows.Max(r => r.Count);
            StringBuilder sh = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<worksheet xmlns=\"" + M + "\">");
            if (headRows > 0)
                sh.Append("<sheetViews><sheetView workbookViewId=\"0\"><pane ySplit=\"" + headRows + "\" topLeftCell=\"A" + (headRows + 1) + "\" activePane=\"bottomLeft\" state=\"frozen\"/></sheetView></sheetViews>");
            if (cols > 0)
            {
                sh.Append("<cols>");
                for (int c = 0; c < cols; c++)
                {
                    double w = widths != null && c < widths.Length ? widths[c]
                        : Math.Min(60, 2 + rows.Max(r => c < r.Count ? Len(r[c]) : 0));
                    sh.Append("<col min=\"" + (c + 1) + "\" max=\"" + (c + 1) + "\" width=\"" + w.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\" customWidth=\"1\"/>");
                }
                sh.Append("</cols>");
            }
            sh.Append("<sheetData>");
            for (int r = 0; r < rows.Count; r++)
            {
                sh.Append("<row r=\"" + (r + 1) + "\">");
                for (int c = 0; c < rows[r].Count; c++)
                {
                    string v = rows[r][c] ?? "";
                    if (v.Length == 0) continue;
                    sh.Append("<c r=\"" + Col(c) + (r + 1) + "\" t=\"inlineStr\"" + (r < headRows ? " s=\"1\"" : "") + "><is><t xml:space=\"preserve\">"
                        + SecurityElement.Escape(v) + "</t></is></c>");
                }
                sh.Append("</row>");
            }
            sh.Append("</sheetData></worksheet>");

            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(dir);
            if (File.Exists(file)) File.Delete(file);
            using (ZipArchive z = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                Put(z, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/></Types>");
                Put(z, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Relationships xmlns=\"" + P + "\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Put(z, "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<workbook xmlns=\"" + M + "\" xmlns:r=\"" + R + "\"><sheets><sheet name=\""
                    + SecurityElement.Escape(SheetName(sheetName)) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Put(z, "xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Relationships xmlns=\"" + P + "\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
                    + "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
                Put(z, "xl/styles.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<styleSheet xmlns=\"" + M + "\">"
                    + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Malgun Gothic\"/></font><font><b/><sz val=\"11\"/><name val=\"Malgun Gothic\"/></font></fonts>"
                    + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                    + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                    + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                    + "<cellXfs count=\"2\"><xf numFmtId=\"49\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/><xf numFmtId=\"49\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\" applyNumberFormat=\"1\"/></cellXfs>"
                    + "</styleSheet>");
                Put(z, "xl/worksheets/sheet1.xml", sh.ToString());
            }
        }

        public static List<List<string>> Read(string file)
        {
            using (ZipArchive z = ZipFile.OpenRead(file))
            {
                XDocument wb = Load(z, "xl/workbook.xml");
                XElement first = wb.Root.Element(M + "sheets").Elements(M + "sheet").First();
                string rid = (string)first.Attribute(R + "id");
                XDocument rels = Load(z, "xl/_rels/workbook.xml.rels");
                string target = rels.Root.Elements(P + "Relationship").First(e => (string)e.Attribute("Id") == rid).Attribute("Target").Value;
                target = target.StartsWith("/") ? target.Substring(1) : "xl/" + target;

                List<string> shared = new List<string>();
                if (z.GetEntry("xl/sharedStrings.xml") != null)
                    foreach (XElement si in Load(z, "xl/sharedStrings.xml").Root.Elements(M + "si")) shared.Add(Text(si));

                List<List<string>> rows = new List<List<string>>();
                foreach (XElement row in Load(z, target).Root.Element(M + "sheetData").Elements(M + "row"))
                {
                    int ri = row.Attribute("r") != null ? int.Parse(row.Attribute("r").Value) - 1 : rows.Count;
                    while (rows.Count <= ri) rows.Add(new List<string>());
                    List<string> line = rows[ri];
                    foreach (XElement c in row.Elements(M + "c"))
                    {
                        int ci = c.Attribute("r") != null ? ColIndex(c.Attribute("r").Value) : line.Count;
                        while (line.Count <= ci) line.Add("");
                        string t = (string)c.Attribute("t");
                        string v = (string)c.Element(M + "v");
                        if (t == "s") line[ci] = v == null ? "" : shared[int.Parse(v)];
                        else if (t == "inlineStr") line[ci] = c.Element(M + "is") == null ? "" : Text(c.Element(M + "is"));
                        else line[ci] = v ?? "";
                    }
                }
                return rows;
            }
        }

        /// <summary>문자열 항목의 글자: &lt;t&gt; 하나이거나 서식 조각(&lt;r&gt;&lt;t&gt;)들.</summary>
        static string Text(XElement e)
        {
            return string.Concat(e.Elements(M + "t").Concat(e.Elements(M + "r").Elements(M + "t")).Select(t => t.Value));
        }

        static XDocument Load(ZipArchive z, string name)
        {
            using (Stream s = z.GetEntry(name).Open()) return XDocument.Load(s);
        }

        static void Put(ZipArchive z, string name, string xml)
        {
            using (Stream s = z.CreateEntry(name).Open())
            {
                byte[] b = new UTF8Encoding(false).GetBytes(xml);
                s.Write(b, 0, b.Length);
            }
        }

        /// <summary>0 → A, 25 → Z, 26 → AA.</summary>
        static string Col(int c)
        {
            string s = "";
            for (c++; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }

        static int ColIndex(string cellRef)
        {
            int n = 0;
            foreach (char ch in cellRef.TakeWhile(char.IsLetter)) n = n * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            return n - 1;
        }

        /// <summary>엑셀 시트 이름 규칙: 31자 이하, []:*?/\ 는 쓸 수 없다.</summary>
        static string SheetName(string s)
        {
            string n = new string((s ?? "").Select(ch => "[]:*?/\\".IndexOf(ch) >= 0 ? '_' : ch).ToArray());
            return n.Length == 0 ? "Sheet1" : n.Length > 31 ? n.Substring(0, 31) : n;
        }

        /// <summary>열 너비용 글자 수(한글은 두 칸).</summary>
        static int Len(string s) { return (s ?? "").Sum(ch => ch < 128 ? 1 : 2); }
    }
}
