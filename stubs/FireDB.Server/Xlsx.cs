// Stand-in for the FireDB server: the plainest XLSX workbook (Office Open XML, one worksheet) written and
// read with the platform's zip and XML classes: text as inline or shared strings, numbers and booleans as such.
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace FireDB.Server;

/// <summary>
/// Writes rows as a one-sheet XLSX package and reads back xl/worksheets/sheet1.xml. Writing turns
/// null into an empty cell, booleans into t="b" cells, numbers into invariant-culture values and
/// anything else into inline strings, using A1-style references from Column (index 0 is A, 26 is
/// AA). Reading fills skipped columns with null and resolves inline strings, shared strings, "str"
/// and boolean cells; a whole number comes back as long and any other number as double.
/// </summary>
public static class Xlsx
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public static byte[] Write(List<List<JsonNode?>> rows)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            void Part(string name, string xml) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(xml); }
            Part("[Content_Types].xml", """<?xml version="1.0" encoding="UTF-8"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/></Types>""");
            Part("_rels/.rels", $"""<?xml version="1.0" encoding="UTF-8"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="{Relationships}/officeDocument" Target="xl/workbook.xml"/></Relationships>""");
            Part("xl/workbook.xml", $"""<?xml version="1.0" encoding="UTF-8"?><workbook xmlns="{Main}" xmlns:r="{Relationships}"><sheets><sheet name="Daten" sheetId="1" r:id="rId1"/></sheets></workbook>""");
            Part("xl/_rels/workbook.xml.rels", $"""<?xml version="1.0" encoding="UTF-8"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="{Relationships}/worksheet" Target="worksheets/sheet1.xml"/></Relationships>""");
            var data = new XElement(Main + "sheetData", rows.Select((row, r) => new XElement(Main + "row", new XAttribute("r", r + 1),
                row.Select((value, c) => Cell($"{Column(c)}{r + 1}", value)))));
            Part("xl/worksheets/sheet1.xml", new XDocument(new XElement(Main + "worksheet", data)).ToString(SaveOptions.DisableFormatting));
        }
        return buffer.ToArray();
    }

    /// <summary>The rows as text cells, the first row the header.</summary>
    public static byte[] Write(IEnumerable<IEnumerable<string>> rows) => Write([.. rows.Select(r => r.Select(v => (JsonNode?)JsonValue.Create(v)).ToList())]);

    private static XElement Cell(string reference, JsonNode? value) => value switch
    {
        null => new XElement(Main + "c", new XAttribute("r", reference)),
        JsonValue v when v.TryGetValue<bool>(out var b) => new XElement(Main + "c", new XAttribute("r", reference), new XAttribute("t", "b"), new XElement(Main + "v", b ? 1 : 0)),
        JsonValue v when v.TryGetValue<double>(out var n) => new XElement(Main + "c", new XAttribute("r", reference), new XElement(Main + "v", n.ToString(System.Globalization.CultureInfo.InvariantCulture))),
        _ => new XElement(Main + "c", new XAttribute("r", reference), new XAttribute("t", "inlineStr"),
            new XElement(Main + "is", new XElement(Main + "t", value is JsonValue v && v.TryGetValue<string>(out var text) ? text : value.ToJsonString().Trim('"')))),
    };

    /// <summary>The first worksheet's rows, each cell at its column (empty cells null).</summary>
    public static List<List<JsonNode?>> Read(Stream stream)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        XDocument Load(string name) { using var s = zip.GetEntry(name)!.Open(); return XDocument.Load(s); }
        var shared = zip.GetEntry("xl/sharedStrings.xml") is null ? [] : Load("xl/sharedStrings.xml").Root!.Elements(Main + "si").Select(si => string.Concat(si.Descendants(Main + "t").Select(t => t.Value))).ToList();
        return Load("xl/worksheets/sheet1.xml").Descendants(Main + "row").Select(row =>
        {
            var cells = new List<JsonNode?>();
            foreach (var c in row.Elements(Main + "c"))
            {
                var column = ColumnIndex((string?)c.Attribute("r") ?? Column(cells.Count));
                while (cells.Count < column) cells.Add(null);
                var v = (string?)c.Element(Main + "v");
                cells.Add((string?)c.Attribute("t") switch
                {
                    "inlineStr" => JsonValue.Create(string.Concat(c.Descendants(Main + "t").Select(t => t.Value))),
                    "s" => JsonValue.Create(shared[int.Parse(v!)]),
                    "str" => JsonValue.Create(v),
                    "b" => JsonValue.Create(v == "1"),
                    _ when v is null => null,
                    _ when long.TryParse(v, out var whole) => JsonValue.Create(whole),
                    _ => JsonValue.Create(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)),
                });
            }
            return cells;
        }).ToList();
    }

    private static string Column(int index) => index < 26 ? ((char)('A' + index)).ToString() : Column(index / 26 - 1) + (char)('A' + index % 26);

    private static int ColumnIndex(string reference) => reference.TakeWhile(char.IsLetter).Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1) - 1;
}
