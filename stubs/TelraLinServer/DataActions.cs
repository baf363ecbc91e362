// Stand-in for the TelraLin server's DataAction/{Object} endpoint: applies the rows of the
// form-encoded XML body (insert, update, upsert, delete) and answers one element per row.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace TelraLin.Stubs.TelraLinServer
{
    internal static class DataActions
    {
        /// <summary>
        /// Applies the request. A request that cannot be applied at all (unknown object, action or
        /// field, unreadable body) throws <see cref="RequestException"/>; a row that cannot be applied
        /// gets Success false and its reason, and the others still apply.
        /// </summary>
        public static string Apply(DataStore store, string objectName, IDictionary<string, string> query, string body,
            long userId, out bool changed)
        {
            changed = false;
            ObjectDef obj = store.Object(objectName) ?? throw new RequestException("Unknown object '" + objectName + "'.");

            string action = (Param(query, "action") ?? "").ToLowerInvariant();
            if (action != "insert" && action != "update" && action != "upsert" && action != "delete")
            {
                throw new RequestException("Unknown action '" + Param(query, "action") + "'; use insert, update, upsert or delete.");
            }

            string matchingName = Param(query, "matchingFieldName");
            FieldDef matching = string.IsNullOrEmpty(matchingName) ? obj.Field(DataStore.IdField) : obj.Field(matchingName);
            if (matching == null) { throw new RequestException("Unknown matching field '" + matchingName + "' on object " + obj.Name + "."); }

            // "<field>,true---" per multi-relationship lookup field the body fills.
            foreach (string part in (Param(query, "multiRelationshipsFieldsDataString") ?? "")
                         .Split(new[] { "---" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Split(',')[0].Trim();
                FieldDef f = obj.Field(name);
                if (f == null || !f.IsMultiLookup)
                {
                    throw new RequestException("'" + name + "' is not a multi-relationship lookup field of " + obj.Name + ".");
                }
            }

            XmlElement root = ReadBody(body);
            var rows = root.ChildNodes.OfType<XmlElement>().ToList();
            if (rows.Count == 0) { throw new RequestException("The body holds no " + obj.Name + " row."); }
            foreach (XmlElement row in rows)
            {
                if (!string.Equals(row.Name, objectName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new RequestException("The body holds a <" + row.Name + "> row for DataAction/" + objectName + ".");
                }
            }

            var answers = new List<KeyValuePair<string, IEnumerable<KeyValuePair<string, string>>>>();
            foreach (XmlElement row in rows)
            {
                bool rowChanged;
                answers.Add(new KeyValuePair<string, IEnumerable<KeyValuePair<string, string>>>(
                    objectName, ApplyRow(store, obj, action, matching, row, userId, out rowChanged)));
                changed |= rowChanged;
            }
            return Xml.Rows(answers);
        }

        private static string Param(IDictionary<string, string> query, string name)
        {
            string value;
            return query.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>The XML document RestApiClient posts as the value of the "=" form key.</summary>
        private static XmlElement ReadBody(string body)
        {
            string xml = body ?? "";
            string trimmed = xml.TrimStart();
            if (!trimmed.StartsWith("<", StringComparison.Ordinal))
            {
                var form = HttpUtil.ParseForm(xml);
                string value;
                xml = form.TryGetValue("", out value) ? value : form.Values.FirstOrDefault() ?? "";
            }
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);
                return doc.DocumentElement;
            }
            catch (XmlException ex)
            {
                throw new RequestException("The body is not a readable XML document: " + ex.Message);
            }
        }

        private static List<KeyValuePair<string, string>> ApplyRow(DataStore store, ObjectDef obj, string action,
            FieldDef matching, XmlElement row, long userId, out bool changed)
        {
            changed = false;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string error = null;
            foreach (XmlElement cell in row.ChildNodes.OfType<XmlElement>())
            {
                FieldDef field = obj.Field(cell.Name);
                if (field == null)
                {
                    error = error ?? "Unknown field '" + cell.Name + "' on object " + obj.Name + ".";
                    continue;
                }
                // The text is stored as the XML gives it; the first element of a field counts.
                if (!values.ContainsKey(field.Name)) { values[field.Name] = cell.InnerText; }
            }

            Dictionary<string, string> target = null;
            if (error == null)
            {
                try
                {
                    target = Execute(store, obj, action, matching, values, userId, out changed);
                }
                catch (RequestException ex)
                {
                    error = ex.Message;
                }
            }

            string given;
            var answer = new List<KeyValuePair<string, string>>();
            answer.Add(Cell(DataStore.IdField, target != null ? DataStore.RecordId(target).ToString(CultureInfo.InvariantCulture)
                : values.TryGetValue(DataStore.IdField, out given) ? given : ""));
            if (obj.Has("OutlookId"))
            {
                answer.Add(Cell("OutlookId", target != null ? Get(target, "OutlookId") : values.TryGetValue("OutlookId", out given) ? given : ""));
            }
            answer.Add(Cell(DataStore.ModificationDateField, target != null ? Get(target, DataStore.ModificationDateField) : ""));
            answer.Add(Cell("Success", error == null ? "true" : "false"));
            answer.Add(Cell("ErrorMessage", error ?? ""));
            return answer;
        }

        private static KeyValuePair<string, string> Cell(string name, string value) => new KeyValuePair<string, string>(name, value ?? "");

        private static string Get(IDictionary<string, string> record, string field)
        {
            string value;
            return record.TryGetValue(field, out value) ? value : "";
        }

        /// <summary>Applies one row; returns the record it wrote (or deleted).</summary>
        private static Dictionary<string, string> Execute(DataStore store, ObjectDef obj, string action, FieldDef matching,
            Dictionary<string, string> values, long userId, out bool changed)
        {
            changed = false;
            string key;
            values.TryGetValue(matching.Name, out key);

            if (action == "delete")
            {
                Dictionary<string, string> victim = Match(obj, matching, key, false) ?? Match(obj, matching, key, true)
                    ?? throw new RequestException("No " + obj.Name + " record with " + matching.Name + "=" + key + ".");
                if (DataStore.IsDeleted(obj, victim)) { return victim; }
                if (obj.Has(DataStore.IsDeletedField))
                {
                    victim[DataStore.IsDeletedField] = "true";
                    Touch(obj, victim);
                }
                else
                {
                    obj.Records.Remove(victim);
                    store.Files.RemoveAll(f => string.Equals(f.Object, obj.Name, StringComparison.OrdinalIgnoreCase)
                                               && f.RecordId == DataStore.RecordId(victim));
                }
                changed = true;
                return victim;
            }

            Dictionary<string, string> existing = null;
            if (action == "update")
            {
                existing = Match(obj, matching, key, false)
                    ?? throw new RequestException("No " + obj.Name + " record with " + matching.Name + "=" + key + ".");
            }
            else if (action == "upsert" && !string.IsNullOrWhiteSpace(key))
            {
                existing = Match(obj, matching, key, false);
            }

            var record = existing == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(existing, StringComparer.OrdinalIgnoreCase);

            foreach (var pair in values)
            {
                FieldDef field = obj.Field(pair.Key);
                // The server keeps Id, ModificationDate and IsDeleted; files change through UploadFile only.
                if (IsSystem(field) || !field.IsEditable || field.IsFormula || field.IsFile) { continue; }
                string error;
                string value = Values.Normalize(field, pair.Value, out error);
                if (error != null) { throw new RequestException(error); }
                if (field.Name == DataStore.OwnerIdField && value.Length == 0) { continue; }
                if (field.IsLookup && value.Length > 0)
                {
                    foreach (string id in value.Split(','))
                    {
                        if (!store.Exists(field.RelatedObjects, long.Parse(id, CultureInfo.InvariantCulture)))
                        {
                            throw new RequestException("No " + field.RelatedToObject + " record with Id " + id + " for " + field.Name + ".");
                        }
                    }
                }
                if (value.Length == 0) { record.Remove(field.Name); } else { record[field.Name] = value; }
            }

            if (existing == null && obj.Has(DataStore.OwnerIdField) && string.IsNullOrEmpty(Get(record, DataStore.OwnerIdField)) && userId > 0)
            {
                record[DataStore.OwnerIdField] = userId.ToString(CultureInfo.InvariantCulture);
            }

            foreach (FieldDef field in obj.Fields)
            {
                if (IsSystem(field)) { continue; }
                string value = Get(record, field.Name);
                if (field.IsRequired && value.Length == 0)
                {
                    throw new RequestException("Required field " + field.Name + " has no value.");
                }
                if (field.IsUnique && value.Length > 0 && obj.Records.Any(r => !ReferenceEquals(r, existing)
                        && !DataStore.IsDeleted(obj, r) && string.Equals(Get(r, field.Name), value, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new RequestException("Another " + obj.Name + " record already has " + field.Name + " '" + value + "'.");
                }
            }

            if (existing == null)
            {
                record[DataStore.IdField] = (store.NextId++).ToString(CultureInfo.InvariantCulture);
                if (obj.Has(DataStore.IsDeletedField)) { record[DataStore.IsDeletedField] = "false"; }
                obj.Records.Add(record);
            }
            else
            {
                existing.Clear();
                foreach (var pair in record) { existing[pair.Key] = pair.Value; }
                record = existing;
            }
            Touch(obj, record);
            changed = true;
            return record;
        }

        private static bool IsSystem(FieldDef field) =>
            field.Name == DataStore.IdField || field.Name == DataStore.ModificationDateField || field.Name == DataStore.IsDeletedField;

        public static void Touch(ObjectDef obj, IDictionary<string, string> record)
        {
            if (obj.Has(DataStore.ModificationDateField)) { record[DataStore.ModificationDateField] = Values.Now(); }
        }

        /// <summary>The record whose <paramref name="field"/> holds <paramref name="key"/>.</summary>
        private static Dictionary<string, string> Match(ObjectDef obj, FieldDef field, string key, bool includeDeleted)
        {
            if (string.IsNullOrWhiteSpace(key)) { return null; }
            string error;
            string value = Values.Normalize(field, key, out error);
            if (error != null || string.IsNullOrEmpty(value)) { return null; }
            return obj.Records.FirstOrDefault(r => (includeDeleted || !DataStore.IsDeleted(obj, r))
                                                   && string.Equals(Get(r, field.Name), value, StringComparison.OrdinalIgnoreCase));
        }
    }
}
