// Stand-in for the TelraLin server's database: the objects, their fields and records, and the
// files stored on File fields. Loaded from the seed (or the data file), written back as JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TelraLin.Stubs.TelraLinServer
{
    internal sealed class FieldDef
    {
        public string Name;
        public string Label;
        public string DataType;
        public bool IsEditable;
        public bool IsRequired;
        public bool IsUnique;
        public int Length;
        public bool IsFormula;
        public string RelatedToObject;

        public bool IsLookup => DataType == "LookupRelationship" || DataType == "LookupMultiRelationships";
        public bool IsMultiLookup => DataType == "LookupMultiRelationships";
        public bool IsDateTime => DataType == "DateTime";
        public bool IsDate => DataType == "Date";
        public bool IsCheckbox => DataType == "Checkbox";
        public bool IsFile => DataType == "File";

        public bool IsNumber =>
            DataType == "AutoNumber" || DataType == "Number" || DataType == "Currency" || DataType == "Percent"
            || DataType == "RollUpSummary" || DataType == "IconRating";

        public IEnumerable<string> RelatedObjects =>
            (RelatedToObject ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0);
    }

    internal sealed class ObjectDef
    {
        public string Name;
        public string Label;
        public List<FieldDef> Fields = new List<FieldDef>();
        public List<Dictionary<string, string>> Records = new List<Dictionary<string, string>>();

        public FieldDef Field(string name) =>
            Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string name) => Field(name) != null;
    }

    internal sealed class StoredFile
    {
        public string Object;
        public string Field;
        public long RecordId;
        public string FileName;
        public byte[] Content;
    }

    internal sealed class DataStore
    {
        public const string IdField = "Id";
        public const string ModificationDateField = "ModificationDate";
        public const string IsDeletedField = "IsDeleted";
        public const string OwnerIdField = "OwnerId";

        public readonly List<ObjectDef> Objects = new List<ObjectDef>();
        public readonly List<StoredFile> Files = new List<StoredFile>();
        public long NextId = 1;

        public ObjectDef Object(string name) =>
            Objects.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));

        public Dictionary<string, string> FindById(ObjectDef obj, long id) =>
            obj.Records.FirstOrDefault(r => RecordId(r) == id);

        public static long RecordId(IDictionary<string, string> record)
        {
            string text;
            long id;
            return record.TryGetValue(IdField, out text) && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id) ? id : 0;
        }

        public static bool IsDeleted(ObjectDef obj, IDictionary<string, string> record)
        {
            string text;
            return obj.Has(IsDeletedField) && record.TryGetValue(IsDeletedField, out text) && text == "true";
        }

        /// <summary>Whether any object holds a record with this id (ids are unique across objects).</summary>
        public bool Exists(IEnumerable<string> objectNames, long id)
        {
            foreach (string name in objectNames)
            {
                ObjectDef obj = Object(name);
                if (obj != null && FindById(obj, id) != null) { return true; }
            }
            return false;
        }

        public StoredFile FindFile(ObjectDef obj, FieldDef field, long id) =>
            Files.FirstOrDefault(f => string.Equals(f.Object, obj.Name, StringComparison.OrdinalIgnoreCase)
                                      && string.Equals(f.Field, field.Name, StringComparison.OrdinalIgnoreCase)
                                      && f.RecordId == id);

        // ---------------------------------------------------------------- loading

        public static DataStore Load(string json, bool fromSeed)
        {
            var root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as IDictionary<string, object>;
            if (root == null) { throw new InvalidDataException("The data file is not a JSON object."); }

            var store = new DataStore();
            foreach (IDictionary<string, object> o in List(root, "Objects"))
            {
                var obj = new ObjectDef { Name = Str(o, "Name"), Label = Str(o, "Label") ?? Str(o, "Name") };
                foreach (IDictionary<string, object> f in List(o, "Fields"))
                {
                    obj.Fields.Add(new FieldDef
                    {
                        Name = Str(f, "Name"),
                        Label = Str(f, "Label") ?? Str(f, "Name"),
                        DataType = Str(f, "DataType") ?? "Text",
                        IsEditable = Bool(f, "IsEditable"),
                        IsRequired = Bool(f, "IsRequired"),
                        IsUnique = Bool(f, "IsUnique"),
                        Length = Int(f, "Length"),
                        IsFormula = Bool(f, "IsFormula"),
                        RelatedToObject = Str(f, "RelatedToObject"),
                    });
                }
                if (!obj.Has(IdField)) { throw new InvalidDataException("Object " + obj.Name + " has no Id field."); }
                store.Objects.Add(obj);

                foreach (IDictionary<string, object> r in List(o, "Records"))
                {
                    var record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var pair in r)
                    {
                        FieldDef field = obj.Field(pair.Key);
                        if (field == null) { throw new InvalidDataException("Unknown field " + obj.Name + "." + pair.Key + " in a record."); }
                        string text = ScalarText(pair.Value);
                        if (fromSeed && (field.IsDateTime || field.IsDate)) { text = ResolveRelativeDate(text, field.IsDate); }
                        string error;
                        string value = Values.Normalize(field, text, out error);
                        if (error != null) { throw new InvalidDataException(obj.Name + "." + field.Name + ": " + error); }
                        if (!string.IsNullOrEmpty(value)) { record[field.Name] = value; }
                    }
                    long id = RecordId(record);
                    if (id <= 0) { throw new InvalidDataException("A record of " + obj.Name + " has no numeric Id."); }
                    obj.Records.Add(record);
                    store.NextId = Math.Max(store.NextId, id + 1);
                }
            }

            foreach (IDictionary<string, object> f in List(root, "Files"))
            {
                long id;
                long.TryParse(ScalarText(JsonValue(f, "RecordId")), NumberStyles.None, CultureInfo.InvariantCulture, out id);
                store.Files.Add(new StoredFile
                {
                    Object = Str(f, "Object"),
                    Field = Str(f, "Field"),
                    RecordId = id,
                    FileName = Str(f, "FileName"),
                    Content = Convert.FromBase64String(Str(f, "Content") ?? ""),
                });
            }

            long next;
            if (long.TryParse(ScalarText(JsonValue(root, "NextId")), NumberStyles.None, CultureInfo.InvariantCulture, out next))
            {
                store.NextId = Math.Max(store.NextId, next);
            }
            return store;
        }

        /// <summary>
        /// Seed dates may be written relative to the day the data is created: "today", "today+3 14:00",
        /// "today-1 09:30" (UTC), so the seeded events fall inside a sync window whenever it runs.
        /// </summary>
        private static string ResolveRelativeDate(string text, bool dateOnly)
        {
            Match m = Regex.Match(text ?? "", @"^today(?:([+-]\d+))?(?:\s+(\d{1,2}):(\d{2}))?$", RegexOptions.IgnoreCase);
            if (!m.Success) { return text; }
            DateTime day = DateTime.UtcNow.Date.AddDays(m.Groups[1].Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0);
            if (m.Groups[2].Success)
            {
                day = day.AddHours(int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))
                         .AddMinutes(int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
            }
            return dateOnly ? day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : Values.FormatInstant(day);
        }

        private static IEnumerable<IDictionary<string, object>> List(IDictionary<string, object> obj, string key)
        {
            object value = JsonValue(obj, key);
            return value is IEnumerable items && !(value is string)
                ? items.OfType<IDictionary<string, object>>()
                : Enumerable.Empty<IDictionary<string, object>>();
        }

        private static object JsonValue(IDictionary<string, object> obj, string key)
        {
            object value;
            return obj != null && obj.TryGetValue(key, out value) ? value : null;
        }

        private static string Str(IDictionary<string, object> obj, string key) => ScalarText(JsonValue(obj, key));

        private static bool Bool(IDictionary<string, object> obj, string key)
        {
            object value = JsonValue(obj, key);
            return value is bool b ? b : string.Equals(ScalarText(value), "true", StringComparison.OrdinalIgnoreCase);
        }

        private static int Int(IDictionary<string, object> obj, string key)
        {
            int value;
            return int.TryParse(ScalarText(JsonValue(obj, key)), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static string ScalarText(object value)
        {
            if (value == null) { return null; }
            if (value is bool b) { return b ? "true" : "false"; }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // ---------------------------------------------------------------- saving

        /// <summary>The whole store as JSON: one line per field and per record, so a run can be read.</summary>
        public string ToJson()
        {
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var sb = new StringBuilder();
            sb.Append("{\n  \"NextId\": ").Append(NextId.ToString(CultureInfo.InvariantCulture)).Append(",\n  \"Objects\": [");
            for (int i = 0; i < Objects.Count; i++)
            {
                ObjectDef obj = Objects[i];
                sb.Append(i == 0 ? "\n" : ",\n");
                sb.Append("    {\n      \"Name\": ").Append(json.Serialize(obj.Name))
                  .Append(",\n      \"Label\": ").Append(json.Serialize(obj.Label))
                  .Append(",\n      \"Fields\": [");
                AppendLines(sb, obj.Fields.Select(f => json.Serialize(FieldJson(f))), "        ");
                sb.Append("],\n      \"Records\": [");
                AppendLines(sb, obj.Records.Select(r => json.Serialize(obj.Fields
                    .Where(f => r.ContainsKey(f.Name) && !string.IsNullOrEmpty(r[f.Name]))
                    .ToDictionary(f => f.Name, f => r[f.Name]))), "        ");
                sb.Append("]\n    }");
            }
            sb.Append("\n  ],\n  \"Files\": [");
            AppendLines(sb, Files.Select(f => json.Serialize(new Dictionary<string, object>
            {
                { "Object", f.Object }, { "Field", f.Field }, { "RecordId", f.RecordId },
                { "FileName", f.FileName }, { "Content", Convert.ToBase64String(f.Content ?? new byte[0]) },
            })), "    ");
            sb.Append("]\n}\n");
            return sb.ToString();
        }

        public static Dictionary<string, object> FieldJson(FieldDef f)
        {
            return new Dictionary<string, object>
            {
                { "Name", f.Name },
                { "Label", f.Label },
                { "DataType", f.DataType },
                { "IsEditable", f.IsEditable },
                { "IsRequired", f.IsRequired },
                { "IsUnique", f.IsUnique },
                { "Length", f.Length },
                { "IsFormula", f.IsFormula },
                { "RelatedToObject", f.IsLookup ? f.RelatedToObject : null },
            };
        }

        private static void AppendLines(StringBuilder sb, IEnumerable<string> lines, string indent)
        {
            bool any = false;
            foreach (string line in lines)
            {
                sb.Append(any ? ",\n" : "\n").Append(indent).Append(line);
                any = true;
            }
            if (any) { sb.Append('\n').Append(indent.Substring(2)); }
        }

        public void Save(string path)
        {
            string full = Path.GetFullPath(path);
            string dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }
            string temp = full + ".tmp";
            File.WriteAllText(temp, ToJson(), new UTF8Encoding(false));
            if (File.Exists(full)) { File.Delete(full); }
            File.Move(temp, full);
        }
    }
}
