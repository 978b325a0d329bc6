using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// An a=rtpmap attribute: payload type, encoding name, clock rate and encoding parameters.
    /// </summary>
    public class RtpMapAttribute
    {
        /// <summary>
        /// Gets the payload type.
        /// </summary>
        public int PayloadType { get; private set; }

        /// <summary>
        /// Gets the encoding name.
        /// </summary>
        public string EncodingName { get; private set; }

        /// <summary>
        /// Gets the clock rate.
        /// </summary>
        public int ClockRate { get; private set; }

        /// <summary>
        /// Gets the encoding parameters (for audio the channel count), or null.
        /// </summary>
        public string EncodingParameters { get; private set; }

        /// <summary>
        /// Gets the text after "a=rtpmap:". For example, "111 opus/48000/2" gives payload type 111,
        /// name opus, clock 48000 and parameters "2".
        /// </summary>
        internal static RtpMapAttribute Parse(string value)
        {
            // "PT name/clock[/params]"
            var space = value.IndexOf(' ');
            if (space < 0)
            {
                // No space between the payload type and the name means the attribute is not
                // parsed.
                return null;
            }
            // Trim absorbs extra spaces after the payload type.
            var parts = value.Substring(space + 1).Trim().Split('/');
            int payloadType, clockRate;
            // A missing clock rate or a non-numeric payload type or clock rate gives null, not an
            // exception.
            if (parts.Length < 2 || !int.TryParse(value.Substring(0, space), NumberStyles.Integer, CultureInfo.InvariantCulture, out payloadType) || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out clockRate))
            {
                return null;
            }
            // Parts after the third are ignored.
            return new RtpMapAttribute { PayloadType = payloadType, EncodingName = parts[0], ClockRate = clockRate, EncodingParameters = parts.Length > 2 ? parts[2] : null };
        }
    }

    /// <summary>
    /// An a=ptime attribute: the packet time in milliseconds.
    /// </summary>
    public class PacketTimeAttribute
    {
        /// <summary>
        /// Gets the packet time in milliseconds.
        /// </summary>
        public int PacketTime { get; private set; }

        internal PacketTimeAttribute(int packetTime)
        {
            PacketTime = packetTime;
        }
    }

    /// <summary>
    /// An SDP media description: its m= line and the lines after it (a=rtpmap, a=fmtp, a=ptime and others, kept in order).
    /// </summary>
    public class MediaDescription
    {
        private const string RtpMapPrefix = "a=rtpmap:";
        private const string FmtpPrefix = "a=fmtp:";
        private const string PacketTimePrefix = "a=ptime:";

        private readonly List<string> _Lines = new List<string>();

        /// <summary>
        /// Parses a media description from SDP text that starts with its m= line.
        /// </summary>
        public static MediaDescription Parse(string text)
        {
            var description = new MediaDescription();
            // CRLF is listed first so no stray "\r" stays on a line. Blank lines are dropped.
            foreach (var line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                description._Lines.Add(line.Trim());
            }
            // Throws FormatException for empty text or text that does not start with m=.
            if (description._Lines.Count == 0 || !description._Lines[0].StartsWith("m=", StringComparison.Ordinal))
            {
                throw new FormatException("A media description starts with an m= line.");
            }
            return description;
        }

        /// <summary>
        /// Renders the media description as SDP text, each line ended by CRLF.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            foreach (var line in _Lines)
            {
                // Every line, including the last, ends with CRLF.
                builder.Append(line).Append("\r\n");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Gets the rtpmap attribute with the given encoding name, clock rate and parameters (null matches none or "1"), or null.
        /// </summary>
        public RtpMapAttribute GetRtpMapAttribute(string formatName, int clockRate, string parameters)
        {
            foreach (var line in _Lines)
            {
                // Lines are scanned in order, so the first matching rtpmap wins.
                if (line.StartsWith(RtpMapPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    var attribute = RtpMapAttribute.Parse(line.Substring(RtpMapPrefix.Length));
                    // A null parameters value matches an absent or "1" channel count, so
                    // opus/48000/2 matches only when "2" is asked for.
                    if (attribute != null && string.Equals(attribute.EncodingName, formatName, StringComparison.OrdinalIgnoreCase) && attribute.ClockRate == clockRate
                        && (parameters == null ? attribute.EncodingParameters == null || attribute.EncodingParameters == "1" : parameters == attribute.EncodingParameters))
                    {
                        return attribute;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the value of a parameter in the a=fmtp line of the payload type, or null.
        /// </summary>
        public string GetFormatParameterValue(int payloadType, string name)
        {
            var index = FindFormatParameters(payloadType);
            if (index >= 0)
            {
                // The first key with the name wins. Keys compare ignoring case.
                foreach (var pair in ParseFormatParameters(_Lines[index]))
                {
                    if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return pair.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sets a parameter in the a=fmtp line of the payload type, adding the line after its rtpmap if there is none.
        /// </summary>
        public void SetFormatParameterValue(int payloadType, string name, string value)
        {
            // Only the first a=fmtp line for the payload type is read or changed.
            var index = FindFormatParameters(payloadType);
            var pairs = index >= 0 ? ParseFormatParameters(_Lines[index]) : new List<KeyValuePair<string, string>>();
            var found = false;
            for (var i = 0; i < pairs.Count; i++)
            {
                // Every pair with the name is replaced, and each keeps its original key casing.
                if (string.Equals(pairs[i].Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    pairs[i] = new KeyValuePair<string, string>(pairs[i].Key, value);
                    found = true;
                }
            }
            if (!found)
            {
                pairs.Add(new KeyValuePair<string, string>(name, value));
            }
            var text = new StringBuilder(FmtpPrefix).Append(payloadType.ToString(CultureInfo.InvariantCulture)).Append(' ');
            for (var i = 0; i < pairs.Count; i++)
            {
                // A null value writes the key alone. For example, the result can be "a=fmtp:111
                // minptime=10;useinbandfec=1".
                text.Append(i == 0 ? "" : ";").Append(pairs[i].Key).Append(pairs[i].Value == null ? "" : "=" + pairs[i].Value);
            }
            if (index >= 0)
            {
                _Lines[index] = text.ToString();
            }
            else
            {
                // The trailing space keeps payload type 9 from matching a line for 96.
                var rtpMap = _Lines.FindIndex((line) => line.StartsWith(RtpMapPrefix + payloadType.ToString(CultureInfo.InvariantCulture) + " ", StringComparison.OrdinalIgnoreCase));
                // With no rtpmap line for the payload type, the fmtp line goes at the end.
                _Lines.Insert(rtpMap >= 0 ? rtpMap + 1 : _Lines.Count, text.ToString());
            }
        }

        /// <summary>
        /// Gets the a=ptime attribute, or null.
        /// </summary>
        public PacketTimeAttribute GetPacketTimeAttribute()
        {
            foreach (var line in _Lines)
            {
                int packetTime;
                // The first a=ptime line with an integer value wins. Unparsable ones are skipped.
                if (line.StartsWith(PacketTimePrefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(line.Substring(PacketTimePrefix.Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out packetTime))
                {
                    return new PacketTimeAttribute(packetTime);
                }
            }
            return null;
        }

        private int FindFormatParameters(int payloadType)
        {
            // The trailing space keeps payload type 9 from matching a=fmtp:96.
            var prefix = FmtpPrefix + payloadType.ToString(CultureInfo.InvariantCulture) + " ";
            return _Lines.FindIndex((line) => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        private static List<KeyValuePair<string, string>> ParseFormatParameters(string line)
        {
            // "a=fmtp:PT k=v;k=v"
            var pairs = new List<KeyValuePair<string, string>>();
            // Lines found by FindFormatParameters always contain a space, so this skips the
            // "a=fmtp:PT" part.
            foreach (var item in line.Substring(line.IndexOf(' ') + 1).Split(';'))
            {
                var pair = item.Trim();
                if (pair.Length > 0)
                {
                    var equals = pair.IndexOf('=');
                    // A parameter without "=" is kept with a null value, which
                    // SetFormatParameterValue writes back as the key alone.
                    pairs.Add(equals < 0 ? new KeyValuePair<string, string>(pair, null) : new KeyValuePair<string, string>(pair.Substring(0, equals).Trim(), pair.Substring(equals + 1).Trim()));
                }
            }
            return pairs;
        }
    }
}
