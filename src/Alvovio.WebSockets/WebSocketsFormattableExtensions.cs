/*
 * Turns values into short text for logs, with one case per kind of value. Null, byte arrays,
 * Guids, Guid collections, strings and DateTimes each have their own short form. Large values are
 * summarised by their size instead of being printed. Types that implement IWebSocketsFormattable
 * write their own text at the given verbosity, and anything else falls back to ToString.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Alvovio.WebSockets
{
    /// <summary>
    /// Provides optional <see cref="IWebSocketsFormattable.ToString"/> implementation for arbitrary types.
    /// </summary>
    public static class WebSocketsFormattableExtensions
    {
        /// <summary>
        /// Appends the string representation of the specified value to the given string builder.
        /// </summary>
        public static StringBuilder AppendVerbose(this StringBuilder sb, object data, int verbosity = 1)
        {
            // The first matching case wins. A byte array is matched before the collection case,
            // and a type that is both a Guid collection and IWebSocketsFormattable is printed as a
            // collection.
            switch (data)
            {
                case null:
                    sb.Append("(null)");
                    break;
                case byte[] bArray:
                    sb.Append("byte[").Append(bArray.Length).Append(']');
                    break;
                case Guid guid:
                    sb.Append(guid != Guid.Empty ? guid.ToString() : "0x0");
                    break;
                // No more than three Guids are written. Five Guids give guid[5]='a,b,c ...'. The
                // marker is added as soon as the third is written, so exactly three also end with
                // " ...".
                case ICollection<Guid> gArray:
                    sb.Append("guid[").Append(gArray.Count).Append(']');
                    if (gArray.Count > 0)
                    {
                        var count = 0;
                        sb.Append("='");
                        foreach (var guid in gArray)
                        {
                            if (count++ > 0)
                                sb.Append(',');
                            sb.Append(guid);
                            if (count >= 3)
                            {
                                sb.Append(" ...");
                                break;
                            }
                        }
                        sb.Append('\'');
                    }
                    break;
                case String str:
                    // Integer division is used here. At verbosity 1, strings of up to 44
                    // characters are quoted, while a 45-character string becomes string[45].
                    // Verbosity 2 quotes strings of up to 89 characters, and verbosity 0 or less
                    // always prints the length.
                    if (str.Length / 45 < verbosity)
                        sb.Append('\'').Append(str).Append('\'');
                    else
                        sb.Append("string[").Append(str.Length).Append(']');
                    break;
                case DateTime dt:
                    // The "s" format is the sortable ISO 8601 pattern, with no fractional seconds
                    // and no offset.
                    sb.Append(dt.ToString("s"));
                    break;
                case IWebSocketsFormattable formattable:
                    formattable.ToString(sb, verbosity);
                    break;
                default:
                    sb.Append(data);
                    break;
            }
            return sb;
        }
    }

}
