// Stand-in for the TelraLin server's query language behind Query?selectQuery=: parses
// "Select <fields> from <Object> [where <conditions>] [limit N] [offset N]" and evaluates it over
// the stored records.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TelraLin.Stubs.TelraLinServer
{
    /// <summary>A statement or request the server refuses; answered with 400 and the message.</summary>
    internal sealed class RequestException : Exception
    {
        public RequestException(string message) : base(message) { }
    }

    internal static class QueryEngine
    {
        public sealed class Statement
        {
            public List<string> Fields = new List<string>();
            public bool AllFields;
            public string ObjectName;
            public Condition Where;
            public int? Limit;
            public int Offset;
        }

        public abstract class Condition
        {
            public abstract bool Eval(IDictionary<string, string> record);
            public abstract IEnumerable<Comparison> Comparisons { get; }
        }

        private sealed class Junction : Condition
        {
            public bool IsAnd;
            public Condition Left, Right;

            public override bool Eval(IDictionary<string, string> record) =>
                IsAnd ? Left.Eval(record) && Right.Eval(record) : Left.Eval(record) || Right.Eval(record);

            public override IEnumerable<Comparison> Comparisons => Left.Comparisons.Concat(Right.Comparisons);
        }

        internal enum LiteralKind { Number, String, Bool, LastNDays }

        public sealed class Comparison : Condition
        {
            public string FieldName;
            public FieldDef Field;
            public string Op;
            internal LiteralKind Kind;
            public string Text;
            private DateTime _instant;
            private decimal _number;
            private bool _bool;
            private bool _numeric;

            public override IEnumerable<Comparison> Comparisons { get { yield return this; } }

            /// <summary>Binds the field and checks the literal fits it; throws for what cannot be compared.</summary>
            public void Bind(ObjectDef obj)
            {
                Field = obj.Field(FieldName) ?? throw new RequestException("Unknown field '" + FieldName + "' on object " + obj.Name + ".");
                if (Kind == LiteralKind.LastNDays)
                {
                    if (!Field.IsDateTime && !Field.IsDate) { throw new RequestException(Text + " needs a date field, not " + Field.Name + "."); }
                    _instant = DateTime.UtcNow.Date.AddDays(-int.Parse(Text, CultureInfo.InvariantCulture));
                    return;
                }
                if (Text.Length == 0) { return; }
                if ((Field.IsDateTime || Field.IsDate) && !Values.TryParseInstant(Text, out _instant))
                {
                    throw new RequestException("'" + Text + "' is not a date for " + Field.Name + ".");
                }
                if (Field.IsCheckbox && !Values.TryParseBool(Text, out _bool))
                {
                    throw new RequestException("'" + Text + "' is not true or false for " + Field.Name + ".");
                }
                if (Field.IsMultiLookup && Op != "=" && Op != "!=")
                {
                    throw new RequestException("Only = and != apply to " + Field.Name + ".");
                }
                if (Field.IsNumber || Field.IsLookup)
                {
                    _numeric = Values.TryParseNumber(Text, out _number);
                }
            }

            public override bool Eval(IDictionary<string, string> record)
            {
                string value;
                record.TryGetValue(Field.Name, out value);
                value = value ?? "";

                // An empty literal ('' or null) asks whether the field has a value.
                if (Kind != LiteralKind.LastNDays && Text.Length == 0)
                {
                    return Op == "=" ? value.Length == 0 : Op == "!=" && value.Length > 0;
                }

                if (Field.IsCheckbox)
                {
                    return Apply((value == "true").CompareTo(_bool));
                }
                if (value.Length == 0)
                {
                    return Op == "!=";
                }
                if (Field.IsDateTime || Field.IsDate)
                {
                    DateTime stored;
                    return Values.TryParseInstant(value, out stored) && Apply(stored.CompareTo(_instant));
                }
                if (Field.IsMultiLookup)
                {
                    bool any = value.Split(',').Any(v => string.Equals(v, Text.Trim(), StringComparison.Ordinal));
                    return Op == "=" ? any : !any;
                }
                if (Field.IsNumber || Field.IsLookup)
                {
                    decimal stored;
                    if (!_numeric)
                    {
                        // A number field never equals a non-numeric text.
                        return Op == "!=";
                    }
                    return Values.TryParseNumber(value, out stored) && Apply(stored.CompareTo(_number));
                }
                return Apply(string.Compare(value, Text, StringComparison.OrdinalIgnoreCase));
            }

            private bool Apply(int c)
            {
                switch (Op)
                {
                    case "=": return c == 0;
                    case "!=": return c != 0;
                    case "<": return c < 0;
                    case ">": return c > 0;
                    case "<=": return c <= 0;
                    case ">=": return c >= 0;
                    default: return false;
                }
            }
        }

        // ---------------------------------------------------------------- evaluation

        /// <summary>Runs the statement; the answer is the XML RestApiClient.ParseDataResponse and ParseRecords read.</summary>
        public static string Execute(DataStore store, string text, int pageSize)
        {
            Statement st = Parse(text);
            ObjectDef obj = store.Object(st.ObjectName) ?? throw new RequestException("Unknown object '" + st.ObjectName + "'.");

            List<KeyValuePair<string, FieldDef>> columns = st.AllFields
                ? obj.Fields.Select(f => new KeyValuePair<string, FieldDef>(f.Name, f)).ToList()
                : st.Fields.Select(name => new KeyValuePair<string, FieldDef>(name,
                    obj.Field(name) ?? throw new RequestException("Unknown field '" + name + "' on object " + obj.Name + "."))).ToList();

            List<Comparison> comparisons = st.Where?.Comparisons.ToList() ?? new List<Comparison>();
            foreach (Comparison c in comparisons) { c.Bind(obj); }

            // Deleted records are answered only to a statement that asks about IsDeleted.
            bool asksDeleted = comparisons.Any(c => string.Equals(c.Field.Name, DataStore.IsDeletedField, StringComparison.OrdinalIgnoreCase));

            IEnumerable<Dictionary<string, string>> rows = obj.Records
                .Where(r => asksDeleted || !DataStore.IsDeleted(obj, r))
                .Where(r => st.Where == null || st.Where.Eval(r))
                .OrderBy(DataStore.RecordId)
                .Skip(st.Offset)
                .Take(st.Limit ?? pageSize);

            return Xml.Rows(rows.Select(r => new KeyValuePair<string, IEnumerable<KeyValuePair<string, string>>>(
                st.ObjectName,
                columns.Select(col => new KeyValuePair<string, string>(col.Key, Get(r, col.Value.Name))).ToList())));
        }

        private static string Get(IDictionary<string, string> record, string field)
        {
            string value;
            return record.TryGetValue(field, out value) ? value : "";
        }

        // ---------------------------------------------------------------- parsing

        private enum TokenKind { Word, Number, String, Op, Comma, LParen, RParen, Star, End }

        private struct Token
        {
            public TokenKind Kind;
            public string Text;
            public override string ToString() => Kind == TokenKind.End ? "end of statement" : "'" + Text + "'";
        }

        private static readonly Regex LastNDays = new Regex(@"^Last(\d{1,5})Days$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static Statement Parse(string text)
        {
            var tokens = Tokenize(text ?? "");
            int pos = 0;
            Token Peek() => tokens[pos];
            Token Next() => tokens[pos++];
            bool IsWord(Token t, string word) => t.Kind == TokenKind.Word && string.Equals(t.Text, word, StringComparison.OrdinalIgnoreCase);
            void ExpectWord(string word)
            {
                Token t = Next();
                if (!IsWord(t, word)) { throw new RequestException("Expected " + word + " but found " + t + "."); }
            }
            string Name()
            {
                Token t = Next();
                if (t.Kind != TokenKind.Word) { throw new RequestException("Expected a name but found " + t + "."); }
                return t.Text;
            }
            int Count()
            {
                Token t = Next();
                int n;
                if (t.Kind != TokenKind.Number || !int.TryParse(t.Text, NumberStyles.None, CultureInfo.InvariantCulture, out n))
                {
                    throw new RequestException("Expected a whole number but found " + t + ".");
                }
                return n;
            }

            Condition ParseOr()
            {
                Condition left = ParseAnd();
                while (IsWord(Peek(), "or")) { Next(); left = new Junction { IsAnd = false, Left = left, Right = ParseAnd() }; }
                return left;
            }
            Condition ParseAnd()
            {
                Condition left = ParsePrimary();
                while (IsWord(Peek(), "and")) { Next(); left = new Junction { IsAnd = true, Left = left, Right = ParsePrimary() }; }
                return left;
            }
            Condition ParsePrimary()
            {
                if (Peek().Kind == TokenKind.LParen)
                {
                    Next();
                    Condition inner = ParseOr();
                    if (Next().Kind != TokenKind.RParen) { throw new RequestException("Missing ')'."); }
                    return inner;
                }
                var c = new Comparison { FieldName = Name() };
                Token op = Next();
                if (op.Kind != TokenKind.Op) { throw new RequestException("Expected a comparison after " + c.FieldName + " but found " + op + "."); }
                c.Op = op.Text == "<>" ? "!=" : op.Text;
                Token value = Next();
                switch (value.Kind)
                {
                    case TokenKind.Number: c.Kind = LiteralKind.Number; c.Text = value.Text; break;
                    case TokenKind.String: c.Kind = LiteralKind.String; c.Text = value.Text; break;
                    case TokenKind.Word:
                        Match m = LastNDays.Match(value.Text);
                        if (IsWord(value, "true") || IsWord(value, "false")) { c.Kind = LiteralKind.Bool; c.Text = value.Text.ToLowerInvariant(); }
                        else if (IsWord(value, "null")) { c.Kind = LiteralKind.String; c.Text = ""; }
                        else if (m.Success) { c.Kind = LiteralKind.LastNDays; c.Text = m.Groups[1].Value; }
                        else { throw new RequestException("Unexpected " + value + " after " + c.FieldName + c.Op + "."); }
                        break;
                    default:
                        throw new RequestException("Expected a value after " + c.FieldName + c.Op + " but found " + value + ".");
                }
                return c;
            }

            var st = new Statement();
            ExpectWord("select");
            if (Peek().Kind == TokenKind.Star)
            {
                Next();
                st.AllFields = true;
            }
            else
            {
                st.Fields.Add(Name());
                while (Peek().Kind == TokenKind.Comma) { Next(); st.Fields.Add(Name()); }
            }
            ExpectWord("from");
            st.ObjectName = Name();

            while (Peek().Kind != TokenKind.End)
            {
                Token t = Next();
                if (IsWord(t, "where") && st.Where == null) { st.Where = ParseOr(); }
                else if (IsWord(t, "limit")) { st.Limit = Count(); }
                else if (IsWord(t, "offset")) { st.Offset = Count(); }
                else { throw new RequestException("Unexpected " + t + "."); }
            }
            return st;
        }

        private static List<Token> Tokenize(string s)
        {
            var tokens = new List<Token>();
            int i = 0;
            void Add(TokenKind kind, string text) => tokens.Add(new Token { Kind = kind, Text = text });
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c) || c == ';') { i++; continue; }
                bool minusNumber = c == '-' && i + 1 < s.Length && char.IsDigit(s[i + 1])
                                   && tokens.Count > 0 && tokens[tokens.Count - 1].Kind == TokenKind.Op;
                if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) { i++; }
                    Add(TokenKind.Word, s.Substring(start, i - start));
                }
                else if (char.IsDigit(c) || minusNumber)
                {
                    int start = i++;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) { i++; }
                    Add(TokenKind.Number, s.Substring(start, i - start));
                }
                else if (c == '\'')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length) { throw new RequestException("Unterminated text literal."); }
                        if (s[i] == '\'')
                        {
                            if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    Add(TokenKind.String, sb.ToString());
                }
                else if (c == '<' || c == '>' || c == '=' || c == '!')
                {
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                    if (two == "<=" || two == ">=" || two == "<>" || two == "!=") { Add(TokenKind.Op, two); i += 2; }
                    else if (c == '!') { throw new RequestException("Unexpected '!'."); }
                    else { Add(TokenKind.Op, c.ToString()); i++; }
                }
                else if (c == ',') { Add(TokenKind.Comma, ","); i++; }
                else if (c == '(') { Add(TokenKind.LParen, "("); i++; }
                else if (c == ')') { Add(TokenKind.RParen, ")"); i++; }
                else if (c == '*') { Add(TokenKind.Star, "*"); i++; }
                else { throw new RequestException("Unexpected character '" + c + "' in the statement."); }
            }
            Add(TokenKind.End, "");
            return tokens;
        }
    }
}
