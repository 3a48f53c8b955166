/*
 * Turns keystrokes from a keyboard-emulating scanner into codes: characters collect in a buffer
 * until the terminator arrives, then the prefix is stripped and the rest is returned only if
 * valid. A long pause, a control character or overflow discards the partial input.
 */
using System.Text;

namespace GalroRa.Application.Hardware;

public sealed record ScannerInputProfile(
    string Prefix,
    char Terminator,
    int MaxLength,
    TimeSpan IdleTimeout)
{
    public void Validate()
    {
        if (Prefix.Length > 16 ||
            MaxLength is < 1 or > 128 ||
            IdleTimeout < TimeSpan.FromMilliseconds(50) ||
            IdleTimeout > TimeSpan.FromSeconds(10))
        {
            throw new ArgumentException("Scanner input profile is invalid.");
        }
    }
}

public sealed class KeyboardWedgeCapture(ScannerInputProfile profile)
{
    private readonly StringBuilder _buffer = new();
    private DateTimeOffset? _lastInput;

    public string? Accept(char character, DateTimeOffset now)
    {
        profile.Validate();
        // A gap longer than IdleTimeout drops the partial code before this character is handled.
        if (_lastInput is not null && now - _lastInput > profile.IdleTimeout)
        {
            _buffer.Clear();
        }

        _lastInput = now;
        if (character == profile.Terminator)
        {
            var value = _buffer.ToString();
            _buffer.Clear();
            if (!value.StartsWith(profile.Prefix, StringComparison.Ordinal))
            {
                return null;
            }

            value = value[profile.Prefix.Length..];
            return value.Length is > 0 && value.Length <= profile.MaxLength && value.All(char.IsLetterOrDigit)
                ? value
                : null;
        }

        // The cap counts the prefix: prefix "AB" with MaxLength 8 buffers up to 10 characters, and
        // the eleventh clears the buffer.
        if (char.IsControl(character) || _buffer.Length >= profile.MaxLength + profile.Prefix.Length)
        {
            _buffer.Clear();
            return null;
        }

        _buffer.Append(character);
        return null;
    }

    public void Reset()
    {
        _buffer.Clear();
        _lastInput = null;
    }
}
