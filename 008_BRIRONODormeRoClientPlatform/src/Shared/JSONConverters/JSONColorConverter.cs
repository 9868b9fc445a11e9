/*
 * Converts System.Drawing.Color and Color? to and from JSON. Colors are written as "rgba(r,g,b,a)"
 * text with alpha on a 0–1 scale. Reading accepts rgba text through Utils.ColorFromRgbaString, an
 * integer in BGR byte order, or any string that ColorConverter understands, tried in that order.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using System.Drawing;

namespace BRIRONO.DormeRo.Client.Platform.Shared.JSONConverters
{
    internal sealed class JSONColorConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            bool rtn = ((objectType == typeof(Color)) || (objectType == typeof(Color?)));
            return rtn;
        }

        public override bool CanRead
        {
            get { return true; }
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The token is read as a plain object, so both JSON strings and JSON numbers are
            // accepted. JSON null gives null.
            var tmpVal = serializer.Deserialize(reader, typeof(object));

            if (tmpVal == null)
            {
                return null;
            }

            var rgbVal = tmpVal.ToString();
            int noAlpha;
            Color rtn = Color.Black;

            if (Utils.ColorFromRgbaString(ref rtn, rgbVal))
            {
                return rtn;
            }

            // A number is treated as BGR. For example, 255 (0x000000FF) becomes 0x00FF0000, which
            // is red with alpha byte 0 because the top byte is kept as alpha.
            if (int.TryParse(rgbVal, out noAlpha))
            {
                rtn = IntToColor(noAlpha);
            }
            else
            {
                // Named or hex strings go through ColorConverter. Unrecognised text throws, and
                // that exception is not caught here.
                rtn = (Color)new ColorConverter().ConvertFromString(rgbVal);
            }

            return rtn;
        }
        private Color IntToColor(int v)
        {
            return Color.FromArgb(ReverseRGB(v));
        }
        /// <summary> Converts BGR to RGB by swapping the red and blue bytes. </summary>
        private int ReverseRGB(int i)
        {
            uint tmp = (uint)i;
            // Keeps the alpha and green bytes and swaps red with blue. For example, 0x11223344
            // becomes 0x11443322.
            return (int)(((tmp & 0xFF000000))
                + ((tmp & 0x00FF0000) >> 16)
                + ((tmp & 0x0000FF00))
                + ((tmp & 0x000000FF) << 16)
                );
        }

        public override bool CanWrite
        {
            get { return true; }
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A null value casts to an empty Color? and is written as JSON null.
            var clr = (Color?)value;
            if (!clr.HasValue)
            {
                serializer.Serialize(writer, null, typeof(string));
                return;
            }

            // The alpha byte is scaled to 0–1 and rounded to four places. For example, A=128 gives
            // 0.502, written as "rgba(r,g,b,0.502)". The invariant culture forces a dot as the
            // decimal separator.
            double alpha = Math.Round(((double)clr.Value.A / 255.0), 4);
            string rtn = string.Format(CultureInfo.InvariantCulture, "rgba({0},{1},{2},{3})", clr.Value.R, clr.Value.G, clr.Value.B, alpha);
            serializer.Serialize(writer, rtn);
        }
    }
}
