/*
 * Reads newline-delimited UTF-8 messages from a stream, one line per call. The 8 KB buffer, its
 * fill level and read position persist between calls, so bytes after one newline begin the next
 * line, and calls must not overlap. Null comes back only when the stream ends cleanly between
 * lines.
 */
using System.Text;

namespace EtsMcp.BridgeContract;

public sealed class BridgeLineReader
{
    private readonly Stream _stream;
    private readonly byte[] _buffer = new byte[8192];
    private readonly List<byte> _line = new();
    private int _buffered;
    private int _position;
    private bool _eof;

    public BridgeLineReader(Stream stream)
    {
        _stream = stream;
    }

    public async Task<string?> ReadLineAsync(CancellationToken cancellationToken, int maxBytes = BridgeProtocol.MaxLineBytes)
    {
        _line.Clear();

        while (true)
        {
            // Refill only once the buffer is used up; a zero-byte read marks end of stream for
            // good.
            if (_position >= _buffered && !_eof)
            {
                _buffered = await _stream.ReadAsync(_buffer, 0, _buffer.Length, cancellationToken);
                _position = 0;
                if (_buffered == 0)
                {
                    _eof = true;
                }
            }

            if (_position >= _buffered)
            {
                if (!_eof)
                {
                    continue;
                }

                return _line.Count == 0 ? null : throw new IOException("Connection closed in the middle of a line.");
            }

            var newline = Array.IndexOf(_buffer, (byte)'\n', _position, _buffered - _position);
            if (newline >= 0)
            {
                _line.AddRange(new ArraySegment<byte>(_buffer, _position, newline - _position));
                _position = newline + 1;
                break;
            }

            _line.AddRange(new ArraySegment<byte>(_buffer, _position, _buffered - _position));
            _position = _buffered;

            // Checked after each chunk, so a line with no newline fails once it passes maxBytes
            // instead of growing without bound.
            if (_line.Count > maxBytes)
            {
                throw new InvalidDataException($"Bridge message exceeds {maxBytes} bytes.");
            }
        }

        // Covers the last piece added when the newline is found; the newline is not counted, so a
        // line of exactly maxBytes passes.
        if (_line.Count > maxBytes)
        {
            throw new InvalidDataException($"Bridge message exceeds {maxBytes} bytes.");
        }

        var line = Encoding.UTF8.GetString(_line.ToArray());
        // Drops one trailing carriage return so CRLF senders read the same as LF senders.
        return line.EndsWith("\r", StringComparison.Ordinal) ? line.Substring(0, line.Length - 1) : line;
    }
}
