/*
 * Parses Valve KeyValues (VDF) text into nested VdfObject trees. Tokenizer turns the text into
 * values, braces and an end marker while skipping whitespace and // comments. ParseObject reads
 * key/value pairs and recurses on each '{', using expectClosingBrace to know whether '}' or the
 * end of text closes the current level. Any structural mismatch throws InvalidDataException.
 */
using System.IO;
using System.Text;

namespace DayZLink.Steam;

public static class VdfParser
{
    /// <summary>
    /// File.ReadAllText detects the encoding from a byte-order mark and otherwise reads UTF-8.
    /// </summary>
    public static VdfObject ParseFile(string path) => Parse(File.ReadAllText(path));

    public static VdfObject Parse(string text) => ParseObject(new Tokenizer(text), false);

    /// <summary>
    /// At the top level the text must end with no stray '}'; inside a nested block it must reach
    /// '}' before the end. Each pair is a key followed by a string or a block, so "a" { "b" "1" }
    /// sets a to an object whose b is "1".
    /// </summary>
    private static VdfObject ParseObject(Tokenizer tokenizer, bool expectClosingBrace)
    {
        VdfObject result = new();
        while (true)
        {
            Token token = tokenizer.Next();
            if (token.Type == TokenType.End)
            {
                if (expectClosingBrace)
                {
                    throw new InvalidDataException("VDF-файл неожиданно закончился.");
                }

                return result;
            }

            if (token.Type == TokenType.CloseBrace)
            {
                if (!expectClosingBrace)
                {
                    throw new InvalidDataException("Лишняя закрывающая скобка в VDF-файле.");
                }

                return result;
            }

            // A brace where a key is expected is rejected; keys are always strings, quoted or
            // bare.
            if (token.Type != TokenType.Value)
            {
                throw new InvalidDataException("Ожидался ключ VDF.");
            }

            Token value = tokenizer.Next();
            result[token.Value] = value.Type switch
            {
                TokenType.Value => value.Value,
                TokenType.OpenBrace => ParseObject(tokenizer, true),
                _ => throw new InvalidDataException($"У ключа VDF '{token.Value}' отсутствует значение."),
            };
        }
    }

    private enum TokenType
    {
        End,
        Value,
        OpenBrace,
        CloseBrace,
    }

    /// <summary>
    /// Brace and end tokens keep the default empty Value; only Value tokens carry text.
    /// </summary>
    private readonly record struct Token(TokenType Type, string Value = "");

    private sealed class Tokenizer(string text)
    {
        /// <summary>
        /// Index of the next unread character, shared by every reader method and only ever
        /// advanced.
        /// </summary>
        private int _position;

        public Token Next()
        {
            SkipTrivia();
            if (_position >= text.Length)
            {
                return new Token(TokenType.End);
            }

            return text[_position] switch
            {
                '{' => Single(TokenType.OpenBrace),
                '}' => Single(TokenType.CloseBrace),
                '"' => ReadQuoted(),
                _ => ReadBare(),
            };
        }

        private Token Single(TokenType type)
        {
            _position++;
            return new Token(type);
        }

        /// <summary>
        /// Loops so that runs of whitespace and consecutive comment lines are all skipped; a
        /// comment stops before the next CR or LF, which is then skipped as whitespace.
        /// </summary>
        private void SkipTrivia()
        {
            while (_position < text.Length)
            {
                if (char.IsWhiteSpace(text[_position]))
                {
                    _position++;
                    continue;
                }

                if (text[_position] == '/' && _position + 1 < text.Length && text[_position + 1] == '/')
                {
                    _position += 2;
                    while (_position < text.Length && text[_position] is not '\r' and not '\n')
                    {
                        _position++;
                    }

                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Only \" and \\ are escapes; any other backslash is kept as written, so C:\Steam keeps
        /// its backslash while \\ becomes a single one.
        /// </summary>
        private Token ReadQuoted()
        {
            _position++;
            StringBuilder builder = new();
            while (_position < text.Length)
            {
                char character = text[_position++];
                if (character == '"')
                {
                    return new Token(TokenType.Value, builder.ToString());
                }

                if (character == '\\' && _position < text.Length && text[_position] is '"' or '\\')
                {
                    builder.Append(text[_position]);
                    _position++;
                    continue;
                }

                builder.Append(character);
            }

            throw new InvalidDataException("Незакрытая строка в VDF-файле.");
        }

        /// <summary>
        /// Runs to whitespace or a brace, so quotes and // inside a bare token become part of it.
        /// The token is never empty, because Next calls this only on a character that starts no
        /// other token.
        /// </summary>
        private Token ReadBare()
        {
            int start = _position;
            while (_position < text.Length && !char.IsWhiteSpace(text[_position]) && text[_position] is not '{' and not '}')
            {
                _position++;
            }

            return new Token(TokenType.Value, text[start.._position]);
        }
    }
}
