using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TelraLin.OutlookPlugin.CirrusData;

namespace TelraLin.OutlookPlugin.EmailLinking
{
    /// <summary>
    /// Adds an Outlook e-mail to TelraLin as an <c>Email</c> record and links it to the CRM
    /// records an adviser chooses. The e-mail object is described at runtime and the records it can
    /// be linked to come from the objects the organization is configured for (see
    /// <see cref="AdminSettings.EmailParentObject"/> and the <c>EmailJoin*</c> settings).
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public sealed class EmailLinkService
    {
        public const string EmailObjectName = "Email";
        public const string DocumentObjectName = "Document";

        /// <summary>The most records a name search returns.</summary>
        public const int MaxSearchResults = 25;

        private const int MaxAddressesToMatch = 10;
        private const int MaxEmailFieldsPerObject = 3;
        private const int MaxMatchesPerObject = 5;

        private const int DefaultTextLength = 255;
        private const int DefaultBodyLength = 32768;
        private static readonly Regex AddressPattern = new Regex(@"^[A-Za-z0-9._+\-']+@[A-Za-z0-9.\-]+$");

        /// <summary>How far apart two send times may be for a stored e-mail to count as the same one.</summary>
        private static readonly TimeSpan SameEmailTolerance = TimeSpan.FromMinutes(2);

        /// <summary>Objects that are never offered as link targets.</summary>
        private static readonly HashSet<string> NonRecordObjects =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "User", "Group", "Email" };

        private const int SearchPageSize = 1000;
        private const int MaxRecordsScanned = 10000;

        /// <summary>
        /// Every public method takes this lock, because the lazy fields and caches are not
        /// thread-safe.
        /// </summary>
        private readonly object _sync = new object();

        private readonly IApiClient _api;
        private readonly Dictionary<string, IList<string>> _emailFieldsByObject =
            new Dictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<KeyValuePair<string, string>>> _namesByObject =
            new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);

        private IList<FieldDescriptor> _emailFields;
        private LinkModel _model;

        public EmailLinkService(IApiClient api)
        {
            if (api == null) { throw new ArgumentNullException("api"); }
            _api = api;
        }

        private IList<FieldDescriptor> EmailFields
        {
            // Field lists and the model are built once, on first use, and kept for the session; a
            // model whose link object could not be read is built again on the next use.
            get { return _emailFields ?? (_emailFields = _api.GetObjectFields(EmailObjectName)); }
        }

        private LinkModel Model
        {
            get { return _model != null && _model.JoinError == null ? _model : (_model = ResolveModel()); }
        }

        /// <summary>
        /// Works out how e-mails can be linked on this organization: the parent lookup on the e-mail
        /// object and, when configured, the link object with its relationship and multi-lookup fields.
        /// </summary>
        private LinkModel ResolveModel()
        {
            LinkModel model = new LinkModel();

            FieldDescriptor? parent = FindField(EmailFields, AdminSettings.EmailParentField, true);
            string parentObject = AdminSettings.EmailParentObject;
            // The parent field is used only if it is an editable lookup whose related types
            // include the configured parent object.
            if (parent.HasValue && parentObject != null &&
                SplitTypes(parent.Value.RelatedObjectTypes).Contains(parentObject, StringComparer.OrdinalIgnoreCase))
            {
                model.ParentField = parent.Value.Name;
                // The object name is taken as the field spells it, not as the setting spells it.
                model.ParentObject = SplitTypes(parent.Value.RelatedObjectTypes).First(
                    t => string.Equals(t, parentObject, StringComparison.OrdinalIgnoreCase));
            }

            string joinObject = AdminSettings.EmailJoinObject;
            if (joinObject != null)
            {
                try
                {
                    IList<FieldDescriptor> joinFields = _api.GetObjectFields(joinObject);
                    FieldDescriptor? emailField = FindField(joinFields, AdminSettings.EmailJoinEmailField, true);
                    FieldDescriptor? recordField = FindField(joinFields, AdminSettings.EmailJoinRecordField, true);
                    // The link object is used only if its e-mail field points at Email; otherwise
                    // links are only possible through the parent field.
                    if (emailField.HasValue && recordField.HasValue && emailField.Value.IsRelatedTo(EmailObjectName))
                    {
                        model.JoinObject = joinObject;
                        model.JoinEmailField = emailField.Value.Name;
                        model.JoinRecordField = recordField.Value.Name;
                        model.JoinTypes = SplitTypes(recordField.Value.RelatedObjectTypes).ToList();
                        model.HasJoinName = FindField(joinFields, "Name", false).HasValue;
                        model.JoinMultiLookups = MultiLookupNames(joinFields);
                    }
                }
                catch (Exception ex)
                {
                    model.JoinError = ex.Message;
                }
            }

            return model;
        }

        /// <summary>The usable definition of <paramref name="name"/> among <paramref name="fields"/>, if any.</summary>
        private static FieldDescriptor? FindField(IEnumerable<FieldDescriptor> fields, string name, bool lookupOnly)
        {
            if (string.IsNullOrEmpty(name) || fields == null) { return null; }
            foreach (FieldDescriptor field in fields)
            {
                if (!string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase)) { continue; }
                if (field.IsDeleted || !field.IsEditable) { continue; }
                if (lookupOnly && field.DataType != FieldDataType.LookupRelationship
                               && field.DataType != FieldDataType.LookupMultiRelationships) { continue; }
                return field;
            }
            return null;
        }

        /// <summary>The names of the multi-relationship lookup fields among <paramref name="fields"/>.</summary>
        private static List<string> MultiLookupNames(IEnumerable<FieldDescriptor> fields)
        {
            return fields
                .Where(f => !f.IsDeleted && f.DataType == FieldDataType.LookupMultiRelationships)
                .Select(f => f.Name)
                .ToList();
        }

        private static IEnumerable<string> SplitTypes(string relatedObjectTypes)
        {
            return (relatedObjectTypes ?? "")
                .Split(',')
                .Select(t => t.Trim())
                .Where(t => t.Length > 0 && IsSafeName(t) && !NonRecordObjects.Contains(t))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The objects an e-mail can be linked to, in the order they are offered: the parent object
        /// first, then any others the link object can point at.
        /// </summary>
        public IList<LinkTarget> GetLinkTargets()
        {
            lock (_sync) { return GetLinkTargetsCore(); }
        }

        private IList<LinkTarget> GetLinkTargetsCore()
        {
            LinkModel model = Model;
            List<LinkTarget> targets = new List<LinkTarget>();

            if (model.ParentObject != null)
            {
                targets.Add(new LinkTarget { ObjectName = model.ParentObject, IsParent = true });
            }
            foreach (string type in model.JoinTypes)
            {
                // The parent object is listed once even if the link object can also point at it.
                if (!targets.Any(t => string.Equals(t.ObjectName, type, StringComparison.OrdinalIgnoreCase)))
                {
                    targets.Add(new LinkTarget { ObjectName = type });
                }
            }
            return targets;
        }

        /// <summary>
        /// Finds CRM records whose stored e-mail addresses match those in the selected e-mail.
        /// </summary>
        public IList<LinkedRecord> FindMatches(EmailSnapshot email, IList<LinkTarget> targets)
        {
            lock (_sync) { return FindMatchesCore(email, targets); }
        }

        private IList<LinkedRecord> FindMatchesCore(EmailSnapshot email, IList<LinkTarget> targets)
        {
            List<LinkedRecord> matches = new List<LinkedRecord>();
            IList<string> addresses = GetCounterpartyAddresses(email);
            if (addresses.Count == 0 || targets == null) { return matches; }

            foreach (LinkTarget target in targets)
            {
                try
                {
                    HashSet<string> seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string emailField in GetEmailFields(target.ObjectName))
                    {
                        // All addresses are ORed into one query for each e-mail field; the field
                        // names already passed IsSafeName, and the values go through
                        // SqlText.Quote.
                        string where = string.Join(" or ",
                            addresses.Select(a => emailField + "=" + SqlText.Quote(a)));

                        foreach (IDictionary<string, string> row in _api.QueryRecords(
                                     target.ObjectName,
                                     new[] { "Id", "Name", emailField },
                                     where,
                                     MaxMatchesPerObject,
                                     0))
                        {
                            string id = ReadId(row);
                            // A row with an Id already seen in an earlier field of the same object
                            // is skipped, so each record is listed once per object.
                            if (string.IsNullOrEmpty(id) || !seenIds.Add(id)) { continue; }

                            string name;
                            row.TryGetValue("Name", out name);

                            string address;
                            row.TryGetValue(emailField, out address);

                            matches.Add(new LinkedRecord
                            {
                                Target = target,
                                Id = id,
                                Name = name,
                                MatchedBy = addresses.FirstOrDefault(
                                    a => string.Equals(a, (address ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                                           ?? address,
                            });
                        }

                        // Each field returns up to 5 rows. Stopping once 5 distinct records are
                        // found caps each object near 5, though the last field may still push it
                        // to 10.
                        if (seenIds.Count >= MaxMatchesPerObject) { break; }
                    }
                }
                catch (Exception)
                {
                }
            }
            return matches;
        }

        /// <summary>
        /// The e-mail fields on <paramref name="objectName"/> that are searched for matching addresses.
        /// Cached for the session.
        /// </summary>
        private IList<string> GetEmailFields(string objectName)
        {
            IList<string> fields;
            if (!_emailFieldsByObject.TryGetValue(objectName, out fields))
            {
                // At most 3 e-mail fields per object are searched, and only names made of letters,
                // digits and '_', since names are put into query text.
                fields = _api.GetObjectFields(objectName)
                    .Where(f => !f.IsDeleted && f.DataType == FieldDataType.TextEmail && IsSafeName(f.Name))
                    .Select(f => f.Name)
                    .Take(MaxEmailFieldsPerObject)
                    .ToList();
                _emailFieldsByObject[objectName] = fields;
            }
            return fields;
        }

        private static bool IsSafeName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.All(c => char.IsLetterOrDigit(c) || c == '_');
        }

        /// <summary>
        /// The other parties on the message: the sender of an inbound e-mail, and every To/Cc recipient.
        /// The mailbox owner is dropped because they are on both sides of every thread.
        /// </summary>
        internal static IList<string> GetCounterpartyAddresses(EmailSnapshot email)
        {
            List<string> addresses = new List<string>();
            // A sent e-mail's From is the owner, so only received mail adds the sender.
            if (!email.IsSent)
            {
                addresses.AddRange(SplitAddresses(email.From));
            }
            addresses.AddRange(SplitAddresses(email.To));
            addresses.AddRange(SplitAddresses(email.Cc));

            string own = (email.OwnAddress ?? "").Trim();
            return addresses
                .Where(a => !string.Equals(a, own, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxAddressesToMatch)
                .ToList();
        }

        private static IEnumerable<string> SplitAddresses(string list)
        {
            if (string.IsNullOrWhiteSpace(list)) { yield break; }
            foreach (string raw in list.Split(',', ';'))
            {
                string trimmed = raw.Trim();
                if (AddressPattern.IsMatch(trimmed)) { yield return trimmed; }
            }
        }

        /// <summary>
        /// Finds records of <paramref name="target"/> whose stored name contains the adviser's text —
        /// for e-mails that cannot be matched by address automatically.
        /// </summary>
        public IList<LinkedRecord> Search(LinkTarget target, string text)
        {
            lock (_sync) { return SearchCore(target, text); }
        }

        private IList<LinkedRecord> SearchCore(LinkTarget target, string text)
        {
            string term = (text ?? "").Trim();
            if (target == null || term.Length == 0) { return new List<LinkedRecord>(); }

            // Names are matched on the client, ignoring case and accents; names starting with the text come first.
            CompareInfo compare = CultureInfo.InvariantCulture.CompareInfo;
            const CompareOptions Options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

            // Both case and accents are ignored when matching, e.g. "jose" finds "José"; names
            // that start with the text come first, then by name.
            return GetRecordNames(target.ObjectName)
                .Where(r => !string.IsNullOrEmpty(r.Value) && compare.IndexOf(r.Value, term, Options) >= 0)
                .OrderBy(r => compare.IsPrefix(r.Value, term, Options) ? 0 : 1)
                .ThenBy(r => r.Value, StringComparer.CurrentCultureIgnoreCase)
                .Take(MaxSearchResults)
                .Select(r => new LinkedRecord { Target = target, Id = r.Key, Name = r.Value })
                .ToList();
        }

        /// <summary>
        /// The Id and Name of the records of <paramref name="objectName"/>, read a page at a time up to
        /// <see cref="MaxRecordsScanned"/>. Cached for the session.
        /// </summary>
        private List<KeyValuePair<string, string>> GetRecordNames(string objectName)
        {
            List<KeyValuePair<string, string>> names;
            if (_namesByObject.TryGetValue(objectName, out names)) { return names; }

            names = new List<KeyValuePair<string, string>>();
            // Reads pages of 1000, at most 10000 rows, so records past that are never found by
            // search. The cache is not refreshed during the session.
            for (int offset = 0; offset < MaxRecordsScanned; offset += SearchPageSize)
            {
                IList<IDictionary<string, string>> rows = _api.QueryRecords(
                    objectName, new[] { "Id", "Name" }, "Id>0", SearchPageSize, offset);

                foreach (IDictionary<string, string> row in rows)
                {
                    string id = ReadId(row);
                    if (string.IsNullOrEmpty(id)) { continue; }

                    string name;
                    row.TryGetValue("Name", out name);
                    names.Add(new KeyValuePair<string, string>(id, name));
                }

                // A short page is the last one; a full page at exactly 10000 rows ends the loop
                // anyway.
                if (rows.Count < SearchPageSize) { break; }
            }

            _namesByObject[objectName] = names;
            return names;
        }

        /// <summary>
        /// Adds the e-mail as a record and links it to each of <paramref name="records"/>. When a record
        /// of the parent object is among them, it is set on the e-mail's parent field; the others are
        /// linked through the link object.
        /// </summary>
        public AddEmailResult AddEmail(EmailSnapshot email, IList<LinkedRecord> records, IList<EmailAttachment> attachments)
        {
            lock (_sync) { return AddEmailCore(email, records, attachments); }
        }

        private AddEmailResult AddEmailCore(
            EmailSnapshot email, IList<LinkedRecord> records, IList<EmailAttachment> attachments)
        {
            if (email == null) { throw new ArgumentNullException("email"); }
            if (records == null || records.Count == 0) { throw new ArgumentException("Choose at least one record.", "records"); }

            LinkModel model = Model;
            AddEmailResult result = new AddEmailResult();
            // Duplicate picks of the same record are removed, comparing the object name
            // case-insensitively and the Id exactly; the first pick is kept.
            records = records
                .GroupBy(r => r.Target.ObjectName.ToUpperInvariant() + "|" + r.Id)
                .Select(g => g.First())
                .ToList();

            IDictionary<string, string> fields = BuildFields(email);

            string emailId;
            List<LinkedRecord> toLink;

            // An e-mail already stored with the same sender, subject and send time is reused, and the
            // records it is already linked to are skipped.
            Tuple<string, HashSet<string>> existing = FindExistingEmail(email, fields);

            if (existing == null)
            {
                // Only the first record of the parent object goes in the parent field; any others
                // of that object are linked through the link object.
                LinkedRecord parent = model.ParentObject == null ? null
                    : records.FirstOrDefault(r => string.Equals(r.Target.ObjectName, model.ParentObject, StringComparison.OrdinalIgnoreCase));

                // Stops before inserting anything, so no unlinked e-mail is left behind when there
                // is neither a parent nor a link object.
                if (parent == null && !model.JoinAvailable)
                {
                    throw new InvalidOperationException(model.JoinMissing);
                }

                if (parent != null) { fields[model.ParentField] = parent.Id; }
                emailId = _api.InsertRecord(EmailObjectName, fields, MultiLookupNames(EmailFields));
                // The parent link is made by the insert itself, so it is counted here and not in
                // the loop.
                if (parent != null) { result.Added++; }
                toLink = records.Where(r => r != parent).ToList();
            }
            else
            {
                emailId = existing.Item1;
                HashSet<string> linked = existing.Item2;
                // Compared by Id only, so records of different objects that share an Id count as
                // already linked.
                toLink = records.Where(r => !linked.Contains(r.Id)).ToList();
                result.AlreadyAdded += records.Count - toLink.Count;
            }

            foreach (LinkedRecord record in toLink)
            {
                // Only reachable for a reused e-mail. A new e-mail with no link object has already
                // thrown above.
                if (!model.JoinAvailable)
                {
                    result.Errors.Add(Describe(record) + ": " + model.JoinMissing);
                    continue;
                }

                try
                {
                    Dictionary<string, string> links = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        { model.JoinEmailField, emailId },
                        { model.JoinRecordField, record.Id },
                    };
                    // The link's Name is the stored subject cut to 255 characters.
                    if (model.HasJoinName) { links["Name"] = Truncate(fields["Subject"], DefaultTextLength); }

                    _api.InsertRecord(model.JoinObject, links, model.JoinMultiLookups);
                    result.Added++;
                }
                catch (Exception ex) { result.Errors.Add(Describe(record) + ": " + ex.Message); }
            }

            // When the e-mail already existed, attachments with names already stored are skipped.
            UploadAttachments(emailId, existing != null, attachments, result);
            return result;
        }

        private static string Describe(LinkedRecord record)
        {
            return record.Target.ObjectName + " " + record;
        }

        /// <summary>
        /// The stored e-mail from the same sender, with the same subject and a send time within
        /// <see cref="SameEmailTolerance"/> of the one being added, together with the records it already
        /// links to. Returns null when there is no match or the check fails.
        /// </summary>
        private Tuple<string, HashSet<string>> FindExistingEmail(EmailSnapshot email, IDictionary<string, string> fields)
        {
            LinkModel model = Model;
            string id = null;
            HashSet<string> linked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                string sender;
                // Without a stored sender no duplicate can be found, so a new e-mail is always
                // inserted.
                if (!fields.TryGetValue("From", out sender) || string.IsNullOrEmpty(sender)) { return null; }

                string subject = fields["Subject"];
                string[] columns = model.ParentField != null
                    ? new[] { "Id", "Subject", "SendDate", model.ParentField }
                    : new[] { "Id", "Subject", "SendDate" };

                // Only the first 500 e-mails from the sender are checked; a matching one beyond
                // that is not found and a second copy is inserted.
                foreach (IDictionary<string, string> row in _api.QueryRecords(
                             EmailObjectName, columns, "From=" + SqlText.Quote(sender), 500, 0))
                {
                    string storedSubject;
                    if (!row.TryGetValue("Subject", out storedSubject)
                        || !string.Equals((storedSubject ?? "").Trim(), subject.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string sent;
                    DateTimeOffset stored;
                    if (!row.TryGetValue("SendDate", out sent)
                        || !DateTimeOffset.TryParse(sent, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out stored)
                        || (stored.LocalDateTime - email.Date).Duration() > SameEmailTolerance)
                    {
                        continue;
                    }

                    id = ReadId(row);

                    string existingParent;
                    if (model.ParentField != null && row.TryGetValue(model.ParentField, out existingParent)
                        && !string.IsNullOrWhiteSpace(existingParent))
                    {
                        // A parent set on the e-mail counts as an existing link, so that record is
                        // not linked again through the link object.
                        linked.Add(existingParent.Trim());
                    }
                    break;
                }
            }
            catch (Exception)
            {
                // A failed lookup counts as no match, so the e-mail is inserted again instead of
                // the add failing.
                return null;
            }

            if (string.IsNullOrEmpty(id)) { return null; }

            if (model.JoinAvailable)
            {
                try
                {
                    // A failure here leaves the set of linked records partial, and records already
                    // linked may be linked a second time.
                    foreach (IDictionary<string, string> row in _api.QueryRecords(
                                 model.JoinObject, new[] { "Id", model.JoinRecordField }, model.JoinEmailField + "=" + SqlValue(id), 500, 0))
                    {
                        string recordId;
                        if (row.TryGetValue(model.JoinRecordField, out recordId) && !string.IsNullOrWhiteSpace(recordId))
                        {
                            linked.Add(recordId.Trim());
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return Tuple.Create(id, linked);
        }

        private void UploadAttachments(string emailId, bool emailExisted, IList<EmailAttachment> attachments, AddEmailResult result)
        {
            // A null list means no attachments; only attachments that are selected and can be
            // uploaded are sent.
            List<EmailAttachment> selected = (attachments ?? new EmailAttachment[0])
                .Where(a => a.IsSelected && a.CanUpload)
                .ToList();
            if (selected.Count == 0) { return; }

            IList<FieldDescriptor> documentFields;
            try { documentFields = _api.GetObjectFields(DocumentObjectName); }
            catch (Exception ex)
            {
                result.Errors.Add(Properties.Resources.AddEmailAttachmentsUnavailable + " " + ex.Message);
                return;
            }

            List<FieldDescriptor> fileFields = documentFields
                .Where(f => !f.IsDeleted && f.IsEditable && f.DataType == FieldDataType.File)
                .ToList();

            // A file field named "File" is preferred; otherwise the first editable file field is
            // used.
            string fileField = fileFields.Select(f => f.Name)
                                   .FirstOrDefault(n => string.Equals(n, "File", StringComparison.OrdinalIgnoreCase))
                               ?? fileFields.Select(f => f.Name).FirstOrDefault();

            // Each document carries the e-mail in every lookup field that can point at it.
            List<string> emailLinks = documentFields
                .Where(f => !f.IsDeleted && f.IsEditable
                            && (f.DataType == FieldDataType.LookupRelationship || f.DataType == FieldDataType.LookupMultiRelationships)
                            && f.IsRelatedTo(EmailObjectName))
                .Select(f => f.Name)
                .ToList();

            // Every document needs a file field and a link to the e-mail; without both, no
            // attachment is uploaded and one error is reported.
            if (fileField == null || emailLinks.Count == 0)
            {
                result.Errors.Add(Properties.Resources.AddEmailAttachmentsUnavailable);
                return;
            }

            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (emailExisted)
            {
                try
                {
                    foreach (IDictionary<string, string> row in _api.QueryRecords(
                                 DocumentObjectName, new[] { "Id", "Name" }, emailLinks[0] + "=" + SqlValue(emailId), 500, 0))
                    {
                        string name;
                        if (row.TryGetValue("Name", out name) && !string.IsNullOrEmpty(name)) { existing.Add(name); }
                    }
                }
                catch (Exception) { }
            }

            foreach (EmailAttachment attachment in selected)
            {
                string documentName = Truncate(attachment.FileName, DefaultTextLength);
                // Names are compared after the same truncation used when saving, so a long name
                // matches its stored copy.
                if (existing.Contains(documentName)) { continue; }

                try
                {
                    byte[] content = File.ReadAllBytes(attachment.TempPath);

                    Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "Name", documentName },
                    };
                    foreach (string link in emailLinks) { fields[link] = emailId; }

                    // The record is inserted before the file is uploaded. If the upload fails, the
                    // document stays without its file and the error is reported.
                    string documentId = _api.InsertRecord(DocumentObjectName, fields, MultiLookupNames(documentFields));
                    _api.UploadRecordFile(DocumentObjectName, fileField, documentId, attachment.FileName, content);
                    result.AttachmentsAdded++;
                }
                catch (Exception ex) { result.Errors.Add(attachment.FileName + ": " + ex.Message); }
            }
        }

        private Dictionary<string, string> BuildFields(EmailSnapshot email)
        {
            Dictionary<string, FieldDescriptor> available = EmailFields
                .Where(f => !f.IsDeleted && f.IsEditable)
                .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // The insert cannot go ahead without Subject and MessageBody. FindExistingEmail and
            // AddEmailCore read fields["Subject"] without checking it, which relies on this check.
            if (!available.ContainsKey("Subject") || !available.ContainsKey("MessageBody"))
            {
                throw new InvalidOperationException(
                    "The Email object of this TelraLin organization has no editable Subject or MessageBody field.");
            }

            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Name and Subject get the same text, so the link record's Name and the duplicate
            // check both see the stored subject.
            string subject = StoredSubject(email);
            Set(available, values, "Name", subject, false);
            Set(available, values, "Subject", subject, false);
            Set(available, values, "From", FirstNonEmpty(email.From, email.OwnAddress), true);
            // To must not be empty. A received mail falls back to the owner's own address, a sent
            // one skips it, and the last fallback is the fixed "undisclosed-recipients:;" text.
            Set(available, values, "To", FirstNonEmpty(email.To, email.IsSent ? null : email.OwnAddress, email.Cc, email.Bcc, "undisclosed-recipients:;"), true);
            Set(available, values, "CC", email.Cc, true);
            Set(available, values, "BCC", email.Bcc, true);
            Set(available, values, "ReplyTo", email.ReplyTo, true);

            SetBody(available, values, email);

            // SendDate is stored as local time; FindExistingEmail parses it back with AssumeLocal
            // and compares it in local time.
            Set(available, values, "SendDate", RestApiClient.SerializeDate(DateTime.SpecifyKind(email.Date, DateTimeKind.Local), false), false);
            Set(available, values, "EmailStatus", email.IsSent ? "Sent" : "Received", false);
            Set(available, values, "EmailPriority", "Normal", false);
            Set(available, values, "EmailBodyEncoding", "UTF8", false);
            Set(available, values, "EmailHeadersEncoding", "UTF8", false);
            Set(available, values, "EmailSubjectEncoding", "UTF8", false);
            Set(available, values, "EmailDeliveryNotificationOptions", "None", false);

            if (!string.IsNullOrEmpty(_api.CurrentUserId))
            {
                Set(available, values, "OwnerId", _api.CurrentUserId, false);
            }
            return values;
        }

        /// <summary>
        /// Sets the body in the best representation that fits, with <c>IsBodyHtml</c> to match: an HTML
        /// body whose encoded form is longer than the field allows is replaced by the plain-text body
        /// rather than cut mid-tag. Named entities an XML parser does not declare are rewritten.
        /// </summary>
        private static void SetBody(
            Dictionary<string, FieldDescriptor> available,
            Dictionary<string, string> values,
            EmailSnapshot email)
        {
            // A field length of zero or less means no length is known; 32768 is used instead.
            int limit = available["MessageBody"].Length > 0 ? available["MessageBody"].Length : DefaultBodyLength;
            bool isHtml = email.IsBodyHtml;

            string body = isHtml
                ? CleanHtmlBody(RemoveInvalidXmlChars(email.Body ?? ""))
                : DecodeNamedEntities(RemoveInvalidXmlChars(email.Body ?? ""));

            // Plain text replaces an over-long HTML body rather than being truncated, so stored
            // HTML is never cut mid-tag. The plain body itself may still be cut by FitEncoded.
            if (isHtml && EncodedLength(body) > limit)
            {
                body = DecodeNamedEntities(RemoveInvalidXmlChars(email.PlainBody ?? ""));
                isHtml = false;
            }

            // Measured on the encoded value, so the limit applies to the length that is stored.
            values["MessageBody"] = FitEncoded(body, limit);
            Set(available, values, "IsBodyHtml", isHtml ? "1" : "0", false);
        }

        /// <summary>
        /// The HTML worth keeping: everything between <c>&lt;body&gt;</c> and its closing tag, without
        /// comments, non-displayed blocks and declarations, and without images that refer to attachments
        /// (<c>cid:</c>). Named entities other than the XML built-ins become numeric references.
        /// </summary>
        internal static string CleanHtmlBody(string html)
        {
            if (string.IsNullOrEmpty(html)) { return html; }

            Match body = HtmlBodyContent.Match(html);
            // With no body tag the whole text is kept as the inner HTML.
            string inner = body.Success ? body.Groups[1].Value : html;

            // Non-displayed parts are removed before cid images so a cid image inside a comment or
            // head block goes with its block.
            inner = HtmlNonDisplayed.Replace(inner, "").Trim();
            inner = CidImage.Replace(inner, "");

            return NamedEntity.Replace(inner, m =>
            {
                // The five XML built-ins are already valid in XML and must stay encoded, or a
                // decoded '<' or '&' would break the markup.
                if (XmlEntities.Contains(m.Groups[1].Value)) { return m.Value; }

                string decoded = System.Net.WebUtility.HtmlDecode(m.Value);
                // Unknown names (HtmlDecode returns the input) stay as written. A known name
                // becomes its code point, e.g. "&nbsp;" becomes "&#160;", so an XML parser can
                // read it.
                return decoded == m.Value || decoded.Length == 0
                    ? m.Value
                    : "&#" + char.ConvertToUtf32(decoded, 0).ToString(CultureInfo.InvariantCulture) + ";";
            });
        }

        /// <summary>
        /// Decodes named entity references that an XML parser does not declare (such as <c>&amp;nbsp;</c>),
        /// leaving the five XML built-ins and anything unrecognised untouched.
        /// </summary>
        internal static string DecodeNamedEntities(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('&') < 0) { return text; }

            // Built-ins stay encoded here too, so "&lt;" in plain text is not turned into '<'.
            return NamedEntity.Replace(text, m => XmlEntities.Contains(m.Groups[1].Value)
                ? m.Value
                : System.Net.WebUtility.HtmlDecode(m.Value));
        }

        private static int EncodedLength(string value)
        {
            return string.IsNullOrEmpty(value) ? 0 : System.Net.WebUtility.HtmlEncode(value).Length;
        }

        /// <summary>
        /// The longest leading substring whose HTML-encoded form fits in <paramref name="limit"/>.
        /// </summary>
        private static string FitEncoded(string value, int limit)
        {
            // Empty or already fitting values come back as they are; the binary search runs only
            // when some cut is needed.
            if (string.IsNullOrEmpty(value) || EncodedLength(value) <= limit) { return value; }

            int low = 0;
            // The encoded form is never shorter than the text, so no more than limit characters
            // can fit; this bounds the search.
            int high = Math.Min(value.Length, limit);
            while (low < high)
            {
                // Rounds up so the midpoint moves when high is low + 1; rounding down would leave
                // low unchanged and loop forever.
                int candidate = (low + high + 1) / 2;
                if (EncodedLength(value.Substring(0, candidate)) <= limit) { low = candidate; } else { high = candidate - 1; }
            }

            // Do not cut a surrogate pair in half.
            if (low > 0 && char.IsHighSurrogate(value[low - 1])) { low--; }

            // Cut back one more char when the cut would leave a high surrogate without its low
            // half, e.g. an emoji at the boundary is dropped whole rather than half kept.
            return value.Substring(0, low);
        }

        /// <summary>
        /// A recipient list shortened to fit: the cut is moved back to the previous ", " so that no
        /// address is left half written.
        /// </summary>
        private static string TruncateAddressList(string value, int limit)
        {
            // EncodedLength of null or empty is 0, so those values return unchanged here.
            if (EncodedLength(value) <= limit) { return value; }

            string cut = FitEncoded(value, limit);
            int lastComma = cut.LastIndexOf(", ", StringComparison.Ordinal);
            // A ", " at position 0 is not treated as a separator, since cutting there would leave
            // nothing; the plain cut is kept instead. Lists split only by ";" or "," without a
            // space are cut mid-address.
            return lastComma > 0 ? cut.Substring(0, lastComma) : cut;
        }

        /// <summary>
        /// The subject to store: the e-mail's own, or the object name when it has none.
        /// </summary>
        private static string StoredSubject(EmailSnapshot email)
        {
            return !string.IsNullOrWhiteSpace(email.Subject) ? email.Subject : EmailObjectName;
        }

        /// <summary>
        /// Drops the characters XML 1.0 cannot represent.
        /// </summary>
        private static string RemoveInvalidXmlChars(string value)
        {
            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                // Keeps tab, LF and CR and everything from U+0020 up except U+FFFE and U+FFFF.
                // Surrogate halves are kept, so pairs survive.
                if (character == '\t' || character == '\n' || character == '\r'
                    || (character >= 0x20 && character != '\uFFFE' && character != '\uFFFF'))
                {
                    builder.Append(character);
                }
            }
            return builder.ToString();
        }

        private static string SqlValue(string id)
        {
            long number;
            // NumberStyles.None accepts digits only, so a numeric Id goes unquoted and anything
            // else, including a signed or spaced value, is quoted.
            return long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out number)
                ? number.ToString(CultureInfo.InvariantCulture)
                : SqlText.Quote(id);
        }

        private static string ReadId(IDictionary<string, string> row)
        {
            string id;
            // When the row has no usable "Id" column, the configured alias names are tried in
            // order.
            if (row.TryGetValue("Id", out id) && !string.IsNullOrWhiteSpace(id)) { return id; }

            foreach (string alias in Properties.Settings.Default.SyncFieldNameObjectIdAliases)
            {
                if (row.TryGetValue(alias, out id) && !string.IsNullOrWhiteSpace(id)) { return id; }
            }
            return null;
        }

        private static void Set(
            Dictionary<string, FieldDescriptor> available,
            Dictionary<string, string> values,
            string field,
            string value,
            bool isAddressList)
        {
            FieldDescriptor descriptor;
            // Fields missing from the object, and null or empty values, are skipped, so optional
            // fields never appear in the insert.
            if (!available.TryGetValue(field, out descriptor) || string.IsNullOrEmpty(value)) { return; }

            // Entities are decoded before measuring, so the limit is checked against the text that
            // is actually stored.
            value = DecodeNamedEntities(RemoveInvalidXmlChars(value));

            int limit = descriptor.Length > 0 ? descriptor.Length : DefaultTextLength;
            // Only Text and TextEmail fields are shortened; other types keep the full value.
            if (descriptor.DataType == FieldDataType.Text || descriptor.DataType == FieldDataType.TextEmail)
            {
                value = isAddressList ? TruncateAddressList(value, limit) : FitEncoded(value, limit);
            }
            values[descriptor.Name] = value;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        }

        private static string Truncate(string value, int limit)
        {
            // Cuts by characters, not encoded length, and may split a surrogate pair; null passes
            // through.
            return value != null && value.Length > limit ? value.Substring(0, limit) : value;
        }

        private static readonly RegexOptions HtmlOptions = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;

        /// <summary>Everything between <c>&lt;body&gt;</c> and its closing tag (or end of text).</summary>
        private static readonly Regex HtmlBodyContent = new Regex(@"<body\b[^>]*>(.*?)(</body\s*>|$)", HtmlOptions);

        /// <summary>Comments, non-displayed blocks, namespaced tags, conditional markers, DOCTYPE and html/body tags.</summary>
        private static readonly Regex HtmlNonDisplayed = new Regex(@"<!--.*?-->|<(head|style|script|xml|title)\b[^>]*>.*?</\1\s*>|</?\w+:\w+\b[^>]*>|<!\[[^\]]*\]>|<!DOCTYPE[^>]*>|</?(html|body)\b[^>]*>", HtmlOptions);

        /// <summary>Inline images whose source is an attachment (<c>cid:</c>).</summary>
        private static readonly Regex CidImage = new Regex(@"<img\b[^>]*?\bsrc\s*=\s*[""']?cid:[^>]*>", HtmlOptions);

        /// <summary>Named entity references.</summary>
        private static readonly Regex NamedEntity = new Regex(@"&([A-Za-z][A-Za-z0-9]*);", RegexOptions.CultureInvariant);

        /// <summary>Entity references XML declares itself: amp, lt, gt, quot, apos.</summary>
        private static readonly HashSet<string> XmlEntities = new HashSet<string>(StringComparer.Ordinal)
        {
            "amp", "lt", "gt", "quot", "apos",
        };

        /// <summary>
        /// How an e-mail is linked: directly through the e-mail object's parent lookup
        /// (<see cref="ParentField"/>/<see cref="ParentObject"/>) or through a link object pointing at it
        /// (<see cref="JoinObject"/> and its fields).
        /// </summary>
        private sealed class LinkModel
        {
            public string ParentField;
            public string ParentObject;
            public string JoinObject;
            public string JoinEmailField;
            public string JoinRecordField;
            public bool HasJoinName;

            public bool JoinAvailable { get { return JoinObject != null; } }

            /// <summary>Why the link object could not be read, when it could not.</summary>
            public string JoinError;

            public string JoinMissing
            {
                get { return JoinError == null ? Properties.Resources.AddEmailJoinMissing : Properties.Resources.AddEmailJoinMissing + " " + JoinError; }
            }

            /// <summary>The multi-relationship lookup fields of the link object, passed on each insert into it.</summary>
            public List<string> JoinMultiLookups = new List<string>();

            public List<string> JoinTypes = new List<string>();
        }
    }
}
