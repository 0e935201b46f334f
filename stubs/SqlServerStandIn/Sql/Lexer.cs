// Part of the SQL Server stand-in: the T-SQL tokenizer (N'' and multi-line strings, [brackets], @v/@@v, comments).
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn.Sql
{
    enum Tk { Ident, QIdent, Var, SysVar, Str, NStr, Num, Bin, Op, EOF }

    sealed class Token
    {
        public Tk Kind;
        public string Text;
        public int Line;
        public bool Is(string kw) => Kind == Tk.Ident && string.Equals(Text, kw, StringComparison.OrdinalIgnoreCase);
        public bool IsOp(string op) => Kind == Tk.Op && Text == op;
        public bool IsName => Kind == Tk.Ident || Kind == Tk.QIdent;
        public override string ToString() => Text;
    }

    /// <summary>An error as SQL Server reports it: number, severity, state and text. AbortsBatch marks
    /// errors that end the whole batch (compile errors, conversion errors) rather than one statement.</summary>
    sealed class TsqlError : Exception
    {
        public readonly int Number; public readonly byte Severity, State; public int Line; public bool AbortsBatch;
        public TsqlError(int number, byte severity, byte state, string message, bool abortsBatch = true, int line = 0)
            : base(message) { Number = number; Severity = severity; State = state; AbortsBatch = abortsBatch; Line = line; }
        public static TsqlError Syntax(Token t) =>
            new TsqlError(102, 15, 1, $"Incorrect syntax near '{(t == null || t.Kind == Tk.EOF ? "end of batch" : t.Text)}'.", true, t?.Line ?? 1);
    }

    static class Lexer
    {
        static bool IdStart(char c) => char.IsLetter(c) || c == '_' || c == '#';
        static bool IdPart(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';

        public static List<Token> Lex(string s)
        {
            var list = new List<Token>();
            int i = 0, line = 1, n = s.Length;
            while (true)
            {
                while (i < n)
                {
                    char c = s[i];
                    if (c == '\n') { line++; i++; }
                    else if (char.IsWhiteSpace(c)) i++;
                    else if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; }
                    else if (c == '/' && i + 1 < n && s[i + 1] == '*')
                    {
                        int depth = 0;
                        while (true)
                        {
                            if (i >= n) throw new TsqlError(113, 15, 1, "Missing end comment mark '*/'.", true, line);
                            if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; }
                            else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { depth--; i += 2; if (depth == 0) break; }
                            else { if (s[i] == '\n') line++; i++; }
                        }
                    }
                    else break;
                }
                if (i >= n) { list.Add(new Token { Kind = Tk.EOF, Text = "", Line = line }); return list; }
                int start = i, startLine = line;
                char ch = s[i];
                Token t = new Token { Line = startLine };
                if ((ch == 'N' || ch == 'n') && i + 1 < n && s[i + 1] == '\'')
                { i++; t.Kind = Tk.NStr; t.Text = ReadQuoted(s, ref i, ref line, '\'', '\''); }
                else if (ch == '\'') { t.Kind = Tk.Str; t.Text = ReadQuoted(s, ref i, ref line, '\'', '\''); }
                else if (ch == '[') { t.Kind = Tk.QIdent; t.Text = ReadQuoted(s, ref i, ref line, '[', ']'); }
                else if (ch == '"') { t.Kind = Tk.QIdent; t.Text = ReadQuoted(s, ref i, ref line, '"', '"'); }
                else if (ch == '@')
                {
                    bool sys = i + 1 < n && s[i + 1] == '@';
                    i += sys ? 2 : 1;
                    while (i < n && IdPart(s[i])) i++;
                    t.Kind = sys ? Tk.SysVar : Tk.Var; t.Text = s.Substring(start, i - start);
                }
                else if (ch == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
                {
                    i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++;
                    t.Kind = Tk.Bin; t.Text = s.Substring(start + 2, i - start - 2);
                }
                else if (char.IsDigit(ch) || (ch == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
                {
                    while (i < n && char.IsDigit(s[i])) i++;
                    if (i < n && s[i] == '.') { i++; while (i < n && char.IsDigit(s[i])) i++; }
                    if (i < n && (s[i] == 'e' || s[i] == 'E'))
                    {
                        int j = i + 1;
                        if (j < n && (s[j] == '+' || s[j] == '-')) j++;
                        if (j < n && char.IsDigit(s[j])) { i = j; while (i < n && char.IsDigit(s[i])) i++; }
                    }
                    t.Kind = Tk.Num; t.Text = s.Substring(start, i - start);
                }
                else if (IdStart(ch))
                {
                    while (i < n && IdPart(s[i])) i++;
                    t.Kind = Tk.Ident; t.Text = s.Substring(start, i - start);
                }
                else
                {
                    string two = i + 1 < n ? s.Substring(i, 2) : null;
                    // SQL Server also has the compound operators %=, &=, ^= and |=; here each
                    // lexes as two separate Op tokens.
                    if (two == "<>" || two == "!=" || two == "<=" || two == ">=" || two == "!<" || two == "!>" ||
                        two == "+=" || two == "-=" || two == "*=" || two == "/=")
                    { t.Text = two; i += 2; }
                    else if ("(),.;=<>+-*/%~&|^:".IndexOf(ch) >= 0) { t.Text = ch.ToString(); i++; }
                    else throw new TsqlError(102, 15, 1, $"Incorrect syntax near '{ch}'.", true, line);
                    t.Kind = Tk.Op;
                }
                list.Add(t);
            }
        }

        static string ReadQuoted(string s, ref int i, ref int line, char open, char close)
        {
            int startLine = line, start = i;
            i++;
            var sb = new StringBuilder();
            while (true)
            {
                if (i >= s.Length)
                {
                    if (open == '\'')
                        throw new TsqlError(105, 15, 1, $"Unclosed quotation mark after the character string '{sb}'.", true, startLine);
                    throw new TsqlError(105, 15, 1, $"Unclosed quotation mark after the character string '{s.Substring(start)}'.", true, startLine);
                }
                char c = s[i];
                if (c == close)
                {
                    if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                    i++; return sb.ToString();
                }
                if (c == '\n') line++;
                sb.Append(c); i++;
            }
        }
    }
}
